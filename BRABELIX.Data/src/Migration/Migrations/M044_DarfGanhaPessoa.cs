using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 44 — o <b>DARF ganha a dimensão <c>pessoa_id</c></b>: cada documento passa a
/// dizer de quem é.
/// <para>
/// <b><c>ON DELETE RESTRICT</c></b>, não <c>CASCADE</c>: pessoa com DARF não se apaga.
/// O ADD COLUMN é in-place.
/// </para>
/// </summary>
public sealed class M044_DarfGanhaPessoa : IMigration
{
    public int Version => 44;
    public string Name => "darf-ganha-pessoa";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Existing rows get NULL pessoa_id. The unique index of migration 46 reads that as 0, the
        // whole household.
        cmd.CommandText =
            "ALTER TABLE darf ADD COLUMN pessoa_id INTEGER REFERENCES pessoa(id) ON DELETE RESTRICT;";
        cmd.ExecuteNonQuery();
    }
}
