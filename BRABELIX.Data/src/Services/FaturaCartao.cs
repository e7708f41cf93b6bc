namespace BRABELIX.Data.Services;

/// <summary>
/// Um ciclo de fatura de um cartão de crédito: início, fechamento e vencimento como datas
/// ISO ordenáveis (<c>string</c>), com o total de compras e de pagamentos do ciclo.
/// </summary>
public sealed record FaturaCartao(
    string    InicioIso,
    string    FechamentoIso,
    string    VencimentoIso,
    decimal   Compras,
    decimal   Pagamentos
)
{
    /// <summary>O que a fatura ainda deve. Nunca negativo.</summary>
    public decimal EmAberto => Math.Max(0m, Compras - Pagamentos);
}
