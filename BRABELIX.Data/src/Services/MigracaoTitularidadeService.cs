using Dapper;
using BRABELIX.Vocabulario;
using BRABELIX.Data.Domain;

using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
///  Move o SALDO de uma conta para outra pessoa, como se a conta tivesse
///  trocado de mãos — e faz isso com OFÍCIO: não cria lançamento falso nem
///  reescreve o passado.
///
///  <para>A conta antiga é ENCERRADA naquela data (não apagada), e uma conta
///  nova nasce no lugar, amarrada a ela por <c>sucede_conta_id</c>. O saldo
///  atual vai como LANÇAMENTO DE ABERTURA na conta nova (valor +saldo) e na
///  antiga (valor −saldo) na mesma data — o calendário só AVANÇA. O que já
///  foi lançado fica na antiga, na sua data real: move o dono, não reescreve
///  o passado.</para>
/// </summary>
public sealed class MigracaoTitularidadeService
{
    private readonly SqliteConnection _conn;

    public MigracaoTitularidadeService(SqliteConnection conn) => _conn = conn;

    public PrevisaoDaMigracao Prever(long contaId, long novaPessoaId, string dataIso)
    {
        var conta = _conn.QuerySingleOrDefault<(long Id, string Nome, long? PessoaId, string? EncerradaEm)>(
            "SELECT id, nome, pessoa_id, encerrada_em FROM conta WHERE id = @id", new { id = contaId });
        // With no matching row, the tuple comes back as its default, so an Id of 0 is how a
        // missing account shows up.
        if (conta.Id == 0) return Vazia(contaId, dataIso, "Conta inexistente.");
        if (conta.EncerradaEm != null)
            return Vazia(contaId, dataIso,
                $"A conta «{conta.Nome}» já foi encerrada em {conta.EncerradaEm}. " +
                "Migre a conta SUCESSORA, que é a que está viva.");

        var pessoa = _conn.ExecuteScalar<string?>(
            "SELECT nome FROM pessoa WHERE id = @p", new { p = novaPessoaId });
        if (pessoa == null) return Vazia(contaId, dataIso, "A pessoa de destino não existe.");
        // This check comes after the person lookup so the message can name the owner. A null
        // PessoaId never equals a real id, so an unlinked account can still be migrated.
        if (conta.PessoaId == novaPessoaId)
            return Vazia(contaId, dataIso, $"A conta «{conta.Nome}» já é de {pessoa}. Não há o que migrar.");

        // Não pode haver lançamento DEPOIS da data da troca — senão o saldo
        // que passa não seria o da conta inteira e a nova conta já nasceria torta.
        var aIntrusos = _conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM lancamento WHERE conta_id = @c AND data > @d",
            new { c = contaId, d = dataIso });
        // Dates are compared as text. Only ISO yyyy-MM-dd values sort in calendar order here.
        if (aIntrusos > 0)
            return Vazia(contaId, dataIso,
                $"Há {Plural.De(aIntrusos, "lançamento", "lançamentos")} DEPOIS de {dataIso} nesta conta. " +
                "Escolha uma data posterior a eles, ou mova esses lançamentos antes de migrar — " +
                "⚠️ o calendário só avança.");

        // O SALDO DO DIA exato da troca: só o que ocorre NESTA conta até a data
        // inclusive, contando apenas lançamentos de data válida.
        var saldo = 0m;
        // Rows with an invalid date stay out of the balance. For example, +100 and −30 on valid
        // dates plus 5 on an invalid one pass 70.
        foreach (var l in _conn.Query<(string Data, decimal Valor)>(
            "SELECT data, valor FROM lancamento WHERE conta_id = @c AND data <= @d",
            new { c = contaId, d = dataIso }))
            if (DataCalendario.EhValida(l.Data)) saldo += l.Valor;

