using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Aporte da empresa em previdência: separado <b>na origem</b>, no momento da importação do extrato,
/// por uma origem de import com layout próprio.
/// </summary>
public static class AporteDaEmpresa
{
    /// <summary>Layout da origem de import que produz o aporte de previdência da empresa.</summary>
    public const string Layout = "previdencia:aporte-da-empresa";

    /// <summary>Layout da origem de import que produz o saldo de previdência no corte.</summary>
    public const string LayoutDoSaldoNoCorte = "previdencia:saldo-no-corte";

    /// <summary>
    /// Trecho de SQL que deixa de fora, na tabela de apelido <paramref name="apelido"/>, as linhas vindas
    /// de uma origem de import de aporte da empresa.
    /// </summary>
    public static string ForaDoEvento(string apelido) =>
        $" AND ({apelido}.origem_id IS NULL OR {apelido}.origem_id NOT IN " +
        $"(SELECT id FROM origem_import WHERE layout = '{Layout}'))";

    /// <summary>
    /// Trecho de SQL que reconhece o valor aplicado como aporte, na tabela de apelido
    /// <paramref name="apelido"/>.
    /// <para>
    /// Se o banco já tem a coluna <c>posicao_em</c>, exige que a posição difira da data da aplicação;
    /// bancos antigos, sem a coluna, ficam sem essa condição. Em todo caso deixa de fora as linhas vindas
    /// de uma origem de import de saldo no corte.
    /// </para>
    /// </summary>
    public static string ValorAplicadoEhAporte(SqliteConnection conn, string apelido)
    {
        // The column is looked up in aplicacao_financeira whatever table apelido names, and the
        // lookup runs on every call.
        var temPosicao = conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='posicao_em'") > 0;
        // COALESCE turns a null posicao_em into '', so that row still passes, whereas a bare <>
        // against null would drop it. apelido is spliced into the SQL as written and must be a
        // plain alias.
        return
                (temPosicao
                    ? $" AND COALESCE({apelido}.posicao_em, '') <> {apelido}.data_aplicacao"
                    : "")
                + $" AND ({apelido}.origem_id IS NULL OR {apelido}.origem_id NOT IN " +
                $"(SELECT id FROM origem_import WHERE layout = '{LayoutDoSaldoNoCorte}'))";
    }

    /// <summary>
    /// O evento de aplicação <paramref name="eventoId"/> veio de uma origem de import de aporte da empresa?
    /// </summary>
    public static bool Eh(SqliteConnection conn, long eventoId) =>
        conn.ExecuteScalar<long>(
            "SELECT count(*) FROM evento_aplicacao e JOIN origem_import o ON o.id = e.origem_id " +
            "WHERE e.id=@eventoId AND o.layout=@Layout", new { eventoId, Layout }) > 0;
}
