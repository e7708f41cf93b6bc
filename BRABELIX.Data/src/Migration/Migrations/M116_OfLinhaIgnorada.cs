namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M116 — as linhas dispensadas no inbox do Open Finance passam a
/// persistir.
/// </summary>
public sealed class M116_OfLinhaIgnorada : IMigration
{
    public int Version => 116;
    public string Name => "of-linha-ignorada";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // chave is the primary key, so a dismissed line is stored once. A second row with the same
        // chave violates the key.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS of_linha_ignorada (
  chave     TEXT PRIMARY KEY,
  criado_em TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }
}
