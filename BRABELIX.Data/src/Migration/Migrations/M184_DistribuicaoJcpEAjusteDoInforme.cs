using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// V2-11-07 — duas facetas no mesmo recibo. Um produto em que os juros
/// sobre capital próprio são só parte do crédito escreve um lançamento e
/// duas distribuições, uma dividendo e uma jcp. Sem dizer qual é qual, o
/// informe de jcp iria como dividendo.
///
/// O segundo campo marca a distribuição ajustada no informe, e o trigger
/// que apaga as distribuições nascidas do lançamento passa a poupá-la.
/// Os dois campos são aditivos.
/// </summary>
public sealed class M184_DistribuicaoJcpEAjusteDoInforme : IMigration
{
    public int Version => 184;
    public string Name => "distribuicao-jcp-e-ajuste-do-informe";

    public void Up(SqliteConnection conn)
    {
        // Without distribuicao_pj there is nothing to add, and the trigger below is never
        // recreated.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master "
            + "WHERE type='table' AND name='distribuicao_pj'") == 0) return;

        // O tipo só aceita 'dividendo' ou 'jcp'; as linhas que já existem
        // ficam como dividendo.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('distribuicao_pj') "
                + "WHERE name='tipo'") == 0)
            conn.Execute(
                "ALTER TABLE distribuicao_pj ADD COLUMN tipo TEXT NOT NULL "
                + "DEFAULT 'dividendo' CHECK (tipo IN ('dividendo','jcp'));");
        // Existing distributions start at 0, meaning not adjusted, so the trigger can still delete
        // them exactly as before.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('distribuicao_pj') "
                + "WHERE name='ajustada_no_informe'") == 0)
            conn.Execute(
                "ALTER TABLE distribuicao_pj ADD COLUMN ajustada_no_informe "
                + "INTEGER NOT NULL DEFAULT 0;");

        // Stops when lancamento_id is missing, because the trigger's WHERE clause refers to it and
        // nasceu_do_lancamento and would not compile against the table.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('distribuicao_pj') "
                + "WHERE name='lancamento_id'") == 0) return;

        // SQLite cannot alter a trigger in place, so it is dropped and recreated under the same
        // name, replacing the one that M182 created with IF NOT EXISTS.
        conn.Execute(@"
DROP TRIGGER IF EXISTS tr_lancamento_leva_a_distribuicao;
CREATE TRIGGER tr_lancamento_leva_a_distribuicao
BEFORE DELETE ON lancamento
BEGIN
    DELETE FROM distribuicao_pj
     WHERE lancamento_id = OLD.id
       AND nasceu_do_lancamento = 1
       AND ajustada_no_informe = 0;
END;");
    }
}
