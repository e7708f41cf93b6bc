using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O patrimônio do exterior passa a apontar para o ativo que o explica (V2-11-09-12).
///
/// A origem guardava o `ativo_id` do crédito a receber — ~EXTERIOR:CRE:<codigo>— e
/// a aplicação não guardava nada: ela mora dentro do próprio bem. Por isso não
/// existia consulta apontando da vista para o ativo. As duas coisas precisam do
/// mesmo elo, então os dois lados ganham.
///
/// O elo é o tipo do ativo (empréstimo concedido ou cripto) e o id dele. Não há
/// FOREIGN KEY: o alvo depende do tipo, e uma referência fixa a uma tabela só
/// não caberia.
///
/// Aplicado ao banco aberto, sem tocar no que já está lá.
/// </summary>
public sealed class M210_AtivoDoPatrimonioDoExterior : IMigration
{
    public int Version => 210;
    public string Name => "ativo-do-patrimonio-do-exterior";

    public void Up(SqliteConnection conn)
    {
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='aplicacao_exterior'") == 0)
            return;

        // ativo_tipo may only be NULL, 'emprestimo_concedido' or 'cripto'. These are the two
        // tables ativo_id can point into.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='ativo_tipo'") == 0)
        {
            conn.Execute(
                "ALTER TABLE aplicacao_exterior ADD COLUMN ativo_tipo TEXT NULL " +
                "CHECK (ativo_tipo IS NULL OR ativo_tipo IN ('emprestimo_concedido', 'cripto'));");
        }

        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='ativo_id'") == 0)
        {
            // ativo_id has no REFERENCES clause because its target table depends on ativo_tipo;
            // nothing in the database stops it from pointing at a missing row.
            conn.Execute("ALTER TABLE aplicacao_exterior ADD COLUMN ativo_id INTEGER NULL;");
        }
    }
}
