namespace BRABELIX.App.Services;

/// <summary>Linha do balanço físico: um ativo, a posição mais atualizada encontrada no corte,
/// os lançamentos das contas e a diferença em quantidade.</summary>
public sealed record AtivoNoCorte(string Ticker, decimal QuantidadeNoCorte,
    decimal? QuantidadeNaDataDaCustodia, decimal? Custodia, string? DataDaCustodia,
    decimal? Diferenca, string Situacao);
