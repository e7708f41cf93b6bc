/*
 * Creates of_id_instituicao, which maps each institution key to an id_externo. The key is the
 * primary key and so is unique, while several keys may share one id_externo. The index on
 * id_externo supports lookups in the reverse direction.
 */
namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M133 — a chave que a instituição informa, ligada ao id_externo.
/// </summary>
public sealed class M133_ChaveDaInstituicao : IMigration
{
    public int Version => 133;
    public string Name => "of-chave-da-instituicao";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Both statements use IF NOT EXISTS, so a rerun passes without error.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS of_id_instituicao (
    chave       TEXT PRIMARY KEY,
    id_externo  TEXT NOT NULL,
    criado_em   TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_of_id_instituicao_id_externo ON of_id_instituicao(id_externo);";
        cmd.ExecuteNonQuery();
    }
}
