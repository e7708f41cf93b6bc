using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Os dois pontos em que uma linha do extrato vira empréstimo no cadastro: a entrada que recebeu o crédito
/// nomeia o contrato, e o débito que paga uma parcela, uma prestação ou a quitação baixa o contrato.
///
/// Sem estado de janela; recebe a conexão.
/// </summary>
public sealed class EmprestimoTomadoDoLancamento
{
    private static readonly CultureInfo Br = new("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A categoria que marca a entrada de crédito por empréstimo (V2-11-02-06).</summary>
    public const string CodigoRecebido = "V2-11-02-06";

    /// <summary>O texto da opção que não liga a linha a empréstimo nenhum.</summary>
    public const string TextoNaoLigar = "não ligar agora";

    /// <summary>
    /// As categorias que pagam empréstimo, por codigo: V2-11-02-03, V2-11-02-07 e V2-11-02-01.
    /// </summary>
    public static readonly IReadOnlyList<string> CodigosDoPagamento =
        new[] { "V2-11-02-03", "V2-11-02-07", "V2-11-02-01" };

    private readonly SqliteConnection _conn;

    public EmprestimoTomadoDoLancamento(SqliteConnection conn) { _conn = conn; }

    /// <summary>A categoria do empréstimo recebido (V2-11-02-06) e o conjunto das que pagam empréstimo.</summary>
    public (long? Recebido, IReadOnlySet<long> Pagamento) Categorias()
    {
        // When either query fails, the result is no received category and an empty payment set, so
        // no line is treated as a loan.
        try
        {
            var recebido = _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c",
                new { c = CodigoRecebido });
            var pagamento = _conn.Query<long>("SELECT id FROM categoria WHERE codigo IN @cs",
                new { cs = CodigosDoPagamento }).ToHashSet();
            return (recebido, pagamento);
        }
        catch (SqliteException) { return (null, new HashSet<long>()); }
    }

    /// <summary>O contrato que já nasceu desta entrada, se alguém já confirmou antes.</summary>
    public ContratoFinanciamento? ContratoDaEntrada(long lancamentoId)
    {
        var id = new EmprestimoPeloExtratoService(_conn).ContratoDoCredito(lancamentoId);
        if (id == null) return null;
        return new ContratoFinanciamentoRepository(_conn).Obter(id.Value);
    }

    // ---------------- Confirmar: o contrato do empréstimo (V2-09) ----------------

    /// <summary>Os dados que o formulário junta para o contrato; o que ele conhece da linha vem pelos parâmetros.</summary>
    public sealed record DadosDoEmprestimo(string? Credor, string? ValorContratado, string? Parcelas,
        string? Taxa, string? PrimeiroVencimento, string? TipoCredor);

    /// <summary>
    /// Lê os números do contrato e devolve a mensagem da primeira emenda a reparar (para a tela mostrar e deixar
    /// o que já está certo), ou null quando dá para cadastrar. O valor contratado vazio vale o valor da própria
    /// entrada.
    /// </summary>
    public static string? Ler(DadosDoEmprestimo d, decimal valorDaLinha,
        out (decimal Valor, int Parcelas, string Taxa, string PrimeiroVencimentoIso) lidos)
    {
        lidos = default;
        // The absolute value is taken, so the line's amount works whether it is stored signed or
        // not. It is used only when the contracted value is left blank.
        var valorBruto = Math.Abs(valorDaLinha);
        if (!string.IsNullOrWhiteSpace(d.ValorContratado))
        {
            var lido = DinheiroDigitado.Ler(d.ValorContratado);
            if (!lido.EhOk || lido.Valor <= 0)
                return (lido.Mensagem ?? $"O valor contratado «{d.ValorContratado}» não serve.") + " Nada foi gravado.";
            valorBruto = lido.Valor;
        }

        // NumberStyles.None refuses signs, separators and inner spaces, so only plain digits are
        // accepted, with the outer spaces already trimmed. The result must be from 1 to 480.
        if (!int.TryParse((d.Parcelas ?? "").Trim(), NumberStyles.None, Inv, out var parcelas)
            || parcelas < 1 || parcelas > 480)
            return "Informe o número de parcelas do empréstimo (de 1 a 480). Nada foi gravado.";

        // A taxa é a letra que o sistema escreve e a que o usuário digita: 0 (sem juros) também é número que vale.
        if (!DinheiroDigitado.LerTaxa((d.Taxa ?? "").Trim()).EhOk)
            return "Informe a taxa mensal do empréstimo (ex.: 1,80 para 1,80% ao mês; 0 sem juros). Nada foi gravado.";

        var iso = DataDoDominio.LerParaIso(d.PrimeiroVencimento ?? "");
        if (iso == null) return "Informe o primeiro vencimento do empréstimo (dd/mm/aaaa). Nada foi gravado.";

        // d.Taxa cannot be null here, because a null rate reaches LerTaxa as an empty string and
        // the method already returned on that. The trimmed text is kept as typed, not the parsed
        // number.
        lidos = (valorBruto, parcelas, d.Taxa!.Trim(), iso);
        return null;
    }

