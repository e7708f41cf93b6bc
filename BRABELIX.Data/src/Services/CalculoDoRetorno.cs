/*
 * Immutable records hold computed figures: monthly totals with their lines, skip ids and messages;
 * one remuneration entry per loan; and a loan's history of results, withholdings, sales and open
 * positions. Two of them expose a shared empty instance for returning "nothing found".
 */
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

/// <summary>
/// TemTomador ignores both results and both volumes, so a month with only nonzero results still
/// reports false.
/// </summary>
public sealed record TomadorDoMes(
    decimal ResultadoComum,
    decimal VolumeComum,
    decimal ResultadoDayTrade,
    decimal VolumeDayTrade,
    decimal IrrfComum,
    decimal IrrfDayTrade,
    decimal VolumeDasVendasNoMes,
    IReadOnlyList<ResultadoDoTomador> Linhas,
    IReadOnlySet<long> IdsParaPular,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<string> Frases)
{
    /// <summary>
    /// Havendo linhas, IR ou volume, quem aluga é tomador no mês.
    /// </summary>
    public bool TemTomador => Linhas.Count > 0
        || IrrfComum != 0
        || IrrfDayTrade != 0
        || VolumeDasVendasNoMes != 0;

    /// <summary>
    /// All values are zero and all collections empty, so TemTomador is false; every caller shares
    /// this one set instance.
    /// </summary>
    public static readonly TomadorDoMes Vazio =
        new(0, 0, 0, 0, 0, 0, 0,
            Array.Empty<ResultadoDoTomador>(), new HashSet<long>(),
            Array.Empty<string>(), Array.Empty<string>());
}

public sealed record RemuneracaoDoDoador(
    long AluguelId,
    long AtivoId,
    string Ticker,
    long? ContaId,
    string Inicio,
    string Fim,
    decimal Quantidade,
    decimal Bruta,
    decimal IrFonte,
    decimal Liquido,
    string Frase);

public sealed record HistoriaDoAluguel(
    IReadOnlyList<ResultadoDoTomador> Resultados,
    IReadOnlyList<RetencaoDoTomador> Retencoes,
    IReadOnlyList<VendaDescoberta> Vendas,
    IReadOnlyList<DescobertoEmAberto> EmAberto,
    IReadOnlySet<long> IdsDoTomador,
    IReadOnlyList<string> Avisos)
{
    /// <summary>
    /// One shared instance with every list and the id set empty.
    /// </summary>
    public static readonly HistoriaDoAluguel Vazia = new(
        Array.Empty<ResultadoDoTomador>(),
        Array.Empty<RetencaoDoTomador>(),
        Array.Empty<VendaDescoberta>(),
        Array.Empty<DescobertoEmAberto>(),
        new HashSet<long>(),
        Array.Empty<string>());
}
