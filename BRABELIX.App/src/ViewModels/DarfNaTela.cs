namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da lista de DARFs em números brutos, para os totais e o gráfico do ano.</summary>
public sealed record DarfNaTela(string Competencia, string Status, string Vencimento, string Codigo,
    decimal? ValorPago, decimal Diferenca);

/// <summary>
/// O que a lista de DARFs tem a pagar: o total, quantos, quantos já vencidos e o próximo vencimento
/// (a data, o código e o valor do DARF que vence primeiro; null quando todos já venceram).
/// </summary>
public sealed record ARecolherDosDarfs(decimal Total, int Quantos, int Vencidos,
    string? ProximoVencimento, string? ProximoCodigo, decimal ProximoValor);
