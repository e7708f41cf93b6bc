namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M128 — lancamento ganha a coluna data_fatura.
/// </summary>
public sealed class M128_DataDaFatura : IMigration
{
    public int Version => 128;
    public string Name => "data-da-fatura-do-banco";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "PRAGMA table_info(lancamento);";
            using var rd = probe.ExecuteReader();
            // A match returns from inside the loop. The using scopes still dispose the probe and
            // reader, and the ALTER is never reached, so reapplying does nothing. Existing rows
            // get NULL.
            while (rd.Read())
                if (rd.GetString(1).Equals("data_fatura", StringComparison.Ordinal)) return;
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE lancamento ADD COLUMN data_fatura TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}
