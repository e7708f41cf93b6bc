using BRABELIX.Contracts;
using BRABELIX.Data.Services;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>
/// A apuração de um mês — o que a FichaDeApuracao produz e o extrato mostra.
///
/// Dois números, que o primeiro repositório confundiu: o resultado do mês (com sinal,
/// para compensar) e a base de cálculo (o que sustenta a alíquota). Prejuízo causa
/// imposto zero e é zero a base; um mês no prejuízo gera prejuízo fiscal a compensar.
/// </summary>
public sealed record ApuracaoMes(
    int Ano, int Mes,
    IReadOnlyList<BaldeRv> Baldes,
    IReadOnlyList<string> Avisos,
    decimal PrejuizoFiiFinal,
    decimal PrejuizoDayTradeFinal = 0m,
    long? PessoaId = null)                // de quem — para a cadeia não cruzar os cofres
{
    /// <summary>
    /// True whenever no bucket exists, which also covers months with trades but no calculable sale;
    /// RazaoDoVazio tells those cases apart.
    /// </summary>
    public bool SemOperacoes => Baldes.Count == 0;

    /// <summary>
    /// O que faltou no mês vazio, dito certo (bug 1 da auditoria, 27/07).
    ///
    /// Um SemOperacoes sozinho serve para "não há operações comuns" e para "há três
    /// vendas de AZZA3 e a APLIZA1711 não existe na história — não é mês sem operações,
    /// é uma apuração cega". Se a carteira só compra, o mês é efetivamente vazio e o
    /// aviso de "faltam operações" seria o certo; o que ele nunca pode ser é esse quando
    /// a venda ficou fora da apuração.
    /// </summary>
    public int OperacoesNoMes { get; init; }
    /// <summary>
    /// Counts sales that produced no bucket; any value above zero makes RazaoDoVazio point at
    /// missing purchases instead of calling the month empty.
    /// </summary>
    public int VendasForaDaApuracao { get; init; }

    /// <summary>
    /// A metade "fora da apuração" do aviso, singular ou plural: o seu verbo concorda
    /// com o número de vendas.
    /// </summary>
    private string VendasQueFicaramFora => VendasForaDaApuracao == 1
        ? "a venda ficou fora da apuração — não há posição comprada que a sustente (veja os avisos)."
        : $"as {VendasForaDaApuracao} vendas ficaram fora da apuração — não há posição comprada que as sustente (veja os avisos).";

    /// <summary>
    /// Three cases, checked in order: no operations at all, operations with sales left outside the
    /// calculation, and operations with no sale. The middle case must be tested before the last,
    /// since an empty bucket list also occurs when every sale was left out.
    /// </summary>
    public string RazaoDoVazio =>
        OperacoesNoMes == 0
            ? $"O mês {Mes:D2}/{Ano} não tem operações"
            : VendasForaDaApuracao > 0
                ? $"O mês {Mes:D2}/{Ano} tem {Plural.De(OperacoesNoMes, "operação", "operações")}, mas {VendasQueFicaramFora} "
                  + $"Não é um mês sem operações: confira as compras que faltam na história"
                : $"O mês {Mes:D2}/{Ano} tem {Plural.De(OperacoesNoMes, "operação", "operações")} e nenhuma venda — nada a apurar";
    /// <summary>Venda de swing, platô único — o que o extrato soma como "vendas acumuladas".</summary>
    public decimal VendasSwing => Baldes.Sum(b => b.Cenario.VolumeVendasSwingMes);

    /// <summary>
    /// Só as vendas de ação à vista em operação comum — as que sustentam o platô.
    /// NÃO é VendasSwing: ele agora soma todas as vendas de swing, e daí veio o bug
    /// em que termo, futuro, ETF e FII descobertos aumentavam a alíquota de 15% para 20%.
    /// </summary>
    public decimal VendasDeAcoesEmOperacaoComum =>
        Baldes.Where(FichaDeApuracao.EhAcaoEmOperacaoComum).Sum(b => b.Cenario.VolumeVendasSwingMes);

    /// <summary>Com sinal — pode sair negativo; o consumidor compensa em FC-09.</summary>
    public decimal ResultadoMes => Baldes.Sum(b => b.Cenario.Resultado);

    /// <summary>
    /// An empty month is not exempt: All over an empty list would be true, so the Count check keeps
    /// Isento false when there is nothing to calculate.
    /// </summary>
    public bool Isento => Baldes.Count > 0 && Baldes.All(b => b.Resultado.Isento);
    public decimal Base => Baldes.Sum(b => b.Resultado.BasePorBalde);
    /// <summary>
    /// Only the positive result of exempt buckets counts, so an exempt bucket with a loss adds zero
    /// rather than lowering the total.
    /// </summary>
    public decimal GanhoIsento => Baldes.Where(b => b.Resultado.Isento).Sum(b => Math.Max(0m, b.Cenario.Resultado));

    /// <summary>
    /// The sum of every bucket's tax before withheld tax is deducted; the payment slip amount is
    /// DarfDevido.
    /// </summary>
    public decimal Imposto => Baldes.Sum(b => b.Resultado.Imposto);

    /// <summary>
    /// Todas as alíquotas do mês — plural de propósito (bug 8 da auditoria, 20/07).
    /// Swing, day trade e fundo imobiliário têm alíquota própria; um mês pode ter mais
    /// de uma, e o singular escondia. Só os baldes isentos ou sem imposto ficam de fora.
    /// </summary>
    public IReadOnlyList<decimal> Aliquotas => Baldes
        .Where(b => !b.Resultado.Isento && b.Resultado.Imposto > 0)
        .Select(b => RvMotor.AliquotaDe(b.Cenario.Modalidade))
        .Distinct()
        .ToList();

    /// <summary>A alíquota quando há só uma; zero quando não há nenhuma ou há várias.</summary>
    public decimal Aliquota => Aliquotas.Count == 1 ? Aliquotas[0] : 0m;

    /// <summary>
    /// Per taxable bucket, the part of a positive result that did not become taxable base. For
    /// example, a result of 1,000 with base 400 counts 600 as compensated; a negative result counts
    /// zero.
    /// </summary>
    public decimal PrejuizoCompensado =>
        Baldes.Where(b => !b.Resultado.Isento).Sum(b => Math.Max(0m, b.Cenario.Resultado - b.Resultado.BasePorBalde));

    /// <summary>
    /// The first swing bucket's incoming loss is used; with no swing bucket the value set by the
    /// caller in PrejuizoEntrandoSwing is used instead.
    /// </summary>
    public decimal PrejuizoAcumuladoEntrando =>
        Baldes.FirstOrDefault(b => b.Cenario.Modalidade == M02Modalidade.swing)?.Cenario.ValorPrejuizoAcumulado
        ?? PrejuizoEntrandoSwing;

    /// <summary>
    /// O que entra no mês ANTES de somar os baldes, cofre por cofre (FC-09). De onde
    /// vem é decisão do chamador: a ficha entrega o saldo do SQLite até o mês vindo
    /// do PDF, e o digitado na mão, e a projeção devolve o próprio saldo calculado.
    /// </summary>
    public decimal PrejuizoEntrandoSwing { get; init; }
    /// <summary>
    /// These are set by the caller like PrejuizoEntrandoSwing; nothing in this record reads them.
    /// </summary>
    public decimal PrejuizoEntrandoFii { get; init; }
    public decimal PrejuizoEntrandoDayTrade { get; init; }

    /// <summary>
    /// O saldo COMO inseriu, alíquota por alíquota (FC-09, 25/07) — a linha 04.
    /// Inerte se você não digitou; e guardado inteiro quando você digita, para a
    /// linha 03 do mesmo mês continuar compondo com ele.
    /// </summary>
    public SaldoDigitado? SaldoInformado { get; init; }

    /// <summary>
    /// O prejuízo de swing que sobra depois do mês — o que alimenta a ficha do mês
    /// seguinte: o que entrou mais a variação de cada balde de swing.
    /// </summary>
    public decimal PrejuizoAcumuladoFinal =>
        Baldes.Where(b => b.Cenario.Modalidade == M02Modalidade.swing).ToList() is { Count: > 0 } swing
            ? PrejuizoAcumuladoEntrando + swing.Sum(b => b.Resultado.PrejuizoAcumuladoFinal - b.Cenario.ValorPrejuizoAcumulado)
            : PrejuizoAcumuladoEntrando;

    /// <summary>
    /// IR retido na FONTE, total — FC-01. É o que cada provedor preencheu na sua
    /// natureza, e nunca uma suposição da alíquota.
    /// </summary>
    public decimal IrrfRetido => Baldes.Sum(b => b.Cenario.IrrfRetido);

    /// <summary>Quanto sobrou do retido e ainda dá para abater mês a mês (FC-01).</summary>
    public decimal IrrfACompensar => IrrfACompensarSwing + IrrfACompensarFii + IrrfACompensarDayTrade;

    /// <summary>
    /// O abatimento de IRRF do mês INTEIRO (FC-02) — comum e day trade entram juntos
    /// antes do DARF, e o DARF sai uma vez.
    /// </summary>
    public BRABELIX.Motores.IrrfDoMes IrrfDoMes => RvMotor.AbaterIrrfDoMes(
        Baldes.Where(b => b.Cenario.Modalidade == M02Modalidade.swing).Sum(b => b.Resultado.Imposto),
        Baldes.Where(b => b.Cenario.Modalidade == M02Modalidade.day_trade).Sum(b => b.Resultado.Imposto),
        IrrfRetidoDayTrade,
        IrrfEntrandoDayTrade,
        IrrfRetidoComum,
        IrrfEntrandoSwing);

    /// <summary>IRRF retido no day trade / comum, cada um no seu bolso (FC-05).</summary>
    public decimal IrrfRetidoDayTrade =>
        Baldes.Where(b => b.Cenario.Modalidade == M02Modalidade.day_trade).Sum(b => b.Cenario.IrrfRetido);
    /// <summary>
    /// Only swing-trade buckets count as ordinary operations here; FII withholding is kept apart in
    /// IrrfRetidoFii.
    /// </summary>
    public decimal IrrfRetidoComum =>
        Baldes.Where(b => b.Cenario.Modalidade == M02Modalidade.swing).Sum(b => b.Cenario.IrrfRetido);

    /// <summary>IRRF retido no mês pelo fundo imobiliário — à parte de todo o resto (FC-09).</summary>
    public decimal IrrfRetidoFii =>
        Baldes.Where(b => b.Cenario.Modalidade == M02Modalidade.FII).Sum(b => b.Cenario.IrrfRetido);

    /// <summary>Saldo do retido da Lei 11.033 em operação comum ao fim do mês.</summary>
    public decimal IrrfACompensarSwing => IrrfDoMes.SaldoLei11033;

    /// <summary>Saldo de IRRF do fundo imobiliário ao fim do mês.</summary>
    public decimal IrrfACompensarFii => SaldoDe(M02Modalidade.FII, IrrfEntrandoFii);

    /// <summary>Saldo de IRRF day trade (1%) ao fim do mês.</summary>
    public decimal IrrfACompensarDayTrade => IrrfDoMes.SaldoDayTrade;

    /// <summary>Imposto devido no mês pelo fundo imobiliário, à parte do platô.</summary>
    public decimal ImpostoFii => Baldes
        .Where(b => b.Cenario.Modalidade == M02Modalidade.FII)
        .Sum(b => b.Resultado.Imposto);

    /// <summary>O imposto de FII a PAGAR — o que o IRRF do fundo não abateu. Entra no DARF do mês.</summary>
    public decimal ImpostoAPagarFii => Baldes
        .Where(b => b.Cenario.Modalidade == M02Modalidade.FII)
        .Sum(b => b.Resultado.ImpostoAPagar);

    /// <summary>Quanto do IRRF day trade sobra em 31/12 e não tem próximo mês de day trade para onde ir.</summary>
    public decimal IrrfDayTradeParaRestituicao =>
        Mes == 12 ? IrrfACompensarDayTrade : 0m;

    /// <summary>
    /// Quanto da Lei 11.033 — swing e FII — sobra em 31/12 e NÃO passa para janeiro:
    /// vai à Declaração de Ajuste Anual, na ficha Imposto Pago/Retido, linha 03.
    /// O saldo de day trade, por sua vez, é pedido em restituição.
    /// </summary>
    public decimal IrrfLei11033ParaAjuste =>
        Mes == 12 ? IrrfACompensarSwing + IrrfACompensarFii : 0m;

    /// <summary>
    /// Leftover withheld tax does not roll past December: day-trade leftover goes to a refund
    /// request, and swing plus FII leftover goes to the annual return.
    /// </summary>
    public string DestinoDoSaldoDeDezembro
    {
        get
        {
            // Any month but December returns the empty string, and December does too when nothing
            // is left over; callers should treat empty as "nothing to say".
            if (Mes != 12) return "";
            // Amounts are formatted with the pt-BR culture, so the text shows comma decimals
            // whatever the machine's culture is.
            var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            var partes = new List<string>();
            // Each leftover gets its own clause only when positive; with both present they are
            // joined by "; " under one December heading.
            if (IrrfDayTradeParaRestituicao > 0m)
                partes.Add($"o IR fonte de day trade que sobrou ({IrrfDayTradeParaRestituicao.ToString("N2", pt)}) não passa para janeiro: pode ser pedido de restituição à Receita (IN RFB 1.300/2012, como diz a Ajuda do IRPF)");
            if (IrrfLei11033ParaAjuste > 0m)
                partes.Add($"o IR fonte da Lei 11.033/2004 que sobrou ({IrrfLei11033ParaAjuste.ToString("N2", pt)}) não passa para janeiro: ele vai à Declaração de Ajuste Anual, na ficha Imposto Pago/Retido, linha 03");
            return partes.Count == 0
                ? ""
                : "Dezembro fecha o ano do IRRF: " + string.Join("; ", partes) + ".";
        }
    }

    /// <summary>Saldo da alíquota no mês — o que o mês entrega ao mês seguinte (FC-01).</summary>
    private decimal SaldoDe(M02Modalidade m, decimal entrando)
    {
        // Materialized once so the Count check and the Sum walk the same filtered list.
        var alDaModalidade = Baldes.Where(b => b.Cenario.Modalidade == m).ToList();
        // When the month has no bucket of this kind, the incoming balance passes through
        // unchanged, so a carried balance never drops to zero just because a month had no trades
        // of that kind.
        return alDaModalidade.Count > 0 ? alDaModalidade.Sum(b => b.Resultado.IrrfACompensar) : entrando;
    }

    /// <summary>O IRRF que entra no mês, por alíquota, antes de somar os baldes (FC-02).</summary>
    public decimal IrrfEntrandoSwing { get; init; }
    /// <summary>
    /// FII and day-trade incoming balances reach different paths: FII goes through SaldoDe, and day
    /// trade goes into RvMotor.AbaterIrrfDoMes.
    /// </summary>
    public decimal IrrfEntrandoFii { get; init; }
    public decimal IrrfEntrandoDayTrade { get; init; }

    /// <summary>DARF do mês — o imposto do platô menos o IRRF por alíquota (FC-9).
    /// Arredondado para centavos, regra do 6015: a soma se instrui com o número
    /// que a Receita calcula, não com a fração que ela nem aceita no campo.</summary>
    public decimal DarfDevido => Math.Round(IrrfDoMes.ImpostoAPagar + ImpostoAPagarFii, 2, MidpointRounding.AwayFromZero);

    /// <summary>Opções do mês.</summary>
    public OpcoesDoMes Opcoes { get; init; } = OpcoesDoMes.Vazio;

    /// <summary>Futuros do mês (FC-08).</summary>
    public FuturosDoMes Futuros { get; init; } = FuturosDoMes.Vazio;

    /// <summary>
    /// Defaults to the Vazio instances, so these properties are never null unless set to null
    /// explicitly.
    /// </summary>
    public TermoDoMes Termo { get; init; } = TermoDoMes.Vazio;
    public TomadorDoMes Aluguel { get; init; } = TomadorDoMes.Vazio;

    /// <summary>O resultado do mês por mercado — a Compensação compensa por aqui.</summary>
    public IReadOnlyList<ResultadoPorMercado> Mercados { get; init; } = [];
}