    /// <summary>
    /// Cadastra o contrato do empréstimo recebido nesta linha e devolve a mensagem da conclusão. Cada parcela é
    /// um compromisso na Agenda, e o débito de cada uma se paga lá pelo Extrato.
    /// </summary>
    public string Receber(long lancamentoId, DadosDoEmprestimo d)
    {
        var bruto = _conn.ExecuteScalar<string?>(
            "SELECT valor FROM lancamento WHERE id=@lancamentoId", new { lancamentoId });
        // A missing line gives 0. Ler then fails only if the contracted value was also left blank.
        var valorDaLinha = bruto != null ? decimal.Parse(bruto, Inv) : 0m;

        var erro = Ler(d, valorDaLinha, out var v);
        // The same message that Ler returns to the form is raised here, so the caller sees why
        // nothing was saved.
        if (erro != null) throw new InvalidOperationException(erro);

        var contrato = new EmprestimoPeloExtratoService(_conn).Cadastrar(
            lancamentoId, v.Valor, v.Parcelas, v.Taxa, v.PrimeiroVencimentoIso,
            string.IsNullOrWhiteSpace(d.Credor) ? null : d.Credor, d.TipoCredor);

        // Only parcels numbered from 1 up are shown. The lowest of them supplies the value and the
        // first due date in the message.
        var primeira = new ParcelaRepository(_conn).DoContrato(contrato.Id)
            .Where(p => p.Numero >= 1).OrderBy(p => p.Numero).FirstOrDefault();
        return $" Empréstimo registrado: «{contrato.Descricao}», {v.Parcelas} "
            + $"{(v.Parcelas == 1 ? "parcela" : "parcelas")}"
            + (primeira == null ? "" : $" de {primeira.Valor.ToString("N2", Br)}, a primeira em "
                + $"{DataDoDominio.ParaTela(primeira.Vencimento)}")
            + ", na Agenda. Esta entrada ficou ligada a ele; cada parcela se paga pela linha do débito, no Extrato.";
    }

    // ---------------- Pagar: uma parcela e o corte da quitação (V2-09) ----------------

    /// <summary>Uma opção do select de empréstimo: Id=0 é «não ligar agora».</summary>
    public sealed record ContratoOpcao(long Id, string Rotulo)
    {
        /// <summary>
        /// Any Id of zero or below counts as not linking, not only the NaoLigar option.
        /// </summary>
        public bool EhNaoLigar => Id <= 0;
        public override string ToString() => Rotulo;
    }

    /// <summary>Uma linha do select que diz o que este pagamento faz no empréstimo.</summary>
    public sealed record PagamentoOpcao(string Tipo, int Numero, string Rotulo)
    {
        public const string Parcela = "parcela";
        public const string Pagamento = "pagamento";
        public const string Quitacao = "quitacao";
        public override string ToString() => Rotulo;
    }

    public static readonly ContratoOpcao NaoLigar = new(0, "não ligar agora");

    /// <summary>Os contratos ativos, o saldo devedor de cada um (o que ele falta) para a escolha.</summary>
    public IReadOnlyList<ContratoOpcao> Contratos()
    {
        // The "not link" option always comes first, even when the query fails and no contracts are
        // listed.
        var opcoes = new List<ContratoOpcao> { NaoLigar };
        try
        {
            var finService = new FinanciamentoService(_conn);
            foreach (var c in new ContratoFinanciamentoRepository(_conn).Ativos())
                opcoes.Add(new ContratoOpcao(c.Id,
                    $"{c.Descricao} · saldo devedor R$ "
                    + finService.SaldoDevedorRestante(c).ToString("N2", Br)));
        }
        catch (SqliteException) { }
        return opcoes;
    }

