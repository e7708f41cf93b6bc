/*
 * Declares four sealed records that hold data only, with value equality and no behavior; Data and
 * DataFim are plain strings, not parsed dates.
 */
namespace BRABELIX.Data.Services;

public sealed record ResultadoDoTomador(
    long AluguelId,
    long AtivoId,
    string Ticker,
    long? ContaId,
    string Data,
    string Natureza,
    decimal Quantidade,
    decimal Resultado,
    decimal Volume,
    bool DayTrade,
    string Frase)
{
    /// <summary>
    /// Constant strings exposed on the record type; none of the record's own members reads them.
    /// </summary>
    public const string Recompra = "recompra";
    public const string DayTradeDoDia = "day trade";
}

/// <summary>
/// ContaId is nullable here and in two other records.
/// </summary>
public sealed record RetencaoDoTomador(
    string Data,
    long? ContaId,
    decimal Comum,
    decimal DayTrade);

public sealed record VendaDescoberta(
    long AluguelId,
    long OperacaoId,
    string Data,
    decimal Quantidade,
    decimal Valor);

public sealed record DescobertoEmAberto(
    long AluguelId,
    long AtivoId,
    string Ticker,
    long? ContaId,
    decimal Quantidade,
    decimal PrecoMedioDeVenda,
    string DataFim);
