using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Põe na lista de a revisar cada entrada de empréstimo no extrato que não é transferência
/// e ainda não tem contrato vinculado.
/// </summary>
public sealed class M178_EmprestimoSemContratoNaCaixa : IMigration
{
    public int Version => 178;
    public string Name => "emprestimo-sem-contrato-na-caixa";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // INSERT OR IGNORE skips entries that are already in the queue. Only credits are queued,
        // meaning positive value after conversion to REAL. The link to a contract is found through
        // an id_externo built from the entry id, and it only counts when it points to a contract
        // that exists.
        cmd.CommandText = @"
INSERT OR IGNORE INTO a_revisar(lancamento_id, entrou_em)
SELECT l.id, strftime('%Y-%m-%dT%H:%M:%SZ', 'now') FROM lancamento l
 WHERE l.transferencia_id IS NULL AND CAST(l.valor AS REAL) > 0
   AND l.categoria_id IN (SELECT id FROM categoria WHERE codigo = 'V2-11-02-06')
   AND NOT EXISTS (SELECT 1 FROM of_vinculo v JOIN contrato_financiamento cf ON cf.id = v.alvo_id
                    WHERE v.tipo = 'contrato' AND v.id_externo = 'extrato-emprestimo:' || l.id);";
        cmd.ExecuteNonQuery();
    }
}