    /// <summary>O que esse empréstimo aceita como pagamento: as parcelas em aberto, o pagamento e a quitação.</summary>
    public IReadOnlyList<PagamentoOpcao> Opcoes(long contratoId)
    {
        var o = new List<PagamentoOpcao>();
        var contrato = new ContratoFinanciamentoRepository(_conn).Obter(contratoId);
        if (contrato is null || !contrato.Ativa) return o;

        var parcelas = new ParcelaRepository(_conn).DoContrato(contratoId);
        // Parcels numbered below 1 or above ParcelasTotal are left out of the choices even when
        // they are still unpaid.
        foreach (var p in parcelas.Where(p => !p.Pago && p.Numero >= 1 && p.Numero <= contrato.ParcelasTotal)
            .OrderBy(p => p.Numero))
            o.Add(new PagamentoOpcao(PagamentoOpcao.Parcela, p.Numero,
                $"Parcela {p.Numero}/{contrato.ParcelasTotal} · vence "
                + $"{DataDoDominio.ParaTela(p.Vencimento)} · R$ {p.Valor.ToString("N2", Br)}"));

        var quitacao = new QuitacaoDeContratoService(_conn).Olhar(contrato);
        // A free payment that only reduces the balance is offered only to contracts without a
        // schedule. Settlement is always offered.
        if (!FinanciamentoService.TemCronograma(contrato, parcelas))
            o.Add(new PagamentoOpcao(PagamentoOpcao.Pagamento, 0,
                "Um pagamento: reduz o saldo devedor (hoje R$ " + quitacao.Saldo.ToString("N2", Br) + ")"));
        o.Add(new PagamentoOpcao(PagamentoOpcao.Quitacao, 0,
            "Quitação: o saldo devedor inteiro (hoje R$ " + quitacao.Saldo.ToString("N2", Br)
            + "), com as parcelas em aberto"));
        return o;
    }

    /// <summary>
    /// A distância entre a parcela e o que a linha traz: do valor, a fração em que ele difere; da data, quantos
    /// meses (de 30 dias) separam o vencimento da parcela e a data da linha. null quando nem valor nem data
    /// vieram para comparar.
    /// </summary>
    private static double? Distancia(Parcela p, decimal? valor, string? dataIso)
    {
        // With only one of the two present, the distance still counts the part that came. A value
        // that is not positive, together with a date that cannot be read, gives 0.
        if (valor == null && dataIso == null) return null;
        var d = 0.0;
        // The value gap is measured relative to the line's value. A parcel of 520 against a line
        // of 500 adds 0.04. It is skipped when the value is missing or not positive, which also
        // avoids dividing by zero.
        if (valor is > 0) d += (double)(Math.Abs(p.Valor - valor.Value) / valor.Value);
        if (dataIso != null && DateTime.TryParseExact(dataIso, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var dl)
            && DateTime.TryParseExact(p.Vencimento.Length >= 10 ? p.Vencimento[..10] : p.Vencimento,
                "yyyy-MM-dd", Inv, DateTimeStyles.None, out var dv))
            d += Math.Abs((dl - dv).TotalDays) / 30.0;
        return d;
    }

    /// <summary>
    /// A parcela em aberto, entre as opções, que o valor e a data da linha apontam: a de menor distância, e no
    /// empate a de menor número. null se nenhuma opção de parcela dá para comparar.
    /// </summary>
    public PagamentoOpcao? ParcelaMaisPerto(long contratoId, IReadOnlyList<PagamentoOpcao> opcoes,
        decimal? valor, string? dataIso)
    {
        // This builds a dictionary keyed by Numero, so ToDictionary throws if the contract has two
        // parcels with the same number.
        var parcelas = new ParcelaRepository(_conn).DoContrato(contratoId).ToDictionary(p => p.Numero);
        return opcoes.Where(o => o.Tipo == PagamentoOpcao.Parcela && parcelas.ContainsKey(o.Numero))
            .Select(o => (o, d: Distancia(parcelas[o.Numero], valor, dataIso)))
            .Where(x => x.d != null).OrderBy(x => x.d).ThenBy(x => x.o.Numero).Select(x => x.o).FirstOrDefault();
    }

