namespace BRABELIX.Data.Services;

/// <summary>Uma meta já pedindo pelo conselho.</summary>
public sealed record PedidoDaMeta(
    long MetaId,
    string Nome,
    bool EhReserva,
    string? Prazo,
    decimal PorMes);

/// <summary>Uma meta ao que alcança, com o quanto do que sobra fraltatro por mês.</summary>
public sealed record MetaNaOrdem(
    PedidoDaMeta Pedido,
    bool Cabe,
    decimal Acumulado,
    decimal FaltaPorMes);

/// <summary>O retrato, em números, do que as metas pedem frente ao que sobra.</summary>
public sealed record MetasNoQueSobraResultado(
    decimal Pedem,
    decimal? Sobra,
    decimal? Diferenca,
    IReadOnlyList<MetaNaOrdem> Ordem,
    int ForaDaConta)
{
    /// <summary>Quando o que sobra dá pra o tanto que as metas pedem.</summary>
    public bool Cabe => Diferenca is >= 0m;

    /// <summary>A primeira, em ordem, que o que sobra já não alcança.</summary>
    public MetaNaOrdem? PrimeiraQueNaoCabe =>
        Ordem.FirstOrDefault(m => !m.Cabe);
}

/// <summary>
/// A conta do "o que liga meta a conselho", escrita uma vez só.
///
/// Soma o que cada meta pede no mês e passa por ela em ordem: a reserva vem antes
/// da meta, por desempate, e dentro de cada uma vale o prazo mais perto (quem não
/// tem prazo vai pro fim — ainda é número do planejamento, mas não está na conta
/// do que ouvir primeiro). Guarda quanto acumula, e, num choque, quanto fraltatro
/// por mês para a meta que já não cabe.
/// </summary>
public static class MetasNoQueSobra
{
    /// <param name="pedidos">As metas que pedem neste mês.</param>
    /// <param name="sobraMedia">O que sobra em média; <c>null</c> quando não há média.</param>
    /// <param name="foraDaConta">Quantas metas estão marcadas para não entrar na conta do mês.</param>
    public static MetasNoQueSobraResultado Calcular(
        IEnumerable<PedidoDaMeta> pedidos,
        decimal? sobraMedia,
        int foraDaConta)
    {
        // Goals asking zero or less never enter the order or the total. A null deadline becomes
        // "9999-12-31", so it sorts after every real date. This ordinal comparison only keeps date
        // order if deadlines are written year-month-day.
        var ordem = pedidos
            .Where(p => p.PorMes > 0)
            .OrderBy(p => p.EhReserva ? 0 : 1)
            .ThenBy(p => p.Prazo ?? "9999-12-31", StringComparer.Ordinal)
            .ThenBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var acumulado = 0m;
        var passada = new List<MetaNaOrdem>();
        foreach (var pedido in ordem)
        {
            acumulado += pedido.PorMes;
            // Without an average, no goal fits, even though the running total still grows.
            var cabe = sobraMedia is { } s && acumulado <= s;
            // A negative average counts as zero, so the whole running total goes missing. For
            // example, an average of 500 and a running total of 800 leave 300 missing per month.
            // With no average, the full running total is missing.
            var fraltatro = sobraMedia is { } media
                ? Math.Max(0m, acumulado - Math.Max(0m, media))
                : acumulado;
            passada.Add(new MetaNaOrdem(pedido, cabe, acumulado, cabe ? 0m : fraltatro));
        }

        // The total counts only the goals that asked more than zero.
        var pedem = acumulado;
        return new MetasNoQueSobraResultado(
            Pedem: pedem,
            Sobra: sobraMedia,
            Diferenca: sobraMedia is { } media2 ? media2 - pedem : null,
            Ordem: passada,
            ForaDaConta: foraDaConta);
    }
}
