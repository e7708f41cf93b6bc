/*
 * Step 113 adds a nullable text column classificacao to provento, which a CHECK limits to
 * 'isento', 'exclusiva' or 'tributavel'.
 */
namespace BRABELIX.Data.Migration.Migrations;

public sealed class M113_ProventoClassificado : IMigration
{
    public int Version => 113;
    public string Name => "provento-classificado";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Existing rows get NULL, which the IS NULL branch of the CHECK accepts, so the ALTER
        // works on a table that already has rows.
        cmd.CommandText =
            "ALTER TABLE provento ADD COLUMN classificacao TEXT NULL " +
            "CHECK (classificacao IS NULL OR classificacao IN ('isento','exclusiva','tributavel'));";
        cmd.ExecuteNonQuery();
    }
}