    /// <summary>
    /// O contrato cuja parcela em aberto casa com o pagamento digitado: valor dentro de 10% e, com data, vencimento
    /// a até 45 dias da linha. Entre os que casam, o de parcela mais perto. null sem casamento, para o formulário
    /// mostrar o que pedir.
    /// </summary>
    public ContratoOpcao? ContratoMaisPerto(IReadOnlyList<ContratoOpcao> contratos, decimal? valor, string? dataIso)
    {
        // Without a positive value there is no reference for the 10% tolerance, so no contract is
        // suggested.
        if (valor is not > 0) return null;
        ContratoOpcao? unico = null;
        var unicoDistancia = double.MaxValue;
        foreach (var c in contratos.Where(c => !c.EhNaoLigar))
            foreach (var p in new ParcelaRepository(_conn).DoContrato(c.Id)
                         .Where(p => !p.Pago && p.Numero >= 1))
            {
                // A parcel is skipped when it differs from the typed value by more than 10% of
                // that value. For a value of 500, parcels from 450 to 550 are kept.
                if (Math.Abs(p.Valor - valor.Value) > valor.Value * 0.10m) continue;
                // Mais de 45 dias entre o vencimento da parcela e a data da linha: não é esta parcela.
                if (dataIso != null && DateTime.TryParseExact(dataIso, "yyyy-MM-dd", Inv,
                        DateTimeStyles.None, out var dl)
                    && DateTime.TryParseExact(p.Vencimento.Length >= 10 ? p.Vencimento[..10] : p.Vencimento,
                        "yyyy-MM-dd", Inv, DateTimeStyles.None, out var dv)
                    && Math.Abs((dl - dv).TotalDays) > 45) continue;
                // A strictly smaller distance is required, so on a tie the contract met first in
                // the list is kept.
                if (Distancia(p, valor, dataIso) is not { } d || d >= unicoDistancia) continue;
                unicoDistancia = d; unico = c;
            }
        return unico;
    }

    /// <summary>
    /// A situação de uma linha de extrato que já paga uma parcela: null se ela não paga parcela nenhuma,
    /// senão a mensagem que diz onde o pagamento foi lançado (e a tela não deixa escolher de novo)
    /// </summary>
    public string? SituacaoDoDebito(long lancamentoId)
    {
        // Both branches of the UNION ALL are tried: the parcel may point at this line through
        // parcela.lancamento_id, or the line may point at the parcel through
        // lancamento.parcela_id. LIMIT 1 keeps the first hit, and when nothing matches the tuple
        // stays default, so Contrato is 0.
        var ja = _conn.QueryFirstOrDefault<(long Contrato, long Numero)>(
            "SELECT p.contrato_id, p.numero FROM parcela p "
            + "WHERE p.lancamento_id=@lancamentoId "
            + "UNION ALL SELECT p.contrato_id, p.numero FROM lancamento l "
            + "JOIN parcela p ON p.id = l.parcela_id WHERE l.id=@lancamentoId LIMIT 1",
            new { lancamentoId });
        // A contract id of 0 only comes from the default tuple, meaning neither link was found.
        if (ja.Contrato == 0L) return null;
        var c = new ContratoFinanciamentoRepository(_conn).Obter(ja.Contrato);
        if (c is null) return null;
        return $"Esta linha já paga a parcela {ja.Numero} de «{c.Descricao}».";
    }

