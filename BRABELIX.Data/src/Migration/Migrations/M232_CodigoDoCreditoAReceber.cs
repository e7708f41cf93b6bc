using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O grupo e o país de um crédito a receber passam a ser declarados à
/// tokenizadora antes de abrir o ano.
///
/// O cálculo oficial escreve o grupo 25 e o país do devedor na carta como
/// quem já tinha acertado as contas: "IRS Fonte=* R$ e PAIS=*, somente nos
/// meses de setembro a dezembro" (RT-144). A mão esquerda da janela do IRPF
/// é que decidia quais meses pintavam o grupo, sem a tokenizadora saber, de
/// modo que a carta chegava à Receita com o pai de um grupo que a própria
/// aba do IRPF afirmava não estar ali.
///
/// As duas colunas nascem nulas e a carta não muda para quem não abriu o
/// passo: a Selic recebida vale o ano inteiro, e a borda de US-015 é quem
/// prende o usuário antes do período de entrega. País `NULL` aqui é banco
/// aberto antes desta versão do app — não é dinheiro da EUA, é dado que o
/// cadastro ainda não perguntava.
/// </summary>
public sealed class M232_CodigoDoCreditoAReceber : IMigration
{
    public int Version => 232;
    public string Name => "codigo-do-credito-a-receber";

    public void Up(SqliteConnection conn)
    {
        // No emprestimo_concedido table means neither column is added.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='emprestimo_concedido'") == 0)
            return;

        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('emprestimo_concedido') WHERE name='grupo_codigo'") == 0)
        {
            // Nullable, so loans saved earlier keep NULL and read as not yet filled in.
            conn.Execute("ALTER TABLE emprestimo_concedido ADD COLUMN grupo_codigo TEXT NULL;");
        }

        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('emprestimo_concedido') WHERE name='pais'") == 0)
        {
            // A NULL country means the record predates this column. It does not stand for any
            // particular country.
            conn.Execute("ALTER TABLE emprestimo_concedido ADD COLUMN pais TEXT NULL;");
        }
    }
}
