using System.Globalization;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A ligação entre lançamentos e empréstimos concedidos: a devolução ligada a um empréstimo a receber
/// e a saída de dinheiro que registra a concessão.
/// <para>
/// A ligação fica na <c>emprestimo_concedido_recebimento</c>. Sem essa tabela na base, as leituras voltam
/// vazias e as ligações não fazem nada (<see cref="Disponivel"/>). Desligar é só apagar a ligação: o
/// lançamento fica.
/// </para>
/// </summary>
public sealed class EmprestimoDoLancamento
{
    /// <summary>O código da categoria de devolução de empréstimo concedido.</summary>
    public const string CodigoDaDevolucao = "V2-20-02-02";

    private readonly SqliteConnection _conn;
    private readonly EmprestimoConcedidoService _svc;

    /// <summary>A primeira linha do seletor: nenhum empréstimo ligado.</summary>
    public const string TextoNaoLigar = "não ligar agora";

    /// <summary>O código da categoria da saída de dinheiro que concede um empréstimo.</summary>
    public const string CodigoDaSaida = "V2-20-02-01";

    public EmprestimoDoLancamento(SqliteConnection conn)
    {
        _conn = conn;
        _svc = new EmprestimoConcedidoService(conn);
    }

    /// <summary>A tabela <c>emprestimo_concedido_recebimento</c> está na base.</summary>
    public bool Disponivel
    {
        get
        {
            // A SqliteException counts as "table absent". The check runs again on every read, so
            // each public method sees the current schema.
            try { return _conn.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='emprestimo_concedido_recebimento'") > 0; }
            catch (SqliteException) { return false; }
        }
    }

    /// <summary>O id da categoria de devolução (<see cref="CodigoDaDevolucao"/>), ou null se a consulta falhar.</summary>
    public long? IdDaCategoria()
    {
        try
        {
            return _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c",
                new { c = CodigoDaDevolucao });
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>O nome da pessoa titular do crédito do empréstimo, ou "sem titular" se não houver pessoa
    /// ou o nome estiver vazio.</summary>
    public string CredorDe(EmprestimoConcedido e)
    {
        if (e.PessoaId is not { } pessoaId)
            return "sem titular";
        // The name is trimmed, so a name made only of spaces also gives "sem titular".
        var nome = _conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@p", new { p = pessoaId })?.Trim();
        return string.IsNullOrEmpty(nome) ? "sem titular" : nome;
    }

    /// <summary>O rótulo de um empréstimo no seletor do lançamento: o devedor, o titular do crédito e quanto
    /// está a receber na data dada.</summary>
    public string RotuloDe(EmprestimoConcedido e, string hojeIso)
    {
        // When SaldoEm has no value, the label shows the opening balance.
        var saldo = _svc.SaldoEm(e, hojeIso) ?? e.SaldoInicial;
        return $"Empréstimo a {e.Devedor} · o crédito é de {CredorDe(e)} · a receber R$ {saldo.ToString("N2", Br)}";
    }

    /// <summary>O que o seletor do lançamento mostra: "não ligar" e os empréstimos ativos.</summary>
    public IReadOnlyList<EmprestimoOpcao> Opcoes(string hojeIso)
    {
        // The "não ligar" line is always first, even when the table is absent and no loans follow.
        var opcoes = new List<EmprestimoOpcao> { NaoLigar };
        if (!Disponivel)
            return opcoes;
        opcoes.AddRange(_svc.Ativos().Select(e => new EmprestimoOpcao(e.Id, RotuloDe(e, hojeIso))));
        return opcoes;
    }

    /// <summary>A ligação de um lançamento: (id do empréstimo, se o recebimento esperado já foi baixado),
    /// ou null (sem a tabela, ou a linha não é ligada a empréstimo concedido).</summary>
    public (long EmprestimoId, bool Baixado)? DaLinha(long lancamentoId) =>
        Disponivel ? _svc.DaLinha(lancamentoId) : null;

    /// <summary>Liga o lançamento a um empréstimo a receber. Se já estava ligado a outro, a ligação antiga
    /// sai e a nova entra, e o texto conta a troca.</summary>
    public string Ligar(long lancamentoId, long emprestimoId)
    {
        if (!Disponivel)
            return "";
        // Only active loans can be linked. Any other id throws here, before any link is read or
        // changed.
        var e = _svc.Ativos().FirstOrDefault(x => x.Id == emprestimoId)
            ?? throw new InvalidOperationException("O empréstimo escolhido não está mais entre os ativos.");
        (long EmprestimoId, bool Baixado)? anterior = _svc.DaLinha(lancamentoId);
        // A link whose expected receipt was already settled is never replaced. The same loan
        // returns a message, another loan throws, and nothing is written in either case.
        if (anterior is { Baixado: true } fechada)
        {
            if (fechada.EmprestimoId != emprestimoId)
                throw new InvalidOperationException(
                    "Este lançamento já baixou o recebimento esperado de outro empréstimo, na Agenda: desfaça "
                    + "a baixa lá para ligá-lo a este.");
            return $" O recebimento já estava ligado ao empréstimo a {e.Devedor} pela Agenda "
                + "(o recebimento esperado foi baixado): nada mudou.";
        }
        // If the line is already linked to this loan and not settled, nothing is written.
        if (anterior?.EmprestimoId == emprestimoId)
            return $" O recebimento já estava ligado ao empréstimo a {e.Devedor}.";
        // The old link is removed before the new one is written, so the line never holds two
        // links. trocado is true only when the delete actually removed a row.
        var trocado = anterior is not null && _svc.Desligar(lancamentoId) > 0;
        _svc.LigarRecebimento(emprestimoId, lancamentoId);
        // A missing lancamento row gives "", which sorts before any date, so it is reported as
        // falling before the opening balance.
        var dataDoLancamento = _conn.ExecuteScalar<string>("SELECT data FROM lancamento WHERE id=@lancamentoId", new { lancamentoId }) ?? "";
        // This compares only the first 10 characters as yyyy-MM-dd, by ordinal order. A receipt on
        // the same day as SaldoEm counts as before the opening, e.g. "2024-03-10" against
        // "2024-03-10" compares equal.
        var antesDaAbertura = string.CompareOrdinal(dataDoLancamento.Length >= 10 ? dataDoLancamento[..10] : dataDoLancamento, e.SaldoEm) <= 0;
        // "9999-12-31" works as a date after every receipt, so the result is what remains once all
        // linked receipts are counted.
        var resta = _svc.SaldoEm(e, "9999-12-31") ?? e.SaldoInicial;
        return (trocado ? $" A ligação mudou: o recebimento agora é do empréstimo a {e.Devedor}." : $" Recebimento ligado ao empréstimo a {e.Devedor}.")
            + (antesDaAbertura
                ? $" Atenção: o dia do lançamento não é depois do saldo de abertura ({DataDoDominio.ParaTela(e.SaldoEm)}), e o saldo de abertura já o desconta: ele não baixa o saldo."
                : $" Falta receber R$ {resta.ToString("N2", Br)}; o Espelho mostra o saldo em Bens e Direitos (grupo 05, código 01).");
    }

    /// <summary>O id da categoria da saída que concede o empréstimo (<see cref="CodigoDaSaida"/>), ou null
    /// se a consulta falhar.</summary>
    public long? IdDaCategoriaDaSaida()
    {
        try
        {
            return _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = CodigoDaSaida });
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>O empréstimo que uma saída de dinheiro concedeu, ou null (sem a tabela, ou a saída nunca
    /// concedeu nada).</summary>
    public EmprestimoConcedido? CreditoDaSaida(long lancamentoId)
    {
        if (!Disponivel)
            return null;
        return _svc.DaSaida(lancamentoId);
    }

    /// <summary>
    /// Registra o empréstimo concedido de uma saída de dinheiro, com os recebimentos esperados que o
    /// <see cref="EmprestimoConcedidoService.Criar"/> grava. Joga InvalidOperationException se a base não
    /// guarda empréstimos, se a saída já registrou um empréstimo ou se o vencimento não vem depois do dia
    /// do empréstimo.
    /// </summary>
    public string Registrar(FormularioDoEmprestimoConcedidoVM.Pedido p, string dataIso, long? contaDaDevolucao,
        long? saidaLancamentoId)
    {
        if (!Disponivel)
            throw new InvalidOperationException("Esta base ainda não guarda empréstimos concedidos.");

        // A saída que já registrou um empréstimo não registra outro por cima dele.
        if (saidaLancamentoId is { } saidaId)
        {
            var ja = _svc.DaSaida(saidaId);
            if (ja is not null)
                throw new InvalidOperationException(
                    $"Esta saída já registrou o empréstimo a {ja.Devedor}: nada foi registrado de novo.");
        }

        // O vencimento do primeiro recebimento tem de vir depois do dia do empréstimo.
        if (p.InicioIso is not null && string.CompareOrdinal(p.InicioIso, dataIso) <= 0)
            throw new InvalidOperationException(
                "O vencimento vem depois do dia em que o dinheiro foi emprestado. Nada foi gravado.");

        var descricao = "Empréstimo concedido a " + p.Devedor
            + (p.Taxa is not null ? " (taxa informada: " + p.Taxa + "% ao mês)" : "");
        var novo = _svc.Criar(p.CredorId, p.Devedor, null,
            descricao, p.Valor, null, dataIso, p.ValorDaParcela, p.Parcelas, p.InicioIso,
            contaDaDevolucao, null,
            // a pessoa devedora e a saída que concedeu o empréstimo ficam ligadas a ele.
            p.DevedorPessoaId, saidaLancamentoId, p.Taxa);
        // The expected receipts are found through their group name, e.g. loan id 7 gives "empc-7".
        var grupo = "empc-" + novo.Id;
        var pontos = _conn.ExecuteScalar<long>("SELECT count(*) FROM previsto WHERE grupo=@g", new { g = grupo });
        return $" Empréstimo concedido registrado: R$ {p.Valor.ToString("N2", Br)} a {novo.Devedor}, "
            + $"o crédito é de {CredorDe(novo)}."
            + (pontos > 0 ? " " + Plural.De((int)pontos, "recebimento esperado foi", "recebimentos esperados foram") + " para a Agenda." : " Sem vencimento: nenhum recebimento esperado na Agenda.")
            + " O saldo a receber aparece no Espelho em Bens e Direitos (grupo 05, código 01) e cai a cada devolução ligada."
            + (p.Taxa is not null ? " A taxa ficou anotada; os juros não entram no saldo nem na Agenda." : "");
    }

    /// <summary>Tira a ligação do lançamento a um empréstimo. Não faz nada ("") sem a tabela, sem ligação ou
    /// quando o recebimento esperado já foi baixado na Agenda.</summary>
    public string Desligar(long lancamentoId)
    {
        if (!Disponivel)
            return "";
        (long EmprestimoId, bool Baixado)? ligacao = _svc.DaLinha(lancamentoId);
        // Returns "" both when there is no link and when the link was settled in the Agenda. Only
        // an unsettled link is removed.
        if (ligacao is not { Baixado: false })
            return "";
        _svc.Desligar(lancamentoId);
        // The debtor is looked up only among active loans, after the link is removed. A loan that
        // is no longer active gets the text without a name.
        var nome = _svc.Ativos().FirstOrDefault(x => x.Id == ligacao.Value.EmprestimoId)?.Devedor;
        return nome is null
            ? " A ligação ao empréstimo foi desfeita."
            : $" A ligação ao empréstimo a {nome} foi desfeita: o saldo dele volta a contar sem este recebimento.";
    }

    /// <summary>
    /// pt-BR makes "N2" format 1234.5 as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>A linha "não ligar agora" do seletor, sempre a mesma instância.</summary>
    public static readonly EmprestimoOpcao NaoLigar = new(0, TextoNaoLigar);

    /// <summary>Uma linha do seletor: o empréstimo apontado (<see cref="Id"/>, 0 é "não ligar") e o texto mostrado.</summary>
    public sealed record EmprestimoOpcao(long Id, string Rotulo)
    {
        /// <summary>
        /// Any id of zero or below counts as "não ligar", not just the 0 used by NaoLigar.
        /// </summary>
        public bool EhNaoLigar => Id <= 0;
        public override string ToString() => Rotulo;
    }
}