    /// <summary>
    /// Aplica o pagamento escolhido (parcela, pagamento ou quitação) na linha do extrato e devolve a mensagem
    /// da conclusão.
    /// </summary>
    public string Pagar(long lancamentoId, long contratoId, PagamentoOpcao opcao)
    {
        var contrato = new ContratoFinanciamentoRepository(_conn).Obter(contratoId)
            ?? throw new InvalidOperationException("O empréstimo escolhido não existe mais.");
        var lin = _conn.QuerySingleOrDefault<(long Id, long ContaId, string Data, string Valor, string? Descricao)>(
            "SELECT id, conta_id, data, valor, descricao FROM lancamento WHERE id=@lancamentoId",
            new { lancamentoId });
        if (lin.Id == 0L)
            throw new InvalidOperationException("Esta linha não existe mais.");
        // The stored value is negative for money going out, so the sign is flipped to get a
        // positive amount. A line stored as "-150.00" gives 150.00, and an entry such as "80.00"
        // gives -80 and is refused below.
        var valor = -decimal.Parse(lin.Valor, Inv);
        if (valor <= 0)
            throw new InvalidOperationException("Só uma saída de dinheiro paga o empréstimo: esta linha é uma entrada.");
        // Only the first 10 characters, yyyy-MM-dd, are kept, so a date that also carries a time
        // is still treated as that day.
        var data = lin.Data.Length >= 10 ? lin.Data[..10] : lin.Data;
        var q = new QuitacaoDeContratoService(_conn);
        var historico = string.IsNullOrWhiteSpace(lin.Descricao)
            ? null : "linha do extrato: " + lin.Descricao.Trim();

        switch (opcao.Tipo)
        {
            case PagamentoOpcao.Parcela:
                var p = new ParcelaRepository(_conn).DoContrato(contratoId)
                    .FirstOrDefault(x => x.Numero == opcao.Numero)
                    ?? throw new InvalidOperationException($"A parcela {opcao.Numero} não existe mais.");
                if (p.Pago) throw new InvalidOperationException($"A parcela {opcao.Numero} já está paga.");

                // O compromisso da parcela ainda em aberto na Agenda é baixado por esta linha.
                var aberto = new PrevistoRepository(_conn).DaParcela(p.Id);
                // If the Agenda commitment is missing or already settled, there is nothing to
                // link, so the parcel is settled straight through the contract schedule instead.
                if (aberto != null && !aberto.Baixado)
                {
                    // O compromisso passa para a conta da linha.
                    if (aberto.ContaId != lin.ContaId)
                        _conn.Execute("UPDATE previsto SET conta_id=@conta WHERE id=@id AND baixado_lancamento_id IS NULL",
                            new { conta = lin.ContaId, id = aberto.Id });
                    // Esta linha passa a ser o lançamento da parcela, em vez de um lançamento paralelo.
                    new BaixaDePrevistoService(_conn).LigarAoExtrato(aberto.Id, lancamentoId);
                }
                else
                {
                    new CronogramaDoContratoService(_conn).Baixar(contratoId, lancamentoId, new[] { opcao.Numero });
                }

                // The contract is read again because the settlement above changes its outstanding
                // balance, and the copy loaded at the start still holds the old state.
                var saldo = new FinanciamentoService(_conn).SaldoDevedorRestante(
                    new ContratoFinanciamentoRepository(_conn).Obter(contratoId)!);
                return $" Parcela {opcao.Numero}/{contrato.ParcelasTotal} de «{contrato.Descricao}» paga por "
                    + $"esta linha ({valor.ToString("N2", Br)}); o compromisso saiu da Agenda. Saldo devedor "
                    + $"agora: {saldo.ToString("N2", Br)}.";

            case PagamentoOpcao.Pagamento:
                return " " + q.RegistrarPagamento(contrato, data, valor, lin.ContaId, historico, lancamentoId)
                    + " Esta linha virou os lançamentos do pagamento (amortização e, se houver, juros), no mesmo dia "
                    + "e no mesmo total.";

            case PagamentoOpcao.Quitacao:
                return " " + q.Quitar(contrato, data, valor, lin.ContaId, historico, lancamentoId)
                    + " Esta linha virou os lançamentos da quitação, no mesmo dia e no mesmo total.";

            default:
                throw new InvalidOperationException("Escolha o que este pagamento faz no empréstimo.");
        }
    }

    // ---------------- A linha na Revisão (V2-11) ----------------

    /// <summary>
    /// Manda a linha para Lançamentos > Para revisar (notificação, nunca interceptação) e devolve o aviso
    /// do painel, o da entrada ou o do débito. Se a revisão não puder ser gravada, o aviso fica vazio.
    /// </summary>
    public string ParaRevisar(long lancamentoId, bool entrada, string? agoraIso)
    {
        try
        {
            // If the insert fails, the warning is empty, so the panel tells nothing about a review
            // that was never saved.
            new ARevisarRepository(_conn).Inserir(new[] { lancamentoId }, agoraIso);
        }
        catch (SqliteException) { return ""; }
        return entrada
            ? " Esta entrada está na categoria do empréstimo e ainda não registrou o empréstimo: ela ficou em Lançamentos › Para revisar. Para registrar, edite a linha (Editar) e preencha «É um empréstimo que recebi»."
            : " Este débito está na categoria do empréstimo e ainda não pagou parcela: ele ficou em Lançamentos › Para revisar. Para dar a baixa, edite a linha (Editar) e escolha «Pagamento da parcela do empréstimo…».";
    }
}
