using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M132 — a aplicação financeira pode ficar oculta sem deixar de
/// existir. DEFAULT 0: toda aplicação continua aparecendo.
/// </summary>
public sealed class M132_AplicacaoOculta : IMigration
{
    public int Version => 132;
    public string Name => "aplicacao-oculta-na-lateral";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // Returns when oculta exists. ADD COLUMN takes NOT NULL only with a non-NULL default.
        // DEFAULT 0 fills every existing row, and the CHECK keeps values at 0 or 1.
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "PRAGMA table_info(aplicacao_financeira);";
            using var rd = probe.ExecuteReader();
            while (rd.Read())
                if (rd.GetString(1).Equals("oculta", StringComparison.Ordinal)) return;
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE aplicacao_financeira ADD COLUMN oculta INTEGER NOT NULL DEFAULT 0 CHECK (oculta IN (0,1));";
        cmd.ExecuteNonQuery();
    }
}
