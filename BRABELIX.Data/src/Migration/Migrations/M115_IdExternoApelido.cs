/*
 * Creates lancamento_id_externo_apelido, which maps each alias id_externo to one lancamento, and
 * indexes lancamento_id so a lancamento's aliases can be found quickly.
 */
namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Apelidos do id_externo de um lançamento, em tabela própria.
/// </summary>
public sealed class M115_IdExternoApelido : IMigration
{
    public int Version => 115;
    public string Name => "id-externo-apelido";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Making id_externo the primary key means an alias text belongs to at most one lancamento.
        // The cascade removes the aliases when their lancamento is deleted.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS lancamento_id_externo_apelido (
    id_externo    TEXT PRIMARY KEY,
    lancamento_id INTEGER NOT NULL REFERENCES lancamento(id) ON DELETE CASCADE,
    criado_em     TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_apelido_lancamento ON lancamento_id_externo_apelido(lancamento_id);";
        cmd.ExecuteNonQuery();
    }
}