        var n = _conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM lancamento WHERE conta_id = @c AND data <= @d",
            new { c = contaId, d = dataIso });
        var donoAntigo = conta.PessoaId is { } p
            ? _conn.ExecuteScalar<string?>("SELECT nome FROM pessoa WHERE id = @p", new { p })
            : "(não vinculada)";

        // Aplicações ativas e operações nesta conta: a migração ENCERRA a conta,
        // e o que dependia dela pararia em silêncio; o operador precisa SABER
        // antes de confirmar.
        var aporteOrigem = _conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM aplicacao_financeira WHERE conta_id = @c AND ativa = 1",
            new { c = contaId });
        var operacoes = _conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM operacao WHERE conta_id = @c",
            new { c = contaId });

        return new PrevisaoDaMigracao(contaId, conta.Nome, dataIso, donoAntigo, pessoa, saldo, n,
            null, aporteOrigem, operacoes);
    }

    /// <summary>
    /// A blocked preview always carries its reason, with every amount and count at zero.
    /// </summary>
    private PrevisaoDaMigracao Vazia(long contaId, string data, string porque) =>
        new(contaId, "", data, "", "", 0m, 0, porque, 0, 0);

    /// <summary>
    ///  Executa a migração. A conta nova nasce com os dados da antiga (nome,
    ///  tipo, moeda, instituição...) mas com o NOVO id de pessoa, ligada à
    ///  antiga por <c>sucede_conta_id</c>. Devolve o id dela.
    /// </summary>
    public long Executar(long contaId, long novaPessoaId, string dataIso)
    {
        // The preview runs again here so execution refuses exactly the cases the preview blocks,
        // and the exception carries the reason.
        var previsao = Prever(contaId, novaPessoaId, dataIso);
        if (!previsao.Pode) throw new InvalidOperationException(previsao.Impedimento);

        // The insert, both entries and the closing commit together. If anything throws, the
        // transaction is disposed without a commit.
        using var tx = _conn.BeginTransaction();
        // The new row copies the old one but always has ativa = 1 and no encerrada_em.
        // last_insert_rowid() in the same batch returns the successor's id.
        var novaId = _conn.ExecuteScalar<long>(@"
INSERT INTO conta (nome, tipo, moeda, instituicao, ativa, criado_em, pessoa_id, sucede_conta_id,
                   moeda_id, dia_fechamento, dia_vencimento, limite,
                   oculta, agencia, numero, instituicao_id, pais)
SELECT nome, tipo, moeda, instituicao, 1, @agora, @p, @orig,
       moeda_id, dia_fechamento, dia_vencimento, limite,
       oculta, agencia, numero, instituicao_id, pais
FROM conta WHERE id = @orig;
SELECT last_insert_rowid();",
            new { agora = DateTimeOffset.UtcNow.ToString("O"), p = novaPessoaId, orig = contaId }, tx);

        // With a zero balance no entries are posted, but the successor is still created and the
        // old account closed. For a balance of 250, the old account gets −250 and the new one +250
        // on the same date, leaving the old account at zero.
        if (previsao.SaldoQuePassa != 0m)
        {
            // O saldo sai da antiga e entra na nova, na mesma data.
            _conn.Execute(@"
INSERT INTO lancamento (conta_id, data, valor, descricao, criado_em)
VALUES (@c, @d, @v, @desc, @agora)",
                new { c = contaId, d = dataIso, v = -previsao.SaldoQuePassa,
                    desc = "Saldo transferido na migração de titularidade para " + previsao.DonoNovo,
                    agora = DateTimeOffset.UtcNow.ToString("O") }, tx);
            _conn.Execute(@"
INSERT INTO lancamento (conta_id, data, valor, descricao, criado_em)
VALUES (@c, @d, @v, @desc, @agora)",
                new { c = novaId, d = dataIso, v = previsao.SaldoQuePassa,
                    desc = "Saldo inicial recebido de " + previsao.DonoAntigo + " em " + dataIso,
                    agora = DateTimeOffset.UtcNow.ToString("O") }, tx);
        }

        // After closing, encerrada_em makes Prever refuse this account from then on, pointing to
        // the successor instead.
        _conn.Execute("UPDATE conta SET encerrada_em = @d, ativa = 0 WHERE id = @c",
            new { d = dataIso, c = contaId }, tx);

        tx.Commit();
        return novaId;
    }
}
