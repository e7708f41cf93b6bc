using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// O financiamento: um contrato materializa o cronograma INTEIRO de parcelas previstas;
/// o extrato, ligado parcela a parcela, realiza. Os valores das parcelas vêm do
/// <see cref="AmortizacaoService"/>, cada uma com o seguro/taxa administrativa
/// informados somados.
/// </summary>
public sealed class FinanciamentoService
{
    private readonly SqliteConnection _conn;
    private readonly ContratoFinanciamentoRepository _contratos;
    private readonly ParcelaRepository _parcelas;
    private readonly PrevistoRepository _previstos;
    private readonly SerieIndiceRepository _serie;
    private readonly AmortizacaoService _motor = new();

    public FinanciamentoService(SqliteConnection conn)
    {
        _conn = conn;
        _contratos = new ContratoFinanciamentoRepository(conn);
        _parcelas = new ParcelaRepository(conn);
        _previstos = new PrevistoRepository(conn);
        _serie = new SerieIndiceRepository(conn);
    }

    /// <summary>
    /// Materializa contrato + cronograma: o contrato, N parcelas a vencer na conta do
    /// débito e N previstos.
    /// <paramref name="valorFinanciado"/> é o que RESTA pagar na data da assinatura:
    /// o capital menos a entrada à vista. <paramref name="seguroMensal"/> e
    /// <paramref name="taxaAdmMensal"/> somam-se a cada parcela.
    /// </summary>
    public ContratoFinanciamento CriarComCronograma(
        string descricao,
        string sistema,
        decimal valorFinanciado,
        int parcelasTotal,
        string taxaMensalPercentTexto,
        string dataInicioIso,
        long contaPagadoraId,
        long? bemId = null,
        decimal? seguroMensal = null,
        decimal? taxaAdmMensal = null,
        decimal? entrada = null,
        string? entradaDataIso = null,
        long? pessoaId = null,
        bool garantiaDoProprioBem = false,
        string? tipoCredor = null,
        bool substituirCustoInformado = false)
    {
        // As datas que entram no cronograma têm de ser dias do calendário: uma data
        // inválida ou ausente recusa a criação, com a razão nomeada.
        if (!DataCalendario.EhValida(dataInicioIso))
            throw new ArgumentException($"A data de início «{dataInicioIso}» não é um dia do " +
                "calendário (aaaa-mm-dd, 1900–2100) — nada foi criado.", nameof(dataInicioIso));
        if (entradaDataIso != null && !DataCalendario.EhValida(entradaDataIso))
            throw new ArgumentException($"A data da entrada «{entradaDataIso}» não é um dia do " +
                "calendário — nada foi criado.", nameof(entradaDataIso));

        var taxaLida = DinheiroDigitado.LerTaxa(taxaMensalPercentTexto);
        if (!taxaLida.EhOk)
            throw new ArgumentException(
                "A taxa mensal não é legível (ex.: «1,29» = 1,29% a.m.) — nada foi criado.",
                nameof(taxaMensalPercentTexto));

        // The rate is typed as a percentage. For example, "1,29" reads as 1.29 and becomes 0.0129
        // a month.
        var taxaMensal = taxaLida.Valor / 100m;
        // The schedule is generated before the transaction opens, so a failure in the engine
        // leaves nothing written.
        var cronograma = _motor.Gerar(valorFinanciado, taxaMensal, parcelasTotal, sistema);
        var componentes = (seguroMensal ?? 0m) + (taxaAdmMensal ?? 0m);
        var semente = DateTime.ParseExact(dataInicioIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        // O teto do calendário: o prazo somado à data de início não pode levar a última
        // parcela para além de 2100.
        if (semente.AddMonths(parcelasTotal).Year > 2100)
            throw new ArgumentException(
                $"O cronograma ultrapassa o ano 2100 (última parcela em " +
                $"{semente.AddMonths(parcelasTotal):yyyy-MM}) " +
                "— o teto do calendário da casa. Confira a data de início e o prazo.",
                nameof(parcelasTotal));

        using var tx = _conn.BeginTransaction();
        try
        {
            // A garantia: o bem comprado dado em alienação nasce vinculado ao contrato.
            var vincularGarantia = bemId.HasValue && garantiaDoProprioBem;
            var contrato = _contratos.Inserir(
                ContratoFinanciamento.Novo(descricao, sistema, valorFinanciado, parcelasTotal,
                    dataInicioIso, bemId, taxaMensalPercentTexto, vincularGarantia, pessoaId,
                    seguroMensal, taxaAdmMensal, tipoCredor), tx);

            // O identificador estável do contrato nos previstos que ele gera
            var identificador = $"fin-{contrato.Id}";

            // O custo de aquisição informado à mão no bem passa a ser substituído pelo
            // do contrato.
            if (substituirCustoInformado && bemId.HasValue)
            {
                // Only hand-entered acquisition-cost components (contrato_id NULL) are marked.
                // INSERT OR IGNORE skips components already recorded as substituted.
                _conn.Execute(
                    "INSERT OR IGNORE INTO bem_componente_substituido(componente_id, contrato_id, quando) " +
                    "SELECT c.id, @contrato, @quando FROM bem_componente c " +
                    "WHERE c.bem_id=@bem AND c.contrato_id IS NULL AND c.tipo=@tipo",
                    new
                    {
                        contrato = contrato.Id,
                        quando = DateTimeOffset.UtcNow.ToString("O"),
                        bem = bemId.Value,
                        tipo = "custo_aquisicao"
                    },
                    transaction: tx);
            }

            // A entrada à vista: parcela de número 0, fora do cronograma, vencendo na
            // data da entrada e saindo da mesma conta do débito.
            if (entrada is > 0m)
            {
                var dataEntrada = entradaDataIso ?? dataInicioIso;
                var parcelaEntrada = _parcelas.Inserir(
                    Parcela.Nova(contrato.Id, 0, dataEntrada, entrada.Value), tx);
                _previstos.Inserir(Previsto.Novo(
                    tipo: "pagar",
                    contaId: contaPagadoraId,
                    data: dataEntrada,
                    valor: -entrada.Value,
                    descricao: $"{descricao} — entrada",
                    grupo: identificador,
                    parcelaId: parcelaEntrada.Id), tx);
            }

            foreach (var c in cronograma)
            {
                var vencimento = semente.AddMonths(c.Numero).ToString("yyyy-MM-dd");
                // Insurance and administrative fee are added to every scheduled installment, and
                // the forecast carries the same total as a negative amount.
                var valorParcela = c.Valor + componentes;
                var parcela = _parcelas.Inserir(
                    Parcela.Nova(contrato.Id, c.Numero, vencimento, valorParcela), tx);
                _previstos.Inserir(Previsto.Novo(
                    tipo: "pagar",
                    contaId: contaPagadoraId,
                    data: vencimento,
                    valor: -valorParcela,
                    descricao: $"{descricao} — parcela {c.Numero}/{parcelasTotal}",
                    grupo: identificador,
                    parcelaId: parcela.Id), tx);
            }

            tx.Commit();
            return contrato;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// A parcela que não está na tabela: nasce depois da última competência do
    /// cronograma, a vencer em <paramref name="vencimentoIso"/>, com o previsto
    /// correspondente na conta <paramref name="contaPagadoraId"/>. As parcelas do
    /// cronograma seguem intocadas.
    /// </summary>
    public Parcela AdicionarParcelaExtra(
        long contratoId, string vencimentoIso, decimal valor,
        long contaPagadoraId, string? rotulo = null)
    {
        if (!DataCalendario.EhValida(vencimentoIso))
            throw new ArgumentException(
                $"O vencimento «{vencimentoIso}» não é um dia do calendário — nada foi criado.",
                nameof(vencimentoIso));

        var contrato = _contratos.Obter(contratoId)
            ?? throw new InvalidOperationException("Contrato inexistente.");
        // O contrato QUITADO não ganha parcela.
        if (!contrato.Ativa)
            throw new InvalidOperationException(
                $"O contrato «{contrato.Descricao}» está ENCERRADO (quitado) — não se " +
                "adiciona parcela a ele.");

        // O número da extra: o maior entre o total do cronograma e as parcelas existentes, +1
        var proximo = Math.Max(contrato.ParcelasTotal,
            _parcelas.DoContrato(contratoId).Select(p => p.Numero).DefaultIfEmpty(0).Max()) + 1;
        using var tx = _conn.BeginTransaction();
        try
        {
            var parcela = _parcelas.Inserir(
                Parcela.Nova(contratoId, proximo, vencimentoIso, valor), tx);
            _previstos.Inserir(Previsto.Novo(
                tipo: "pagar",
                contaId: contaPagadoraId,
                data: vencimentoIso,
                valor: -valor,
                descricao: $"{contrato.Descricao} — {rotulo ?? "parcela extra"} ({proximo})",
                grupo: $"fin-{contratoId}",
                parcelaId: parcela.Id), tx);
            tx.Commit();
            return parcela;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Decompõe a parcela em amortização, juros e demais componentes. Fontes:
    ///  1) a parcela já tem amortização/juros guardados → como foi;
    ///  2) senão, a linha do cronograma gerado pelo motor com a taxa do CONTRATO;
    ///  3) sem taxa legível no contrato → recusa nomeada.
    /// Parcela 0 (entrada) e parcela extra (número &gt; total) sem decomposição guardada
    /// vão inteiras como principal. O split tem de fechar ao centavo com o valor da parcela.
    /// </summary>
    public SplitDoPagamento Decompor(ContratoFinanciamento contrato, Parcela parcela)
    {
        // Installment 0 gets an all-zero split. With entrada true, Validar compares the
        // installment value with itself, so this split is never rejected.
        if (parcela.Numero == 0)
            return Validar(new SplitDoPagamento(0m, 0m, 0m), parcela, entrada: true);

        if (parcela.Numero > contrato.ParcelasTotal)
        {
            // An extra carries no insurance or fee component, so stored amortization plus interest
            // must equal its value exactly.
            if (parcela.Amortizacao is decimal am && parcela.Juros is decimal jm)
                return Validar(new SplitDoPagamento(am, jm, 0m), parcela, entrada: false);
            return Validar(new SplitDoPagamento(parcela.Valor, 0m, 0m), parcela, entrada: false);
        }

        // Seguro e taxa administrativa somam-se à amortização e aos juros.
        var seguroC = contrato.SeguroMensal ?? 0m;
        var taxaAdmC = contrato.TaxaAdmMensal ?? 0m;
        var componentesDoPrevisto = seguroC + taxaAdmC;
        if (parcela.Amortizacao is decimal amortizacao && parcela.Juros is decimal juros)
            return Validar(new SplitDoPagamento(amortizacao, juros,
                componentesDoPrevisto), parcela, entrada: false);

        if (string.IsNullOrWhiteSpace(contrato.Taxa) ||
            DinheiroDigitado.LerTaxa(contrato.Taxa) is not { EhOk: true } taxaLida)
            throw new InvalidOperationException(
                "O contrato não tem TAXA legível — sem ela não há " +
                "como decompor a parcela em amortização e juros (informe a taxa mensal em % no contrato).");

        // A linha do cronograma do próprio contrato
        var item = _motor.Gerar(contrato.ValorFinanciado, taxaLida.Valor / 100m,
            contrato.ParcelasTotal, contrato.Sistema)[parcela.Numero - 1];

        return Validar(new SplitDoPagamento(item.Amortizacao, item.Juros, componentesDoPrevisto),
            parcela, entrada: false);
    }

    private static SplitDoPagamento Validar(SplitDoPagamento split, Parcela parcela, bool entrada)
    {
        // Validation uses exact decimal equality, with no tolerance. Any difference of one cent
        // rejects the split.
        var esperado = entrada ? parcela.Valor : split.Total;
        if (esperado != parcela.Valor)
            throw new InvalidOperationException(
                $"O split não fecha ao centavo: componentes somam {split.Total.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} " +
                $"e a parcela vale {parcela.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} — nada foi gravado " +
                "(um centavo que escapa só aparece meses depois).");
        return split;
    }

    /// <summary>
    /// O contrato tem cronograma materializado quando há ao menos uma parcela ordinária
    /// (número entre 1 e o total do contrato).
    /// </summary>
    public static bool TemCronograma(ContratoFinanciamento contrato, IReadOnlyList<Parcela> parcelas) =>
        parcelas.Any(p => p.Numero >= 1 && p.Numero <= contrato.ParcelasTotal);

    /// <summary>
    /// Contrato sem cronograma: o saldo INFORMADO é a abertura quando a data da informação
    /// é o dia do início do contrato.
    /// </summary>
    public static bool SaldoInformadoEhAbertura(ContratoFinanciamento contrato, IReadOnlyList<Parcela> parcelas)
    {
        if (TemCronograma(contrato, parcelas)) return false;
        var s = contrato.SaldoInformadoEm;
        // Only the day parts are compared, so a time suffix on either date does not matter.
        return s is { Length: >= 10 } && contrato.DataInicio.Length >= 10
               && s[..10] == contrato.DataInicio[..10];
    }

    /// <summary>
    /// O saldo DEVEDOR. Contrato encerrado até o corte: zero. Com índice de correção:
    /// o saldo corrigido mês a mês. Com saldo INFORMADO válido no corte: o informado
    /// menos a amortização das parcelas pagas depois da data dele. Senão: financiado
    /// menos a amortização das parcelas pagas.
    /// </summary>
    public decimal SaldoDevedorRestante(ContratoFinanciamento contrato, IReadOnlyList<Parcela>? parcelas = null,
        string? corteIso = null)
    {
        // A closed contract reads as zero only from its closing day on. Before that cutoff, the
        // balance is still derived. Ordinal comparison works because the dates are yyyy-MM-dd.
        if (!contrato.Ativa && contrato.EncerradoEm is { Length: >= 10 } enc &&
            (corteIso is null || string.CompareOrdinal(enc[..10], corteIso) <= 0))
            return 0m;
        parcelas ??= _parcelas.DoContrato(contrato.Id);

        var amortizadaDe = AmortizadaDe(contrato);
        // Installment 0 is the down payment. It is already outside the financed amount, so it
        // never reduces the balance.
        var pagas = parcelas.Where(x => x.Pago && x.Numero >= 1);

        // When there is an index, the correction path wins. It also uses the informed balance as
        // its base when that balance is valid.
        if (!string.IsNullOrWhiteSpace(contrato.IndiceCorrecao))
            return Corrigir(contrato, pagas.ToList(), corteIso, amortizadaDe).SaldoCorrigido;

        if (SaldoInformadoVale(contrato, corteIso))
        {
            var ancora = contrato.SaldoInformadoEm!;
            decimal amortizacaoDepois = 0m;
            // A payment on the same day as the informed balance is not subtracted again. Only
            // strictly later ones are.
            foreach (var p in pagas.Where(x => string.CompareOrdinal(x.DataPagamento ?? x.Vencimento, ancora) > 0))
                amortizacaoDepois += amortizadaDe(p);
            return Math.Max(0m, contrato.SaldoInformado!.Value - amortizacaoDepois);
        }

        decimal amortizada = 0m;
        foreach (var p in pagas)
            amortizada += amortizadaDe(p);
        return contrato.ValorFinanciado - amortizada;
    }

    /// <summary>
    /// A amortização de cada parcela: a guardada; na parcela extra sem ela, o valor
    /// inteiro; na ordinária sem ela, a do cronograma gerado com a taxa do contrato.
    /// </summary>
    private Func<Parcela, decimal> AmortizadaDe(ContratoFinanciamento contrato)
    {
        List<ParcelaCalculada>? tabelaOriginal = null;
        return p =>
        {
            // An extra without a stored amortization counts its whole value as principal.
            if (p.Numero > contrato.ParcelasTotal)
                return p.Amortizacao ?? p.Valor;
            if (p.Amortizacao is decimal gravada)
                return gravada;
            // The contract's table is generated at most once per returned function, and only if
            // some installment lacks a stored amortization. Only then does an unreadable rate
            // throw.
            if (tabelaOriginal is null)
            {
                var taxaLida = DinheiroDigitado.LerTaxa(contrato.Taxa ?? "");
                if (!taxaLida.EhOk)
                    throw new InvalidOperationException(
                        "O contrato não tem TAXA legível — sem ela não há como derivar " +
                        "o saldo devedor.");
                tabelaOriginal = _motor.Gerar(contrato.ValorFinanciado, taxaLida.Valor / 100m,
                    contrato.ParcelasTotal, contrato.Sistema).ToList();
            }
            return tabelaOriginal[p.Numero - 1].Amortizacao;
        };
    }

    private static string Proxima(string comp)
    {
        // Reads the first seven characters as yyyy-MM. For example, 2024-12 gives 2025-01. A
        // string of another shape throws on parse.
        var ano = int.Parse(comp[..4], CultureInfo.InvariantCulture);
        var mes = int.Parse(comp.Substring(5, 2), CultureInfo.InvariantCulture);
        return mes == 12 ? $"{ano + 1:D4}-01" : $"{ano:D4}-{mes + 1:D2}";
    }

    private static string Anterior(string comp)
    {
        // For example, 2025-01 gives 2024-12.
        var ano = int.Parse(comp[..4], CultureInfo.InvariantCulture);
        var mes = int.Parse(comp.Substring(5, 2), CultureInfo.InvariantCulture);
        return mes == 1 ? $"{ano - 1:D4}-12" : $"{ano:D4}-{mes - 1:D2}";
    }

    /// <summary>
    /// Corrige o saldo pelo índice do contrato, mês a mês a partir da base (o saldo
    /// informado válido ou o financiado), descontando as amortizações pagas em cada
    /// competência. Para no mês anterior ao corte, na data-limite da correção ou no
    /// primeiro mês sem variação publicada.
    /// </summary>
    private CorrecaoDoSaldo Corrigir(ContratoFinanciamento contrato, IReadOnlyList<Parcela> pagas,
        string? corteIso, Func<Parcela, decimal> amortizada)
    {
        // Assumes the caller has already checked that IndiceCorrecao is not blank; both callers in
        // this class do this check before calling.
        var indice = contrato.IndiceCorrecao!;
        // The informed balance, when it is valid at the cutoff, is the starting point. Otherwise
        // the starting point is the financed amount at the contract start.
        var ancora = SaldoInformadoVale(contrato, corteIso);
        // If DataInicio is shorter than ten characters it is used as is. The month cut below still
        // needs at least seven characters, or it throws.
        var diaDaBase = ancora
            ? contrato.SaldoInformadoEm![..10]
            : contrato.DataInicio.Length >= 10 ? contrato.DataInicio[..10] : contrato.DataInicio;
        var saldo = ancora ? contrato.SaldoInformado!.Value : contrato.ValorFinanciado;
        var mesDaBase = diaDaBase[..7];

        // A payment is dated by its payment date, or by its due date when there is none. With an
        // informed balance as the base, only payments strictly after that day are counted,
        // matching how SaldoDevedorRestante treats the informed figure.
        var amortizacoes = pagas
            .Select(p => (Data: p.DataPagamento is { Length: >= 10 } dp ? dp[..10] : p.Vencimento,
                Valor: amortizada(p)))
            .Where(x => !ancora || string.CompareOrdinal(x.Data, diaDaBase) > 0)
            .Select(x => (Mes: x.Data.Length >= 7 ? x.Data[..7] : x.Data, x.Valor))
            .ToList();

        decimal AmortizadoEm(Func<string, bool> noMes)
        {
            decimal soma = 0m;
            foreach (var (mes, valor) in amortizacoes)
                if (noMes(mes))
                    soma += valor;
            return soma;
        }

        // The uncorrected figure is taken before saldo is changed below: the base minus every
        // amortization counted above.
        var saldoSemCorrecao = saldo - AmortizadoEm(_ => true);

        // The limit is the earlier of the correction end month and the month before the cutoff.
        // The cutoff month itself is never corrected. For example, cutoff 2025-03-15 with
        // CorrecaoAte 2025-06 gives 2025-02.
        var limite = contrato.CorrecaoAte is { Length: >= 7 } ate ? ate[..7] : null;
        if (corteIso is { Length: >= 7 })
        {
            var antesDoCorte = Anterior(corteIso[..7]);
            if (limite is null || string.CompareOrdinal(antesDoCorte, limite) < 0)
                limite = antesDoCorte;
        }

        // The series is read from the month after the base. With no limit, "9999-12" serves as an
        // upper bound above any yyyy-MM competence.
        var variacoes = _serie.Entre(indice, Proxima(mesDaBase), limite ?? "9999-12")
            .ToDictionary(v => v.Competencia, v => v.Variacao);

        // Amortizations in the base month or earlier come off before any correction, because the
        // first corrected month is the one after the base.
        saldo -= AmortizadoEm(m => string.CompareOrdinal(m, mesDaBase) <= 0);

        string? primeiro = null, ultimoCorrigido = null, faltante = null;
        var meses = 0;
        // With no limit, the loop runs only while consecutive variations exist. So the
        // missing-month branch below is reached only when a limit is set.
        for (var mes = Proxima(mesDaBase);
             limite is null ? variacoes.ContainsKey(mes) : string.CompareOrdinal(mes, limite) <= 0;
             mes = Proxima(mes))
        {
            // The first month without a published variation stops the correction and is reported
            // as missing. Later months, even those with data, stay uncorrected.
            if (!variacoes.TryGetValue(mes, out var variacao))
            {
                faltante = mes;
                break;
            }
            // Correct first, round to the cent, then take off that month's amortizations. Example:
            // 100,000.00 × 1.0045 = 100,450.00, and 800.00 amortized that month leaves 99,650.00.
            saldo = Math.Round(saldo * (1m + variacao), 2, MidpointRounding.AwayFromZero);
            var competencia = mes;
            saldo -= AmortizadoEm(x => x == competencia);
            primeiro ??= mes;
            ultimoCorrigido = mes;
            meses++;
        }

        var ultimo = ultimoCorrigido ?? mesDaBase;
        // Amortizations after the last corrected month (or after the base when no month was
        // corrected) come off at face value. This way every counted payment is subtracted exactly
        // once.
        saldo -= AmortizadoEm(m => string.CompareOrdinal(m, ultimo) > 0);
        return new CorrecaoDoSaldo(indice, saldoSemCorrecao, Math.Max(0m, saldo),
            primeiro, ultimoCorrigido, meses, faltante);
    }

    /// <summary>
    /// A correção do saldo pelo índice do contrato, considerando as parcelas pagas até
    /// o corte. Sem índice, nulo.
    /// </summary>
    public CorrecaoDoSaldo? CorrecaoPeloIndice(ContratoFinanciamento contrato, string? corteIso = null)
    {
        if (string.IsNullOrWhiteSpace(contrato.IndiceCorrecao)) return null;

        // A paid installment without a payment date compares as "" and so is always counted as
        // paid before the cutoff.
        var pagas = _parcelas.DoContrato(contrato.Id)
            .Where(p => p.Pago && p.Numero >= 1 &&
                        (corteIso is null || string.CompareOrdinal(p.DataPagamento ?? "", corteIso) <= 0))
            .ToList();

        return Corrigir(contrato, pagas, corteIso, AmortizadaDe(contrato));
    }

    /// <summary>
    /// As parcelas ordinárias em aberto somam, em amortização, o saldo devedor (com
    /// tolerância de cinco centavos)? Sem parcelas em aberto, sim.
    /// </summary>
    public bool ParcelasRefletemOSaldo(ContratoFinanciamento contrato)
    {
        var parcelas = _parcelas.DoContrato(contrato.Id);
        var abertas = parcelas
            .Where(p => !p.Pago && p.Numero >= 1 && p.Numero <= contrato.ParcelasTotal)
            .ToList();
        if (abertas.Count == 0) return true;

        var amortizadaDe = AmortizadaDe(contrato);
        decimal aAmortizar = 0m;
        foreach (var p in abertas)
            aAmortizar += amortizadaDe(p);
        // Generated tables and stored splits may differ by rounding, so up to five cents of
        // difference is accepted.
        return Math.Abs(aAmortizar - SaldoDevedorRestante(contrato, parcelas)) <= 0.05m;
    }

    /// <summary>
    /// Re-amortiza as parcelas ordinárias em aberto sobre o saldo corrigido pelo índice.
    /// Retorna a correção aplicada e quantas parcelas foram reescritas.
    /// </summary>
    public (CorrecaoDoSaldo, int) RecalcularPeloIndice(long contratoId)
    {
        var contrato = _contratos.Obter(contratoId) ?? throw new InvalidOperationException("Contrato inexistente.");
        if (!contrato.Ativa)
            throw new InvalidOperationException(
                $"O contrato «{contrato.Descricao}» está ENCERRADO (quitado) — não há parcela a recalcular.");
        if (string.IsNullOrWhiteSpace(contrato.IndiceCorrecao))
            throw new InvalidOperationException(
                $"O contrato «{contrato.Descricao}» não tem índice de correção — escolha o índice antes de recalcular.");

        var parcelas = _parcelas.DoContrato(contratoId);
        // With no cutoff, the correction runs up to CorrecaoAte or to the last consecutive
        // published month.
        var correcao = Corrigir(contrato, parcelas.Where(p => p.Pago && p.Numero >= 1).ToList(),
            null, AmortizadaDe(contrato));
        var abertas = parcelas
            .Where(x => !x.Pago && x.Numero >= 1 && x.Numero <= contrato.ParcelasTotal)
            .OrderBy(x => x.Numero)
            .ToList();
        // Returns before the rate is read: with nothing corrected, nothing open or nothing owed,
        // no installment is rewritten.
        if (correcao.Meses == 0 || abertas.Count == 0 || correcao.SaldoCorrigido <= 0m)
            return (correcao, 0);

        var taxaLida = DinheiroDigitado.LerTaxa(contrato.Taxa ?? "");
        if (!taxaLida.EhOk)
            throw new InvalidOperationException(
                "O contrato não tem TAXA legível — sem ela não há como recalcular o cronograma.");

        var componentes = (contrato.SeguroMensal ?? 0m) + (contrato.TaxaAdmMensal ?? 0m);
        var novas = _motor.Gerar(correcao.SaldoCorrigido, taxaLida.Valor / 100m, abertas.Count, contrato.Sistema);

        using var tx = _conn.BeginTransaction();
        try
        {
            for (var i = 0; i < abertas.Count; i++)
            {
                var valorParcela = novas[i].Valor + componentes;
                _parcelas.AtualizarRecalculo(
                    abertas[i].Id, valorParcela,
                    novas[i].Amortizacao, novas[i].Juros, tx);
                _previstos.AtualizarValorDaParcela(abertas[i].Id, -valorParcela, tx);
            }
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        return (correcao, abertas.Count);
    }

    /// <summary>
    /// Define (ou retira, com <paramref name="indice"/> nulo) o índice de correção do
    /// contrato e a data de entrega até a qual ele corrige.
    /// </summary>
    public void DefinirCorrecao(long contratoId, string? indice, string? entregaIso)
    {
        var contrato = _contratos.Obter(contratoId) ?? throw new InvalidOperationException("Contrato inexistente.");
        if (indice != null && !IndiceDeCorrecao.Coletaveis.Contains(indice))
            throw new ArgumentException(
                $"«{indice}» não é um índice que o BRABELIX acompanha mês a mês " +
                $"({string.Join(", ", IndiceDeCorrecao.Coletaveis)}).",
                nameof(indice));
        if (entregaIso != null && !DataCalendario.EhValida(entregaIso))
            throw new ArgumentException(
                $"A data «{entregaIso}» não é um dia do calendário — nada foi gravado.",
                nameof(entregaIso));
        // Ordinal comparison of yyyy-MM-dd strings orders by date.
        if (entregaIso != null && string.CompareOrdinal(entregaIso, contrato.DataInicio) < 0)
            throw new ArgumentException(
                "A entrega é anterior à assinatura do contrato — nada foi gravado.",
                nameof(entregaIso));
        // Removing the index also clears the delivery date, whatever was passed.
        _contratos.DefinirCorrecao(contratoId, indice, indice == null ? null : entregaIso);
    }

    /// <summary>
    /// O saldo INFORMADO vale quando existe, tem data completa e essa data não é
    /// posterior ao corte.
    /// </summary>
    public static bool SaldoInformadoVale(ContratoFinanciamento contrato, string? corteIso = null)
    {
        return contrato.SaldoInformado is not null &&
               contrato.SaldoInformadoEm is { Length: >= 10 } s &&
               (corteIso is null || string.CompareOrdinal(s[..10], corteIso) <= 0);
    }

    /// <summary>
    /// O saldo devedor num dia: as parcelas pagas depois dele contam como em aberto.
    /// </summary>
    public decimal SaldoDevedorNaData(ContratoFinanciamento contrato, string corteIso)
    {
        var parcelasDoData = _parcelas.DoContrato(contrato.Id)
            .Select(p => p.Pago && string.CompareOrdinal(p.DataPagamento ?? "", corteIso) > 0
                ? p with { Pago = false } : p)
            .ToList();
        return SaldoDevedorRestante(contrato, parcelasDoData, corteIso);
    }

    /// <summary>
    /// O aceite do saldo informado pelo banco: grava o par saldo + data no contrato,
    /// e daí em diante <see cref="SaldoDevedorRestante"/> parte dele. Retorna o saldo
    /// reconstruído antes do aceite (o financiado, se não houver como reconstruí-lo).
    /// </summary>
    public decimal AceitarSaldoInformado(long contratoId, decimal saldoInformado, string dataIso)
    {
        if (!DataCalendario.EhValida(dataIso))
            throw new ArgumentException(
                $"A data «{dataIso}» não é um dia do calendário — nada foi gravado.",
                nameof(dataIso));
        if (saldoInformado < 0m)
            throw new ArgumentException(
                "O saldo devedor informado é negativo — nada foi gravado.",
                nameof(saldoInformado));

        var contrato = _contratos.Obter(contratoId)
                       ?? throw new InvalidOperationException("Contrato inexistente.");
        // Contrato quitado não aceita saldo.
        if (!contrato.Ativa)
            throw new InvalidOperationException(
                $"O contrato «{contrato.Descricao}» está ENCERRADO (quitado) — não há " +
                "saldo a aceitar.");
        decimal reconstruido;
        // The reconstruction uses the contract as read before the new balance is stored, so it
        // reflects the previous state. An InvalidOperationException, such as one for an unreadable
        // rate, falls back to the financed amount.
        try { reconstruido = SaldoDevedorRestante(contrato); }
        catch (InvalidOperationException) { reconstruido = contrato.ValorFinanciado; }
        _contratos.DefinirSaldoInformado(contratoId, saldoInformado, dataIso);
        return reconstruido;
    }

    /// <summary>
    /// O gesto «Quitar antecipadamente»: registra saldo zero na data, apaga os previstos
    /// em aberto das parcelas não pagas e encerra o contrato. Lançamentos realizados não
    /// se tocam. Retorna quantos previstos foram cancelados.
    /// </summary>
    public int Quitar(long contratoId, string dataIso)
    {
        var contrato = _contratos.Obter(contratoId) ?? throw new InvalidOperationException("Contrato inexistente.");
        // Já quitado: nada a fazer.
        if (!contrato.Ativa) return 0;

        // This call comes first so that an invalid date throws before any forecast is deleted or
        // the contract is closed.
        AceitarSaldoInformado(contratoId, 0m, dataIso); // valida a data e registra o corte
        // Only forecasts not yet settled against a transaction, for unpaid installments, are
        // removed.
        var cancelados = _conn.Execute(
            "DELETE FROM previsto WHERE baixado_lancamento_id IS NULL " +
            "AND parcela_id IN (SELECT id FROM parcela WHERE contrato_id = @contratoId AND pago = 0)",
            new { contratoId });
        _contratos.Encerrar(contratoId, null, dataIso);
        return cancelados;
    }

    /// <summary>
    /// O gesto «Voltar ao saldo calculado»: inverso do aceite — apaga o saldo informado
    /// e retorna o saldo reconstruído.
    /// </summary>
    public decimal VoltarAoSaldoCalculado(long contratoId)
    {
        var contrato = _contratos.Obter(contratoId) ?? throw new InvalidOperationException("Contrato inexistente.");
        _contratos.DefinirSaldoInformado(contratoId, null, null);
        // The contract was read before the clear, so a copy without the informed pair is passed.
        // Otherwise the old balance would still be used.
        return SaldoDevedorRestante(contrato with { SaldoInformado = null, SaldoInformadoEm = null });
    }

    /// <summary>
    /// Após o balão pago, re-amortiza o saldo devedor nas parcelas ordinárias ABERTAS
    /// (mesmo prazo, ou o menor prazo que não aumente a parcela, com
    /// <paramref name="reduzirPrazo"/>) e cancela as que sobrarem; sem saldo ou sem
    /// parcelas abertas, encerra o contrato. Retorna o número de parcelas reescritas
    /// (0 = nada recalculado ou quitado).
    /// </summary>
    public int RecalcularAposBalao(
        ContratoFinanciamento contrato,
        IReadOnlyList<Parcela> parcelasPreLidas,
        Parcela balaoPago,
        SqliteTransaction tx,
        string? dataPagamentoIso = null,
        bool reduzirPrazo = false)
    {
        // O saldo é lido da imagem anterior à baixa do balão, menos a amortização dele.
        var saldoDevedorBase = SaldoDevedorRestante(contrato, parcelasPreLidas)
                               - (balaoPago.Amortizacao ?? balaoPago.Valor);
        // The balloon is excluded by Id, because in the pre-read image it still looks open.
        var abertas = parcelasPreLidas
            .Where(p => !p.Pago && p.Id != balaoPago.Id && p.Numero is >= 1 && p.Numero <= contrato.ParcelasTotal)
            .OrderBy(p => p.Numero)
            .ToList();

        // Balão com amortização própria e saldo restante: o cronograma não é reescrito.
        if (saldoDevedorBase > 0m && balaoPago.Amortizacao != null)
            return 0;

        // When nothing is owed or nothing remains open, the open forecasts go and the contract is
        // closed on the payment date.
        if (saldoDevedorBase <= 0m || abertas.Count == 0)
        {
            _previstos.ExcluirAbertosDeFinanciamento($"fin-{contrato.Id}", tx);
            _contratos.Encerrar(contrato.Id, tx, dataPagamentoIso);
            return 0;
        }

        if (DinheiroDigitado.LerTaxa(contrato.Taxa ?? "") is not ({ EhOk: true } taxaLida))
            throw new InvalidOperationException(
                $"O contrato não tem TAXA legível — sem ela não há como recalcular o cronograma.");

        var componentes = (contrato.SeguroMensal ?? 0m) + (contrato.TaxaAdmMensal ?? 0m);
        var novas = _motor.Gerar(saldoDevedorBase, taxaLida.Valor / 100m, abertas.Count, contrato.Sistema);

        var totalUsado = abertas.Count;
        if (reduzirPrazo)
        {
            // O menor prazo cuja primeira parcela não passe da parcela aberta atual.
            var alvo = abertas[0].Valor - componentes;
            var total = 1;
            // Terms are tried from 1 upward, so the first match is the shortest. If none fits, the
            // full remaining term stays in use.
            while (total <= abertas.Count)
            {
                var teste = _motor.Gerar(saldoDevedorBase, taxaLida.Valor / 100m, total, contrato.Sistema);
                if (teste[0].Valor <= alvo && teste.All(t => t.Valor > 0m))
                {
                    novas = teste;
                    totalUsado = total;
                    break;
                }
                total += 1;
            }
        }

        // Um resíduo que geraria parcelas de valor zero é recusado.
        if (novas.Any(t => t.Valor <= 0m))
            throw new InvalidOperationException(
                $"O balão deixa um resíduo de {saldoDevedorBase.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} " +
                $"que não se espalha em {abertas.Count} parcelas — sairiam parcelas de ZERO, impagáveis. " +
                "Use um balão menor, ou «Quitar antecipado» (ele encerra pelo saldo exato).");

        for (var i = 0; i < totalUsado; i++)
        {
            var valorParcela = novas[i].Valor + componentes;
            _parcelas.AtualizarRecalculo(
                abertas[i].Id, valorParcela,
                novas[i].Amortizacao, novas[i].Juros, tx);
            _previstos.AtualizarValorDaParcela(abertas[i].Id, -valorParcela, tx);
        }

        // Parcelas que sobram com o prazo reduzido: cancela os previstos abertos e as parcelas
        for (var i = totalUsado; i < abertas.Count; i++)
        {
            _conn.Execute(
                "DELETE FROM previsto WHERE parcela_id=@id AND baixado_lancamento_id IS NULL", new { id = abertas[i].Id }, transaction: tx);
            _conn.Execute(
                "DELETE FROM parcela WHERE id=@id AND pago=0", new { id = abertas[i].Id }, transaction: tx);
        }

        return totalUsado;
    }

    /// <summary>
    /// Exclui uma parcela extra em aberto (número acima do total do contrato, como as
    /// criadas por <see cref="AdicionarParcelaExtra"/>) e o previsto aberto dela.
    /// Parcelas pagas e parcelas ordinárias do cronograma não se excluem por aqui.
    /// </summary>
    public void ExcluirParcelaExtraAberta(long parcelaId)
    {
        var parcela = _parcelas.Obter(parcelaId)
                      ?? throw new InvalidOperationException("Parcela inexistente.");
        var contrato = _contratos.Obter(parcela.ContratoId)
                       ?? throw new InvalidOperationException("O contrato desta parcela não existe mais.");
        if (parcela.Pago)
            throw new InvalidOperationException(
                $"A parcela extra {parcela.Numero} está PAGA — fato não se apaga (o extrato é a fonte).");
        // Numbers from 0 up to the total (the down payment and the scheduled installments) are
        // refused here.
        if (parcela.Numero <= contrato.ParcelasTotal)
            throw new InvalidOperationException(
                $"A parcela {parcela.Numero} é ORDINÁRIA do cronograma — o cronograma não se desmonta " +
                "por aqui (o gesto do contrato é «Quitar antecipado»).");
        using var tx = _conn.BeginTransaction();
        try
        {
            _conn.Execute(
                "DELETE FROM previsto WHERE parcela_id=@parcelaId AND baixado_lancamento_id IS NULL",
                new { parcelaId }, transaction: tx);
            _conn.Execute(
                "DELETE FROM parcela WHERE id=@parcelaId AND pago=0",
                new { parcelaId }, transaction: tx);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Quantos componentes de custo o contrato lançou no bem e quanto somam — o que sai
    /// do bem se o contrato for excluído.
    /// </summary>
    public (int Componentes, decimal CustoQueSai) CustoNoBem(long contratoId)
    {
        var componentes = _conn.Query<string>(
                "SELECT valor FROM bem_componente WHERE contrato_id=@contratoId", new { contratoId })
            .Select(v => decimal.Parse(v, CultureInfo.InvariantCulture))
            .ToList();
        return (componentes.Count, componentes.Sum());
    }

    /// <summary>
    /// «Excluir contrato»: recusado se alguma parcela já está ligada a lançamento do
    /// extrato. Senão, numa transação, apaga os previstos em aberto, os componentes de
    /// custo do bem (e suas substituições), as parcelas, os vínculos e o contrato.
    /// Retorna o resumo do que saiu.
    /// </summary>
    public ContratoExcluido ExcluirContrato(long contratoId)
    {
        var contrato = _contratos.Obter(contratoId)
                       ?? throw new InvalidOperationException(
                           "Este contrato não existe mais — recarregue a tela.");

        // Ligações com lançamentos do extrato: parcelas, lançamentos e previstos baixados.
        var comMarca = _conn.ExecuteScalar<long>(
            "SELECT (SELECT count(*) FROM parcela WHERE contrato_id=@contratoId AND lancamento_id IS NOT NULL)"
            + "      + (SELECT count(*) FROM lancamento WHERE parcela_id IN (SELECT id FROM parcela WHERE contrato_id=@contratoId))"
            + "      + (SELECT count(*) FROM previsto WHERE baixado_lancamento_id IS NOT NULL AND parcela_id IN (SELECT id FROM parcela WHERE contrato_id=@contratoId))",
            new { contratoId });
        if (comMarca > 0)
            throw new InvalidOperationException(
                $"«{contrato.Descricao}» já tem pagamento lançado no extrato " +
                $"({Plural.De(comMarca, "ligação", "ligações")} com lançamentos) — fato não se apaga. " +
                "Desfaça antes a baixa das parcelas (ou a importação que as trouxe) e exclua de novo; " +
                "se o contrato está certo e acabou, use «Quitar / encerrar».");

        // O custo no bem, lido antes de apagar, para o resumo.
        var (componentes, custoQueSaiu) = CustoNoBem(contratoId);

        using var tx = _conn.BeginTransaction();
        try
        {
            // The paid count is read before the installments are deleted.
            var pagas = _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM parcela WHERE contrato_id=@contratoId AND pago=1",
                new { contratoId }, transaction: tx);
            // Previstos do cronograma ainda não baixados.
            var previstos = _conn.Execute(
                "DELETE FROM previsto WHERE parcela_id IN (SELECT id FROM parcela WHERE contrato_id=@contratoId) "
                + "AND baixado_lancamento_id IS NULL",
                new { contratoId }, transaction: tx);
            // O custo lançado no bem sai com o contrato.
            _conn.Execute("DELETE FROM bem_componente WHERE contrato_id=@contratoId",
                new { contratoId }, transaction: tx);
            // Substitution marks go with the contract, so hand-entered costs previously replaced
            // count again.
            _conn.Execute("DELETE FROM bem_componente_substituido WHERE contrato_id=@contratoId",
                new { contratoId }, transaction: tx);
            var parcelas = _conn.Execute("DELETE FROM parcela WHERE contrato_id=@contratoId",
                new { contratoId }, transaction: tx);
            _conn.Execute(
                "DELETE FROM of_vinculo WHERE tipo='contrato' AND alvo_id=@contratoId",
                new { contratoId }, transaction: tx);
            _conn.Execute("DELETE FROM contrato_financiamento WHERE id=@contratoId",
                new { contratoId }, transaction: tx);
            tx.Commit();
            return new ContratoExcluido(contrato.Descricao, parcelas, (int)pagas, previstos,
                componentes, custoQueSaiu);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>O resumo do contrato excluído.</summary>
    public sealed record ContratoExcluido(
        string Descricao, int Parcelas, int ParcelasMarcadasPagas, int Compromissos,
        int ComponentesDoCusto = 0, decimal CustoQueSaiu = 0m);
}
