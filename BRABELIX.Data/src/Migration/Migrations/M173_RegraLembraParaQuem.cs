using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

public sealed class M173_RegraLembraParaQuem : IMigration
{
    public int Version => 173;
    public string Name => "regra-lembra-para-quem";

    public void Up(SqliteConnection conn)
    {
        // Reaplicação segura — sem esta guarda, a segunda chamada repetiria o ALTER e falharia.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('regra_categoria') WHERE name='para_quem_id'") > 0)
            return;
        // Deleting the person sets the rule's recipient back to NULL instead of blocking the
        // delete.
        conn.Execute(
            "ALTER TABLE regra_categoria ADD COLUMN para_quem_id INTEGER NULL REFERENCES pessoa(id) ON DELETE SET NULL");
    }
}
