using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Nota;

/// <summary>A importação da nota de corretagem: o que ela pergunta ao catálogo antes de gravar.</summary>
public static class NotaImportService
{
    /// <summary>
    /// Se a classe do ativo (ação, FII, ETF ou BDR, que mudam o imposto) precisa ser dita à mão antes
    /// de gravar: o catálogo não tem o ticker e o final dele não decide. O final 3 a 8 é ação, 32 a 35
    /// e 39 são BDR; o 11 serve a FII, ETF e units, e fica a rever.
    /// </summary>
    public static bool ClasseARever(SqliteConnection conn, string ticker)
    {
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0) return true;
        try
        {
            if (conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM catalogo_ativo WHERE ticker=@t AND vigencia_fim IS NULL", new { t }) > 0)
                return false;
        }
        catch (SqliteException)
        {
            // Base sem o catálogo: só o final do ticker decide.
        }
        var final = new string(t.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        return final switch
        {
            "3" or "4" or "5" or "6" or "7" or "8" => false,
            "32" or "33" or "34" or "35" or "39" => false,
            _ => true,
        };
    }
}
