using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma hipótese de regime para um plano que ainda não escolheu o regime (Lei 14.803/2024 — a opção ficou para o primeiro resgate — e Lei 11.053/2004, art. 1º, §6º). Calcula o IRRF de um resgate de todo o saldo em cada regime, para o contribuinte ver a diferença antes de escolher.
/// </summary>
public sealed record HipoteseSemRegime(
    AplicacaoFinanceira Plano, string DataHipotetica, decimal Saldo,
    decimal AportesDeduzidos, decimal Base,
    ResultadoPrevidencia Progressivo, ResultadoPrevidencia Regressivo,
    IReadOnlyList<FatiaDoLedger> Fatias,
    IReadOnlyList<FatiaDeAporte> FatiasEmMeses, string? Erro = null)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    private static string N(decimal v) => v.ToString("N2", Br);
    private static string P(decimal v) => v.ToString("P2", Br);

    /// <summary>
    /// A frase do aviso. Com `Erro` (o plano sem escolha e sem base para calcular), diz isso e lembra que a opção continua para o primeiro resgate.
    /// </summary>
    public string Frase => FraseCore();

    private string FraseCore()
    {
        // A null plan type shows as empty, and the VGBL text below is then not used.
        var plano = (Plano.Plano ?? "").ToUpperInvariant();
        if (Erro is not null)
            return $"«{Plano.Nome}» ({plano}) ainda não tem regime escolhido, e não pude calcular os dois regimes: {Erro} "
                 + "Confira os lançamentos deste plano (a ordem e os valores) — a escolha do regime continua sendo feita no primeiro resgate.";

        // Com mais de uma fatia, cada aporte mostra o seu próprio prazo e degrau.
        string fPeriodoBase;
        // Fatias and FatiasEmMeses are read by the same index. They are built from the same list
        // in the same order, except when Erro is set, and then both are empty.
        if (FatiasEmMeses.Count > 1)
            fPeriodoBase = string.Join(" + ", Fatias.Select((f, i) =>
                $"{N(f.Valor)} de {DataDoDominio.ParaTela(f.DataAporte)} ({FatiasEmMeses[i].Meses} meses, {P(PrevidenciaMotor.Degrau(FatiasEmMeses[i].Meses))})"));
        else
            fPeriodoBase = $"{(FatiasEmMeses.Count == 1 ? FatiasEmMeses[0].Meses : 0)} meses desde o aporte";
        return $"«{Plano.Nome}» ({plano}) ainda não tem regime escolhido — a Lei 14.803/2024 permite adiar a opção até o "
             + $"primeiro resgate (Lei 11.053/2004, art. 1º, §6º). Se resgatasse todo o saldo ({N(Saldo)}) em {DataDoDominio.ParaTela(DataHipotetica)}: base {N(Base)}"
             + (plano == "VGBL" ? $" (= {N(Saldo)} − {N(AportesDeduzidos)} de aportes)" : " (o PGBL tributa o resgate inteiro)")
             + $"; no PROGRESSIVO, {N(Progressivo.Imposto)} retidos na fonte como antecipação (15%, com ajuste na declaração); "
             + $"no REGRESSIVO, {N(Regressivo.Imposto)} ({P(Regressivo.Aliquota)} — {fPeriodoBase}). "
             + "A escolha é feita no PRIMEIRO resgate, na tela de Aplicações, e é irrevogável. Quem ingressou no plano até 10/01/2024 ficou na regra antiga (a opção era na contratação — IN RFB 2.209/2024): se for o seu caso, informe o regime que consta no contrato, em «Corrigir campos».";
    }
}

