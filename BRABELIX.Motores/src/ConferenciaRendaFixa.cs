/*
 * Checks reported withholding against the regressive table. Each distinct withholding date is
 * charged the rate for its days since the application, applied to the income dated since the
 * previous withholding date and rounded to cents. The summed result must match the reported total
 * within one cent per date. Any case the check cannot model returns early with an empty breakdown.
 */
namespace BRABELIX.Motores;

/// <summary>
/// Confere o IR retido informado pelo cliente contra a tabela regressiva da renda fixa.
/// Entradas: data da aplicação, eventos (aportes, rendimentos, retenções) e hoje.
/// </summary>
public static class ConferenciaRendaFixa
{
    public static ConferenciaDaRendaFixa Conferir(
        DateOnly aplicadaEm,
        IReadOnlyList<EventoDaRendaFixa> eventos,
        DateOnly hoje)
    {
        int diasHoje = Math.Max(0, hoje.DayNumber - aplicadaEm.DayNumber);
        decimal aliquotaHoje = TabelaRegressivaRf.Aliquota(diasHoje);
        // Sums every withholding event, so two on one date both count here while datasIr keeps
        // that date once.
        decimal informado = eventos.Where(e => e.Tipo == "ir_retido").Sum(e => e.Valor);

        var datasIr = eventos.Where(e => e.Tipo == "ir_retido")
            .Select(e => e.Data).Distinct().OrderBy(d => d).ToList();

        if (datasIr.Count == 0)
            return Sem(SituacaoDaConferencia.SemRetencao);

        if (eventos.Any(e => e.Tipo == "aporte" && e.Data != aplicadaEm))
            return Sem(SituacaoDaConferencia.AportesEmOutrasDatas);

        var calculo = new List<RetencaoConferida>();
        DateOnly? desde = null;
        foreach (var data in datasIr)
        {
            int dias = data.DayNumber - aplicadaEm.DayNumber;
            if (dias < 30)
                return Sem(SituacaoDaConferencia.RetencaoAntesDeTrintaDias);

            // The income window is (previous date, this date]: with income on days 40 and 100 and
            // withholdings on days 60 and 120, each withholding gets one of the two amounts.
            decimal rendimento = eventos
                .Where(e => e.Tipo == "rendimento" && e.Data <= data && (desde is null || e.Data > desde.Value))
                .Sum(e => e.Valor);
            if (rendimento <= 0m)
                return Sem(SituacaoDaConferencia.RetencaoSemRendimento);

            decimal aliquota = TabelaRegressivaRf.Aliquota(dias);
            calculo.Add(new RetencaoConferida(data, dias, aliquota, rendimento,
                Math.Round(rendimento * aliquota, 2, MidpointRounding.AwayFromZero)));
            desde = data;
        }

        decimal pelaTabela = calculo.Sum(r => r.PelaTabela);
        // Two withholding dates give a tolerance of 0.02.
        decimal tolerancia = 0.01m * calculo.Count;
        return new ConferenciaDaRendaFixa(
            Math.Abs(informado - pelaTabela) <= tolerancia
                ? SituacaoDaConferencia.Confere
                : SituacaoDaConferencia.Difere,
            diasHoje, aliquotaHoje, calculo, pelaTabela, informado, tolerancia);

        ConferenciaDaRendaFixa Sem(SituacaoDaConferencia s) =>
            new(s, diasHoje, aliquotaHoje, Array.Empty<RetencaoConferida>(), 0m, informado, 0m);
    }
}
