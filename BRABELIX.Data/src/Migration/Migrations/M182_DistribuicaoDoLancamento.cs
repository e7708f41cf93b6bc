using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// V2-11-07 — o elo de volta entre uma distribuição e o lançamento que a
/// criou. Sem ele, escrever o lançamento de novo a recriava, e somar o
/// informe do ano somaria em dobro.
/// Aditiva e sem tabela nova. Pula se a tabela distribuicao_pj ainda não
/// existe.
/// </summary>
public sealed class M182_DistribuicaoDoLancamento : IMigration
{
    /// <summary>
    /// The version fixes this step's place in the sequence, so changing it after release would make
    /// an already migrated database run the step again or skip it.
    /// </summary>
    public int Version => 182;
    public string Name => "distribuicao-do-lancamento";

    public void Up(SqliteConnection conn)
    {
        // Returns early when distribuicao_pj does not exist, so a database without it gets no
        // column, index or trigger from this step.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master "
            + "WHERE type='table' AND name='distribuicao_pj'") == 0) return;

        // ON DELETE SET NULL: sem o destino, a distribuição vira de carteira
        // avulsa e o saldo de pessoa jurídica continua de pé, em vez de as
        // duas pontas serem arrastadas em silêncio.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('distribuicao_pj') "
                + "WHERE name='lancamento_id'") == 0)
            conn.Execute(
                "ALTER TABLE distribuicao_pj ADD COLUMN lancamento_id "
                + "INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;");
        // Each column is checked on its own, so a rerun after a partial failure adds only the one
        // still missing.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('distribuicao_pj') "
                + "WHERE name='nasceu_do_lancamento'") == 0)
            conn.Execute(
                "ALTER TABLE distribuicao_pj ADD COLUMN nasceu_do_lancamento "
                + "INTEGER NOT NULL DEFAULT 0;");

        // Repetir o lançamento dispara isto, e a distribuição que nasceu dele
        // cai antes de o novo par entrar.
        conn.Execute(@"
CREATE INDEX IF NOT EXISTS ix_distrib_pj_lanc
       ON distribuicao_pj(lancamento_id);
CREATE TRIGGER IF NOT EXISTS tr_lancamento_leva_a_distribuicao
BEFORE DELETE ON lancamento
BEGIN
    DELETE FROM distribuicao_pj
     WHERE lancamento_id = OLD.id
       AND nasceu_do_lancamento = 1;
END;");
    }
}
