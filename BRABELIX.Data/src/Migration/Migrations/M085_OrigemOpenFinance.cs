using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>85 · A origem do import aceita a Open Finance (U264, C-360).</b>
///
/// O CHECK da <c>origem_import.tipo</c> conhecia só <c>ofx</c>, <c>nota</c> e
/// <c>lote-manual</c>; a Open Finance grava <c>'open-finance'</c> e esbarrava nele.
///
/// <para>SQLite não sabe trocar um CHECK: a tabela é reconstruída com as FKs desligadas.</para>
/// </summary>
public sealed class M085_OrigemOpenFinance : IMigration
{
    /// <summary>Os valores aceitos no CHECK de <c>origem_import.tipo</c>.</summary>
    public static readonly IReadOnlyList<string> Tipos = new[] { "ofx", "nota", "lote-manual", "open-finance" };

    public int Version => 85;
    public string Name => "origem-import-aceita-open-finance";
    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        // As colunas vêm da tabela viva: uma lista escrita à mão derrubaria uma coluna nascida depois.
        var colunas = new List<string>();
        using (var cx = conn.CreateCommand())
        {
            cx.CommandText = "SELECT name FROM pragma_table_info('origem_import');";
            using var r = cx.ExecuteReader();
            while (r.Read())
                colunas.Add(r.GetString(0));
        }

        // Coluna sem definição conhecida interrompe a migração em vez de ser recriada com um tipo chutado.
        string definicoes = string.Join(",\n    ", colunas.Select(DefinicaoDaColuna));
        // Values go into the SQL as quoted literals, giving
        // 'ofx','nota','lote-manual','open-finance'. A value added to Tipos needs no quotes of its
        // own.
        string checkTipo = string.Join(",", Tipos.Select(t => "'" + t + "'"));

        // string.Join has already run DefinicaoDaColuna for every column, so an unknown column
        // throws before the table is touched.
        ReconstrutorDeTabela.Reconstruir(conn, "origem_import",
            $"""
            CREATE TABLE origem_import_nova (
                {definicoes},
                CHECK (tipo IN ({checkTipo}))
            );
            """,
            "origem_import_nova", colunas,
            null); // sem passo depois da cópia
    }

    private static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "tipo" => "tipo TEXT NOT NULL",
        "arquivo_nome" => "arquivo_nome TEXT",
        "arquivo_hash" => "arquivo_hash TEXT",
        "layout" => "layout TEXT",
        "importado_em" => "importado_em TEXT NOT NULL",
        _ => throw new InvalidOperationException(
            $"A coluna '{nome}' da tabela `origem_import` não tem definição na M085. Reconstruir " +
            $"sem conhecê-la a perderia em silêncio — acrescente-a aqui."),
    };
}
