using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Prepara a tabela <c>origem_import</c> para receber a DIRPF como origem.
///
/// Como não há como alterar um <c>CHECK</c>, a migração refaz a tabela acrescentando <c>dirpf</c> à lista.
/// </summary>
public sealed class M134_OrigemDirpf : IMigration
{
    /// <summary>
    /// A lista vigente. Vai emendada aqui — a migração é o retrato do que precisam ser importados.
    /// </summary>
    public static readonly IReadOnlyList<string> Tipos = ["ofx", "nota", "lote-manual", "open-finance", "avenue", "b3", "dirpf"];

    /// <summary>A versão.</summary>
    public int Version => 134;

    /// <summary>O nome.</summary>
    public string Name => "origem-import-aceita-dirpf";

    /// <summary>
    /// Sem isso a reconstituição da tabela esbarraria nas chaves estrangeiras que apontam para ela.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        var existentes = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM pragma_table_info('origem_import');";
            using var r = cmd.ExecuteReader();
            while (r.Read()) existentes.Add(r.GetString(0));
        }

        // Os nomes vêm do próprio banco; a definição de cada um, da lista de DefinicaoDaColuna, que desiste
        // diante de uma coluna que não conheça em vez de perdê-la em silêncio.
        var definicoes = string.Join(",\n    ", existentes.Select(DefinicaoDaColuna));
        // Each type becomes a single-quoted literal with no escaping, so an entry in Tipos must
        // never contain a quote. The current list yields 'ofx','nota',…,'dirpf'.
        var lista = string.Join(",", Tipos.Select(t => $"'{t}'"));

        // The new table's CHECK accepts only the types in Tipos. Removing a type still used by
        // existing rows would leave those rows outside the rule.
        ReconstrutorDeTabela.Reconstruir(
            conn,
            tabela: "origem_import",
            ddlDaNova: $"""
                CREATE TABLE origem_import_nova (
                    {definicoes},
                    CHECK (tipo IN ({lista}))
                );
                """,
            nomeProvisorio: "origem_import_nova",
            colunasPreservadas: existentes);
    }

    /// <summary>
    /// A definição de cada coluna pelo nome, e nada além dela.
    ///
    /// Uma coluna que não conste daqui <b>levanta</b>: reconstruir sem conhecê-la a perderia em silêncio.
    /// </summary>
    private static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "tipo" => "tipo TEXT NOT NULL",
        "arquivo_nome" => "arquivo_nome TEXT",
        "arquivo_hash" => "arquivo_hash TEXT",
        "layout" => "layout TEXT",
        "importado_em" => "importado_em TEXT NOT NULL",
        _ => throw new InvalidOperationException(
            $"A coluna '{nome}' da tabela `origem_import` não tem definição na M134. " +
            "Reconstruir sem conhecê-la a perderia em silêncio — acrescente-a aqui.")
    };
}
