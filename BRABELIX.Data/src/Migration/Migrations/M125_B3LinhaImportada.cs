namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M125 — as linhas importadas do extrato da B3, por id_externo,
/// ligadas à origem_import.
/// </summary>
public sealed class M125_B3LinhaImportada : IMigration
{
    public int Version => 125;
    public string Name => "b3-linha-importada";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS b3_linha_importada (
    id_externo TEXT PRIMARY KEY,
    origem_id  INTEGER NOT NULL REFERENCES origem_import(id) ON DELETE CASCADE,
    criado_em  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_b3_linha_importada_origem ON b3_linha_importada(origem_id);";
        cmd.ExecuteNonQuery();
    }
}
