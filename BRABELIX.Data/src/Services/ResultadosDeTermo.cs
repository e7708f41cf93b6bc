/*
 * Immutable records describing forward-contract history: one per-line result with its taxed and
 * within-limit volume shares, one withholding per date and account, and a container grouping these
 * with entry strings, settlement operation ids and warnings.
 */
namespace BRABELIX.Data.Services;

public sealed record ResultadoDeTermo(
    long TermoId,
    long AtivoId,
    string Ticker,
    long? ContaId,
    string Data,
    string Lado,
    decimal Quantidade,
    decimal Resultado,
    decimal VolumeTributado,
    decimal VolumeNoLimite,
    string Frase);

public sealed record RetencaoDeTermo(
    string Data,
    long? ContaId,
    decimal Valor);

public sealed record HistoriaDoTermo(
    IReadOnlyList<ResultadoDeTermo> Resultados,
    IReadOnlyList<RetencaoDeTermo> Retencoes,
    IReadOnlyList<string> Entradas,
    IReadOnlySet<long> OperacoesDaLiquidacao,
    IReadOnlyList<string> Avisos)
{
    /// <summary>
    /// One shared instance with every collection empty.
    /// </summary>
    public static readonly HistoriaDoTermo Vazia = new(
        [], [], [], new HashSet<long>(), []);
}
