namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M120 — a marca d'água ganha a conta (conta_id).
/// </summary>
public sealed class M120_MarcaDaguaDaConta : IMigration
{
    public int Version => 120;
    public string Name => "marca-dagua-da-conta";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The column is nullable and has no REFERENCES, so rows written before this migration keep
        // conta_id NULL.
        cmd.CommandText = "ALTER TABLE of_marca_dagua ADD COLUMN conta_id INTEGER NULL;";
        cmd.ExecuteNonQuery();
    }
}
