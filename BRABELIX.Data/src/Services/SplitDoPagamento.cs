namespace BRABELIX.Data.Services;

/// <summary>
/// Parcela dividida em amortização, juros e seguro/taxa.
/// </summary>
public sealed record SplitDoPagamento(decimal Amortizacao, decimal Juros, decimal SeguroTaxa)
{
    /// <summary>
    /// Sum of the three parts with no rounding.
    /// </summary>
    public decimal Total => Amortizacao + Juros + SeguroTaxa;
}
