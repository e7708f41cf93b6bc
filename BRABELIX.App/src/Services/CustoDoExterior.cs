namespace BRABELIX.App.Services;

/// <summary>Um ativo do exterior lançado com custo em reais artificial, refeito pela
/// cotação do dólar no dia.</summary>
public sealed record CustoDoExterior(string Ticker, string Data, decimal QuantidadeDeclarada,
    decimal CustoDeclarado, decimal? QuantidadeRefeita, decimal? CustoRefeito,
    decimal? DolarRefeito, decimal? Diferenca, string Situacao);
