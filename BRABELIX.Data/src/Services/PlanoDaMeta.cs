namespace BRABELIX.Data.Services;

using BRABELIX.Data.Domain;

using System.Globalization;

/// <summary>Derivado (<see cref="CalculoDoPlanoDaMeta.Calcular"/>), sem estado.</summary>
public sealed record PlanoDaMeta(
    decimal AlvoVigente, decimal Progresso, decimal Falta,
    string? PrazoIso, int? MesesRestantes, bool PrazoVencido,
    decimal? AporteMensalNecessario, decimal? RitmoMensal, int MesesDoRitmo,
    int? MesesParaChegar, string? CompetenciaEstimada, SituacaoDaMeta Situacao);

/// <summary>
/// O plano da meta: do saldo de hoje ao alvo, no prazo acordado ou no ritmo que
/// as declarações mostram. Função pura do instante — não lê estado, não escreve.
///
/// A situação do veredito: <see cref="SituacaoDaMeta.Cumprida"/> (falta &lt;= 0),
/// <see cref="SituacaoDaMeta.PrazoNaoFixado"/> (sem prazo — o ritmo é a única
/// estimativa), <see cref="SituacaoDaMeta.FalhaRealista"/> (o prazo passou sem
/// a meta lograda, ou o ritmo não chega até o prazo), <see cref="SituacaoDaMeta.NoAlvo"/>
/// (o ritmo chega junto do prazo), <see cref="SituacaoDaMeta.AdiantadaNoRitmo"/>
/// (o ritmo chega antes do prazo) e <see cref="SituacaoDaMeta.DadosInsuficientes"/>
/// (prazo fixado mas não há como medir o ritmo).
/// </summary>
public static class CalculoDoPlanoDaMeta
{
    /// <summary>Meses da janela do ritmo — o quanto se olha para trás.</summary>
    public const int JanelaDoRitmoEmMeses = 12;

    /// <summary>
    /// O instante de onde começa a janela de 12 meses, <c>yyyy-MM-dd</c> — 12 meses
    /// antes de hoje, mas nunca antes do ponto zero do ritmo.
    /// O ponto zero é <c>alvo_em</c> — a data a partir da qual a meta conta — e, na
    /// falta dele, <c>criado_em</c>. Data inválida em hoje -> nulo.
    /// </summary>
    public static string? InicioDaJanela(string? criadoEm, string? alvoEm, string hojeIso)
    {
        if (!DataCalendario.EhValida(hojeIso))
        {
            return null;
        }

        string? pontoZero = null;
        foreach (var candidato in new[] { alvoEm, criadoEm })
        {
            // Only the date part is kept, so values with a time part are accepted. alvoEm takes
            // precedence over criadoEm.
            if (candidato is not null && candidato.Length >= 10 && DataCalendario.EhValida(candidato[..10]))
            {
                pontoZero = candidato[..10];
                break;
            }
        }
        if (pontoZero is null)
        {
            return null;
        }

        var hoje = DateOnly.Parse(hojeIso, CultureInfo.InvariantCulture);
        var janela = hoje.AddMonths(-JanelaDoRitmoEmMeses).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Fixed-width yyyy-MM-dd strings sort ordinally in date order, so the later of the window
        // start and the zero point wins.
        return string.CompareOrdinal(pontoZero, janela) <= 0 ? janela : pontoZero;
    }

    /// <summary>
    /// Os meses inteiros de uma data até o prazo — o mês de hoje só conta se o prazo
    /// não chegou. Prazo passado ou igual -> 0.
    /// </summary>
    public static int MesesRestantes(string hojeIso, string prazoIso)
    {
        if (string.CompareOrdinal(prazoIso, hojeIso) <= 0)
        {
            return 0;
        }

        // Both dates must be valid; Parse throws otherwise.
        var hoje = DateOnly.Parse(hojeIso, CultureInfo.InvariantCulture);
        var prazo = DateOnly.Parse(prazoIso, CultureInfo.InvariantCulture);
        var n = 0;
        // This counts whole months by stepping from today. AddMonths clamps to the month's last
        // day. From the 15th, a deadline on the 14th three months later gives 2.
        while (hoje.AddMonths(n + 1) <= prazo)
        {
            n++;
        }

        return n;
    }

