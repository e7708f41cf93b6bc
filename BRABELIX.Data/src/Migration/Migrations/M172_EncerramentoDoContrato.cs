/*
 * Adds the nullable text columns encerrado_em and desconto_na_quitacao to contrato_financiamento.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

public sealed class M172_EncerramentoDoContrato : IMigration
{
    public int Version => 172;
    public string Name => "encerramento-do-contrato";

    public void Up(SqliteConnection conn)
    {
        // Reaplicação segura — sem esta guarda, o ALTER falharia na segunda chamada.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('contrato_financiamento') WHERE name='encerrado_em'") > 0)
            return;
        conn.Execute("ALTER TABLE contrato_financiamento ADD COLUMN encerrado_em TEXT NULL");
        // This column has no guard of its own; the check on encerrado_em stands for both, since
        // the two ALTERs run one after the other.
        conn.Execute("ALTER TABLE contrato_financiamento ADD COLUMN desconto_na_quitacao TEXT NULL");
    }
}
