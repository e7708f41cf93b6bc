using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// 1.55.x — Pagamento de empresa que segue direto no IR da pessoa física.
///
/// Um lançamento feito numa conta de pessoa jurídica para uma pessoa física
/// pode ser marcado com <c>pagamento_no_ir</c>; nesse caso deixa de ser tratado
/// como movimento da empresa. Aqui ficam as duas peças que mexem nisso:
///
///   1. A leitura do que é "da empresa sem opção marcada" (as cláusulas SQL);
///   2. A gravação da opção no lançamento (marcar/desmarcar).
///
/// Se o banco ainda não tem a coluna <c>pagamento_no_ir</c>, a parte da
/// condição que depende dela vira <c>AND 0</c>, e nenhum lançamento conta
/// como marcado.
/// </summary>
public static class PagamentoDaEmpresaNoIr
{
    public static bool Disponivel(SqliteConnection conn) =>
        conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('lancamento') WHERE name='pagamento_no_ir'") > 0;

    /// <summary>
    /// Cláusula para "fora da empresa": NÃO é da empresa, OU é da empresa MAS
    /// foi para pessoa física e está marcado. Já começa com <c> AND NOT </c>.
    /// </summary>
    public static string SqlForaDaEmpresa(SqliteConnection conn, string alias = "l") =>
        " AND NOT " + DaEmpresaSemOSim(conn, alias);

    /// <summary>Cláusula de "da empresa": a conta pertence a uma pessoa jurídica e
    /// o lançamento não é um pagamento a pessoa física marcado como "segue no IR
    /// da PF". Já começa com <c> AND </c>.</summary>
    public static string SqlDaEmpresaSemOSim(SqliteConnection conn, string alias = "l") =>
        " AND " + DaEmpresaSemOSim(conn, alias);

    /// <summary>
    /// Yields a condition that is true when the entry's account belongs to a 'juridica' person,
    /// unless the recipient is 'fisica' and the flag equals 1. A missing recipient row becomes ''
    /// and so never counts as 'fisica'. The alias is pasted into the SQL as is, so it must be a
    /// plain table alias exposing id, conta_id and para_quem_id. The flag is read through a
    /// subquery on lancamento by id, so the caller's alias needs no pagamento_no_ir column.
    /// </summary>
    private static string DaEmpresaSemOSim(SqliteConnection conn, string alias) =>
        "EXISTS " +
        "(SELECT 1 FROM conta kx_ " +
           "JOIN pessoa px_ ON px_.id = kx_.pessoa_id " +
         $"WHERE kx_.id = {alias}.conta_id AND px_.natureza = 'juridica'" +
        $" AND NOT ({alias}.para_quem_id IS NOT NULL AND IFNULL((SELECT pq_.natureza FROM pessoa pq_ WHERE pq_.id = {alias}.para_quem_id), '') = 'fisica'" +
        (Disponivel(conn)
            ? $" AND IFNULL((SELECT lx_.pagamento_no_ir FROM lancamento lx_ WHERE lx_.id = {alias}.id), 0) = 1)"
            : " AND 0)") + ")";

    /// <summary>A conta é da empresa (natureza jurídica da Pessoa dona)?</summary>
    public static bool ContaDeEmpresa(SqliteConnection conn, long contaId) =>
        conn.ExecuteScalar<string?>(
            "SELECT p.natureza FROM conta k JOIN pessoa p ON p.id = k.pessoa_id " +
            "WHERE k.id=@contaId", new { contaId }) == "juridica";

    /// <summary>A Pessoa é pessoa física?</summary>
    public static bool PessoaFisica(SqliteConnection conn, long pessoaId) =>
        conn.ExecuteScalar<string?>(
            "SELECT natureza FROM pessoa WHERE id=@pessoaId",
            new { pessoaId }) == "fisica";

    /// <summary>O lançamento está marcado? false quando o banco ainda não tem
    /// a coluna.</summary>
    public static bool Marcado(SqliteConnection conn, long lancamentoId) =>
        Disponivel(conn) &&
        conn.ExecuteScalar<long?>(
            "SELECT pagamento_no_ir FROM lancamento WHERE id=@lancamentoId",
            new { lancamentoId }) == 1;

    /// <summary>Grava a opção. Desmarcado grava null.</summary>
    public static void Definir(SqliteConnection conn, long lancamentoId, bool vai)
    {
        // Without the column, saving does nothing, and Marcado keeps reporting false.
        if (!Disponivel(conn))
            return;
        // Unmarking stores NULL rather than 0. Readers treat NULL as unmarked through IFNULL(...,
        // 0) and the == 1 test. An unknown id updates no rows and raises no error.
        conn.Execute(
            "UPDATE lancamento SET pagamento_no_ir=@v WHERE id=@lancamentoId",
            new { v = vai ? (long?)1 : (long?)null, lancamentoId });
    }
}
