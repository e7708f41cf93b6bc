using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O empréstimo concedido deixa de cadastrar e passa a ler.
///
/// Até aqui o empréstimo era um formulário: data, valor, sacado, pago
/// pela própria pessoa — e essa informação corria *contra* o extrato.
/// O importador tinha de recusar uma saída para um CPF imputado inscrito
/// como "terceiro" (V2-10-146), porque o mesmo movimento poderia vir do
/// extrato também e entrar duas vezes na conta (RF-208).
///
/// Agora o empréstimo é o lançamento do extrato, e a tela do empréstimo
/// é o aviso de duas pontas sobre ele. Isso acha o problema na raiz: a
/// informação tem um dono só — a saída do extrato — e quem repete por
/// conta própria não tem mais como errar.
///
/// Duas colunas:
///
/// - `saida_lancamento_id`: qual saída do extrato é este empréstimo.
///   Nulo é o empréstimo ainda não ajuizado — a tela o guarda como
///   rascunho e o extrato tenta encontrar a saída sempre que ela chega.
/// - `taxa_mensal`: texto denso, igual à aplicação do exterior.
///   Declarar "a 0%" e não declarar sai como a palavra "nulo", nunca
///   como zero.
///
/// Os campos antigos (`tipo`, `valor_captado`, `captado_em`) ficam no
/// banco e na leitura: uma linha cadastrada antes desta versão não tem
/// extrato para reconciliar, e sobrescrever o valor dela a apagaria.
/// </summary>
public sealed class M193_EmprestimoConcedidoPeloExtrato : IMigration
{
    public int Version => 193;
    public string Name => "emprestimo-concedido-pelo-extrato";

    public void Up(SqliteConnection conn)
    {
        // Returns quietly when emprestimo_concedido does not exist, so both columns and the index
        // are skipped together.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='emprestimo_concedido'") == 0)
            return;

        // Each column is checked on its own, so a database that stopped after the first ALTER
        // still gets the second on the next run.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('emprestimo_concedido') WHERE name='saida_lancamento_id'") == 0)
        {
            // ON DELETE SET NULL means deleting the statement entry turns the loan back into a
            // null link rather than deleting the loan row.
            conn.Execute(
                "ALTER TABLE emprestimo_concedido ADD COLUMN saida_lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;");
        }

        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('emprestimo_concedido') WHERE name='taxa_mensal'") == 0)
        {
            // Stored as TEXT, not a number, so a rate that was never declared stays NULL and is
            // never read as zero.
            conn.Execute("ALTER TABLE emprestimo_concedido ADD COLUMN taxa_mensal TEXT NULL;");
        }

        // IF NOT EXISTS keeps this safe to repeat; the index serves lookups from a statement entry
        // to its loan.
        conn.Execute(
            "CREATE INDEX IF NOT EXISTS ix_emprestimo_concedido_saida ON emprestimo_concedido(saida_lancamento_id);");
    }
}
