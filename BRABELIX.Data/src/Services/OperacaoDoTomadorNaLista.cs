namespace BRABELIX.Data.Services;

/// <summary>
/// Uma operação do tomador contada na lista.
/// </summary>
public sealed record OperacaoDoTomadorNaLista(
    long Id,
    long AluguelId,
    string Data,
    string Ticker,
    string Conta,
    string Tipo,
    decimal Quantidade,
    decimal Preco,
    decimal Custos,
    decimal Irrf);
