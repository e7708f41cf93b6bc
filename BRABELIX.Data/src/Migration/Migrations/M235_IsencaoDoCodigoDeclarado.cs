/*
 * Marks rf/outro rows of aplicacao_financeira with group code 04.03 and no produto as
 * "isenta_0403_declarada", doing nothing when the table or its needed columns are absent.
 */
using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Rescreve à mão, UMA VEZ, a fronteira do grupo 04.03 que um extrator antigo gravou.
/// </summary>
public sealed class M235_IsencaoDoCodigoDeclarado : IMigration
{
    public int Version => 235;
    public string Name => "isencao-do-codigo-declarado";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        bool Tem(string coluna) => conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name=@coluna",
            new { coluna }) > 0;

        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='aplicacao_financeira'") == 0)
            return;
        // The UPDATE below reads grupo_codigo and writes produto, so it would fail on a base
        // lacking either column.
        if (!Tem("grupo_codigo") || !Tem("produto")) return;

        // Only rows with produto NULL change, so a second run leaves everything as it is.
        conn.Execute(
            "UPDATE aplicacao_financeira SET produto=@p " +
            "WHERE classe='rf' AND tipo='outro' AND produto IS NULL AND grupo_codigo='04.03'",
            new { p = "isenta_0403_declarada" });
    }
}
