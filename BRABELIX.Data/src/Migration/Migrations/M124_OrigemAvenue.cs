using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M124 — `origem_import` recebe `avenue` e `b3` no seu CHECK.
///
/// A reconstrução é <see cref="ReconstrutorDeTabela"/>. As colunas
/// são lidas da tabela, não digitadas de novo.
/// </summary>
public sealed class M124_OrigemAvenue : IMigration
{
    /// <summary>Os tipos que a tabela aceita depois desta migration.</summary>
    public static readonly IReadOnlyList<string> Tipos = new[]
    {
        "ofx", "nota", "lote-manual", "open-finance", "avenue", "b3"
    };

    public int Version => 124;
    public string Name => "origem-import-aceita-avenue-e-b3";
    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        // Columns are read from the live table rather than typed here, so every existing column
        // reaches the new table or stops the migration.
        var colunas = new List<string>();
        using (var q = conn.CreateCommand())
        {
            q.CommandText = "SELECT name FROM pragma_table_info('origem_import');";
            using var r = q.ExecuteReader();
            while (r.Read()) colunas.Add(r.GetString(0));
        }

        // string.Join evaluates DefinicaoDaColuna for every column right here. An unknown column
        // therefore throws before Reconstruir touches the table.
        var lista = string.Join(",\n    ", colunas.Select(DefinicaoDaColuna));
        // Example: this produces 'ofx','nota','lote-manual','open-finance','avenue','b3' inside
        // the CHECK, following the order of Tipos.
        var tipos = string.Join(",", Tipos.Select(t => "'" + t + "'"));
        ReconstrutorDeTabela.Reconstruir(conn, "origem_import", $@"
CREATE TABLE origem_import_nova (
    {lista},
    CHECK (tipo IN ({tipos}))
);", "origem_import_nova", colunas);
    }

    /// <summary>
    /// A definição que a tabela terá, coluna por coluna. Uma coluna
    /// sem definição aqui interrompe a reconstrução, em vez de ser
    /// perdida em silêncio.
    /// </summary>
    private static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id"            => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "tipo"          => "tipo TEXT NOT NULL",
        "arquivo_nome"  => "arquivo_nome TEXT",
        "arquivo_hash"  => "arquivo_hash TEXT",
        "layout"        => "layout TEXT",
        "importado_em"  => "importado_em TEXT NOT NULL",
        _ => throw new InvalidOperationException(
            $"A coluna '{nome}' da tabela `origem_import` não tem definição na M124. " +
            "Reconstruir sem conhecê-la a perderia em silêncio — acrescente-a aqui.")
    };
}
