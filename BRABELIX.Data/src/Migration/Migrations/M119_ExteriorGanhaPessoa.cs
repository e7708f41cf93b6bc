namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M119 — aplicacao_exterior ganha a coluna pessoa_id. ADD COLUMN
/// nula: registros anteriores ficam nulos.
/// </summary>
public sealed class M119_ExteriorGanhaPessoa : IMigration
{
    public int Version => 119;
    public string Name => "exterior-ganha-pessoa";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // SQLite accepts REFERENCES in ADD COLUMN only when the default is NULL, as it is here.
        // RESTRICT blocks deleting a referenced pessoa.
        cmd.CommandText = @"
ALTER TABLE aplicacao_exterior ADD COLUMN pessoa_id INTEGER NULL
    REFERENCES pessoa(id) ON DELETE RESTRICT;
CREATE INDEX IF NOT EXISTS ix_aplicacao_exterior_pessoa ON aplicacao_exterior(pessoa_id);";
        cmd.ExecuteNonQuery();
    }
}
