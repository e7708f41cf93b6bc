/*
 * Checks NotaImportService.ClasseARever on an in-memory SQLite connection. Without a
 * catalogo_ativo table only the ticker ending decides: an "11" ending is flagged for review, while
 * "4" and "34" are not. Once the table exists, a ticker listed there is matched regardless of case
 * and not flagged, while an unlisted "11" ticker still is.
 */
using BRABELIX.Import.Nota;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BRABELIX.Tests.Import;

public class NotaImportServiceTests
{
    [Fact]
    public void Classe_a_rever_quando_nem_o_catalogo_nem_o_final_do_ticker_dizem()
    {
        using var conn = new SqliteConnection("Data Source=:memory:");
        conn.Open();
        // Sem o catálogo na base, só o final do ticker decide.
        Assert.False(NotaImportService.ClasseARever(conn, "PETR4"));
        Assert.False(NotaImportService.ClasseARever(conn, "AAPL34"));
        Assert.True(NotaImportService.ClasseARever(conn, "HGLG11"));

        conn.Execute("CREATE TABLE catalogo_ativo (ticker TEXT PRIMARY KEY, classe TEXT, vigencia_fim TEXT)");
        conn.Execute("INSERT INTO catalogo_ativo VALUES ('HGLG11', 'fii', NULL)");
        Assert.False(NotaImportService.ClasseARever(conn, "hglg11"));
        Assert.True(NotaImportService.ClasseARever(conn, "BOVA11"));
    }
}