    /// <summary>A competência a <paramref name="meses"/> meses de hoje, yyyy-MM.</summary>
    public static string CompetenciaDaqui(string hojeIso, int meses)
    {
        var hoje = DateOnly.Parse(hojeIso, CultureInfo.InvariantCulture);
        // Starting from day 1 keeps month arithmetic from clamping days.
        var primeiro = new DateOnly(hoje.Year, hoje.Month, 1).AddMonths(meses);
        return $"{primeiro.Year:D4}-{primeiro.Month:D2}";
    }

    /// <summary>Os meses para cobrir a falta num ritmo positivo; null além do último mês que uma data alcança.</summary>
    private static int? MesesNoRitmo(decimal falta, decimal ritmo, string hojeIso)
    {
        var hoje = DateOnly.Parse(hojeIso, CultureInfo.InvariantCulture);
        var limite = (DateOnly.MaxValue.Year - hoje.Year) * 12 + (DateOnly.MaxValue.Month - hoje.Month);
        // The comparison avoids dividing by a pace below 1, whose quotient could overflow.
        if (ritmo < 1m ? falta > ritmo * limite : falta / ritmo > limite)
        {
            return null;
        }

        return (int)Math.Ceiling(falta / ritmo);
    }

    /// <summary>
    /// O plano do dia: o que falta, no prazo acordado e no ritmo das declarações.
    /// <paramref name="progressoNoInicio"/> nulo = não houve declaração antes da janela.
    /// </summary>
    public static PlanoDaMeta Calcular(
        decimal alvoVigente, decimal progressoHoje, decimal? progressoNoInicio,
        int mesesDaJanela, string? prazoIso, string hojeIso)
    {
        // Overshooting the target clamps the shortfall to zero.
        var falta = Math.Max(0m, alvoVigente - progressoHoje);
        var prazo = prazoIso is not null && prazoIso.Length >= 10 && DataCalendario.EhValida(prazoIso[..10])
            ? prazoIso[..10]
            : null;

        int? mesesRestantes = prazo is null ? null : MesesRestantes(hojeIso, prazo);
        // A deadline equal to today is not overdue; it just leaves 0 months.
        var prazoVencido = prazo is not null && string.CompareOrdinal(prazo, hojeIso) < 0;

        // The deposit is rounded up to the cent so that n deposits never fall short: 1000 over 3
        // months gives 333.34. With 0 months left, the whole shortfall is due at once.
        decimal? aporte = mesesRestantes is { } n
            ? (falta == 0m ? 0m : n <= 0 ? falta : Math.Ceiling(falta / n * 100m) / 100m)
            : null;

        // The pace is the average monthly change over the window, rounded to cents. It can be zero
        // or negative.
        decimal? ritmo = progressoNoInicio is { } inicio && mesesDaJanela >= 1
            ? Math.Round((progressoHoje - inicio) / mesesDaJanela, 2, MidpointRounding.AwayFromZero)
            : null;

        // The arrival month is rounded up: 1000 at 300 a month gives 4. A zero or negative pace
        // gives null.
        int? mesesParaChegar = falta == 0m
            ? 0
            : ritmo is { } r && r > 0m ? MesesNoRitmo(falta, r, hojeIso) : null;

        var competencia = mesesParaChegar is { } ch ? CompetenciaDaqui(hojeIso, ch) : null;

        SituacaoDaMeta situacao;
        if (falta == 0m)
        {
            situacao = SituacaoDaMeta.Cumprida;
        }
        else if (prazo is null)
        {
            situacao = SituacaoDaMeta.PrazoNaoFixado;
        }
        else if (prazoVencido)
        {
            situacao = SituacaoDaMeta.FalhaRealista;
        }
        else if (ritmo is null)
        {
            situacao = SituacaoDaMeta.DadosInsuficientes;
        }
        else if (mesesParaChegar is null || mesesParaChegar > mesesRestantes)
        {
            situacao = SituacaoDaMeta.FalhaRealista;
        }
        else if (mesesParaChegar == mesesRestantes)
        {
            situacao = SituacaoDaMeta.NoAlvo;
        }
        else
        {
            situacao = SituacaoDaMeta.AdiantadaNoRitmo;
        }

        return new PlanoDaMeta(
            alvoVigente, progressoHoje, falta,
            prazo, mesesRestantes, prazoVencido,
            aporte, ritmo, ritmo is null ? 0 : mesesDaJanela,
            mesesParaChegar, competencia, situacao);
    }
}
