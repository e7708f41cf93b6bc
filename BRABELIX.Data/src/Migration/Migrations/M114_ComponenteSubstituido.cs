/*
 * Creates bem_componente_substituido, which links a component to a financing contract and records
 * when. Because componente_id is the primary key, each component has at most one row.
 */
namespace BRABELIX.Data.Migration.Migrations;

public sealed class M114_ComponenteSubstituido : IMigration
{
    public int Version => 114;
    public string Name => "componente-substituido-pelo-financiamento";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Both foreign keys are declared ON DELETE CASCADE, so deleting the component or the
        // contract removes the row. IF NOT EXISTS lets a rerun pass without error.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS bem_componente_substituido (
    componente_id INTEGER PRIMARY KEY REFERENCES bem_componente(id) ON DELETE CASCADE,
    contrato_id   INTEGER NOT NULL REFERENCES contrato_financiamento(id) ON DELETE CASCADE,
    quando        TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }
}