/// <summary>
/// Apura o imposto de renda dos resgates de previdência (PGBL/VGBL) lançados como aplicação financeira.
/// </summary>
public sealed class ApuracaoPrevidenciaService
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    private readonly AplicacaoFinanceiraRepository _aplicacoes;
    private readonly EventoAplicacaoRepository _eventos;
    private readonly ApuracaoSemestralFundoService _ledger;
    private readonly PrevidenciaMotor _motor = new();

    public ApuracaoPrevidenciaService(SqliteConnection conn)
    {
        _aplicacoes = new AplicacaoFinanceiraRepository(conn);
        _eventos = new EventoAplicacaoRepository(conn);
        _ledger = new ApuracaoSemestralFundoService(conn);
    }

    /// <summary>Os planos de previdência, ativos ou não.</summary>
    public IReadOnlyList<AplicacaoFinanceira> Planos() =>
        _aplicacoes.PorClasse("previdencia", soAtivas: false);

    /// <summary>Planos de previdência ativos, com plano (PGBL ou VGBL) informado e sem regime tributário escolhido.</summary>
    public IReadOnlyList<AplicacaoFinanceira> PlanosSemRegime() =>
        _aplicacoes.PorClasse("previdencia", soAtivas: true)
            .Where(p => p.Plano is not null && p.RegimeTributario is null).ToList();

    /// <summary>Todos os resgates de previdência do ano, com a apuração feita.</summary>
    public IReadOnlyList<ResgateApurado> ApurarAno(int ano)
    {
        var saida = new List<ResgateApurado>();
        foreach (var p in Planos())
        {
            // Plans with no type or regime are not assessed here. Plans that are active and have a
            // type but no regime appear in HipotesesSemRegime.
            if (p.Plano is null || p.RegimeTributario is null) continue;
            var eventos = _eventos.DaAplicacaoAte(p.Id, $"{ano}-12-31");
            // The year filter on the string prefix also depends on ISO dates.
            foreach (var r in eventos.Where(e => e.Tipo == "resgate" && e.Data.StartsWith($"{ano}-")))
                saida.Add(Apurar(p, r));
        }
        return saida;
    }

    private ResgateApurado Apurar(AplicacaoFinanceira p, EventoAplicacao resgate)
    {
        // Each rescue reads only the events up to its own date, so later contributions and rescues
        // do not count.
        var eventos = _eventos.DaAplicacaoAte(p.Id, resgate.Data);
        // The initial ValorAplicado counts as a contribution, together with every "aporte" event.
        var aportes = p.ValorAplicado + eventos.Where(e => e.Tipo == "aporte").Sum(e => e.Valor);
        var anos = AnosEntre(p.DataAplicacao, resgate.Data);
        var meses = MesesEntre(p.DataAplicacao, resgate.Data);
        // A base e a alíquota saem das fatias de aporte consumidas pelo resgate no ledger;
        // se o histórico não fecha, a alíquota sai do relógio do plano e a base, dos aportes somados.
        ParcelaDoResgate? parcela = null;
        string? aviso = null;
        // Only ArgumentException falls back. Then parcela stays null, so both warnings below are
        // skipped and the fallback base and rate are used. Any other exception propagates.
        try { parcela = _ledger.ParcelaFifoDoResgate(p.Id, resgate.Valor, resgate.Data, resgate.Id, incluirRendimentoPendenteHipotetico: true); }
        catch (ArgumentException ex) { aviso = $"O histórico deste plano não fechou no ledger ({ex.Message}) — a alíquota saiu do relógio do PLANO e a base, dos aportes somados; confira os lançamentos."; }
        // The excess warning takes priority over the zero-balance warning. Only one message is
        // kept.
        if (parcela is not null && parcela.Excesso > 0)
            aviso = $"o resgate de {(parcela.SaldoAntes + parcela.Excesso).ToString("N2", Br)} excede o saldo lançado na data " +
                    $"({parcela.SaldoAntes.ToString("N2", Br)}) em {parcela.Excesso.ToString("N2", Br)}: foi tratado como resgate TOTAL, " +
                    "com o excesso como rendimento não lançado, e a alíquota saiu " +
                    "dos aportes restantes. Se o resgate for menor, apague-o e relance; se houve rendimento, lance-o (tipo «rendimento», data até a do resgate).";
        else if (parcela is not null && (parcela.Fatias is null || parcela.Fatias.Count == 0))
            aviso = "o saldo lançado na data deste resgate era zero (resgates anteriores consumiram a posição): o prêmio deduzido é 0,00 e a alíquota saiu do relógio do PLANO — confira a ordem e os valores dos lançamentos.";
        // The fallback balance is taken before this rescue, so it leaves out the rescue's own Id.
        var saldo = parcela?.SaldoAntes
            ?? p.ValorAplicado + eventos.Where(e => e.Tipo is "aporte" or "rendimento").Sum(e => e.Valor)
                               - eventos.Where(e => e.Tipo == "resgate" && e.Id != resgate.Id).Sum(e => e.Valor);
        var fatias = parcela?.Fatias ?? Array.Empty<FatiaDoLedger>();
        // Months for each slice are counted up to the rescue date. The list keeps the order of
        // fatias, so Frase can index the two lists together.
        var fatiasEmMeses = fatias.Select(f => new FatiaDeAporte(MesesEntre(f.DataAporte, resgate.Data), f.Valor)).ToList();
        var c = new CenarioPrevidencia(
            p.Plano == "pgbl" ? M06TipoPlano.PGBL : M06TipoPlano.VGBL,
            p.RegimeTributario == "regressivo" ? M06Regime.regressivo : M06Regime.progressivo,
            M06Evento.resgate,
            Faixa(anos),
            M06PgblDeducao.nao_aplicavel,                  // o lançamento ainda não guarda o %
            ValorResgate: resgate.Valor,
            SomaAportes: parcela?.AporteProporcional ?? aportes,   // sem parcela do ledger, os aportes somados
            Caso: $"resgate-{p.Id}-{resgate.Data}",
            // O relógio começa na contratação do plano.
            MesesAcumulacao: meses,
            Fatias: fatiasEmMeses.Count > 0 ? fatiasEmMeses : null);
        return new ResgateApurado(p, resgate.Data, resgate.Valor, aportes,
            _motor.Apurar(c), anos, saldo,
            parcela?.AporteProporcional, fatias, fatiasEmMeses, aviso,
            meses);   // o tempo de aplicação (Lei 11.053/2004, art. 1º, IV)
    }

    /// <summary>Para os planos sem regime escolhido: a hipótese de resgatar todo o saldo em 31/12 do ano, com o imposto em cada regime. A base é Saldo − Aportes no VGBL e o saldo inteiro no PGBL.</summary>
    public IReadOnlyList<HipoteseSemRegime> HipotesesSemRegime(int ano)
    {
        var data = $"{ano}-12-31";
        var saida = new List<HipoteseSemRegime>();
        foreach (var p in PlanosSemRegime())
        {
            // Ordinal string comparison orders dates correctly only because both are ISO
            // yyyy-MM-dd.
            if (string.CompareOrdinal(p.DataAplicacao, data) > 0) continue;     // plano contratado depois da data de apuração — sem hipótese a projetar
            var saldo = _ledger.SaldoNaData(p.Id, data);
            // A zero or negative balance gives no hypothesis.
            if (saldo <= 0) continue;                                           // plano já zerado: sem hipótese a mostrar
            ParcelaDoResgate parcela;
            try { parcela = _ledger.ParcelaFifoDoResgate(p.Id, saldo, data, resgateIdAIgnorar: null, incluirRendimentoPendenteHipotetico: true); }
            catch (ArgumentException ex)
            {
                // Zeroed results with Erro set make Frase show the error message instead of the
                // figures.
                saida.Add(new HipoteseSemRegime(p, data, saldo, 0, 0,
                    new ResultadoPrevidencia(0, 0, 0, false), new ResultadoPrevidencia(0, 0, 0, false), Array.Empty<FatiaDoLedger>(), Array.Empty<FatiaDeAporte>(), ex.Message));
                continue;
            }
            var fatiasEmMeses = parcela.Fatias.Select(f => new FatiaDeAporte(MesesEntre(f.DataAporte, data), f.Valor)).ToList();
            var anos = AnosEntre(p.DataAplicacao, data);
            // Os dois regimes usam a mesma base e o mesmo prazo — só o regime muda o cálculo.
            var fatEmMeses = fatiasEmMeses.Count > 0 ? fatiasEmMeses : null;
            // Only the regime argument changes between the two calls. Balance, contribution share,
            // slices and months are shared.
            CenarioPrevidencia cenario(M06Regime regime) => new(
                p.Plano == "pgbl" ? M06TipoPlano.PGBL : M06TipoPlano.VGBL, regime,
                M06Evento.resgate, Faixa(anos), M06PgblDeducao.nao_aplicavel,
                saldo, parcela.AporteProporcional, $"hipotese-{p.Id}-{data}",
                MesesEntre(p.DataAplicacao, data), Fatias: fatEmMeses);
            var prog = _motor.Apurar(cenario(M06Regime.progressivo));
            var reg = _motor.Apurar(cenario(M06Regime.regressivo));
            // Base comes from the regressive result. Both runs use the same inputs.
            saida.Add(new HipoteseSemRegime(p, data, saldo, parcela.AporteProporcional, reg.Base, prog, reg, parcela.Fatias, fatiasEmMeses));
        }
        return saida;
    }

    /// <summary>Imposto total dos resgates de previdência do ano.</summary>
    public decimal ImpostoDoAno(int ano) => ApurarAno(ano).Sum(r => r.Resultado.Imposto);

    /// <summary>Anos inteiros completos entre as datas.</summary>
    public static int AnosEntre(string deIso, string ateIso)
    {
        var a = DateTime.Parse(deIso); var b = DateTime.Parse(ateIso);
        var anos = b.Year - a.Year;
        // Subtract one when the anniversary has not been reached yet. For 2020-06-10 to 2022-06-09
        // the raw count is 2, but 2020-06-10 plus 2 years is 2022-06-10, which is after b, so the
        // result is 1.
        if (b < a.AddYears(anos)) anos--;
        // A start date after the end date gives 0, never a negative count.
        return Math.Max(0, anos);
    }

    /// <summary>Meses entre as datas; uma fração de mês conta como mês inteiro.</summary>
    public static int MesesEntre(string deIso, string ateIso)
    {
        var a = DateTime.Parse(deIso); var b = DateTime.Parse(ateIso);
        var meses = (b.Year - a.Year) * 12 + (b.Month - a.Month);
        // Step back when the end day comes before the start day, so the increment below adds it
        // back only if time is left over.
        if (b.Day < a.Day) meses--;
        meses = Math.Max(0, meses);
        // Partial months round up. For 2020-01-31 to 2020-03-01 the raw count is 2, drops to 1
        // because day 1 < 31, then Jan 31 + 1 month is 2020-02-29, which is before Mar 1, so the
        // result is back to 2. For 2020-01-15 to 2020-03-15 the result stays at 2.
        if (b > a.AddMonths(meses)) meses++;
        return meses;
    }

    /// <summary>Faixa de tempo de acumulação: menos de 2 anos, de 2 a 10 anos, acima de 10 anos.</summary>
    public static M06TempoAcumulacao Faixa(int anos) =>
        anos >= 2 && anos <= 10 ? M06TempoAcumulacao.entre_2_10a
      : anos < 2               ? M06TempoAcumulacao.menos_2a
      :                          M06TempoAcumulacao.mais_10a;
}
