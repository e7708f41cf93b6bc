/*
 * Creates the darf table for manually entered tax payments, with code, period, amount, due date
 * and status, and no references to other tables.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M10: registro MANUAL de DARF pago. Aditiva pura.</summary>
public sealed class M010_Darf : IMigration
{
    public int Version => 10;
    public string Name => "darf";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // status accepts only 'a_recolher', 'abaixo_minimo' or 'pago', and anything else is
        // rejected. Period, amount and due date are free TEXT with no CHECK.
        cmd.CommandText =
            "CREATE TABLE darf (" +
            "  id INTEGER PRIMARY KEY AUTOINCREMENT," +
            "  codigo TEXT NOT NULL," +
            "  competencia TEXT NOT NULL," +
            "  valor TEXT NOT NULL," +
            "  vencimento TEXT NOT NULL," +
            "  status TEXT NOT NULL CHECK (status IN ('a_recolher','abaixo_minimo','pago'))," +
            "  criado_em TEXT NOT NULL);";
        cmd.ExecuteNonQuery();
    }
}
