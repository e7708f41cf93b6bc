namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M118 — a marca d'água do Open Finance, uma linha por chave.
/// </summary>
public sealed class M118_OfMarcaDagua : IMigration
{
    public int Version => 118;
    public string Name => "of-marca-dagua";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // chave is the primary key, so each key has a single watermark row. A second row for the
        // same chave violates the key.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS of_marca_dagua (
  chave         TEXT PRIMARY KEY,
  ate           TEXT NOT NULL,
  atualizado_em TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }
}
