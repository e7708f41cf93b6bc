namespace BRABELIX.Import.Avenue;

/// <summary>O recibo de câmbio, impresso logo ao fim de uma compra ou venda de dólar.
/// Ele traz o número do contrato (o que liga o câmbio aos extratos) e o VET — o Valor
/// Efetivo Total, em reais e já somado de spread e taxas, que é o número que os extratos não dão.</summary>
public sealed record ReciboCambioAvenue(
    string? NumeroContrato, string TipoContrato, string DataIso, string? LiquidacaoIso,
    decimal ValorUsd, decimal ValorBrl, decimal TaxaCambial, decimal? Vet,
    string? CodigoNatureza, string? Natureza, string? PagadorRecebedor, string Arquivo)
{
    public bool CompraDeDolar => TipoContrato == "Venda";   // contrato "Venda" = o banco vendeu dólar, o cliente comprou

    /// <summary>
    /// Fee estimate is the gap between the dollars valued at the VET and the reais on the receipt,
    /// e.g. 1000 × 5,30 − 5250,00 = 50,00. Absolute value keeps it positive for both buying and
    /// selling; no VET or a zero VET gives 0.
    /// </summary>
    public decimal TaxasEstimadasBrl =>
        Vet is > 0m ? Math.Abs(Math.Round(ValorUsd * Vet.Value - ValorBrl, 2, MidpointRounding.AwayFromZero)) : 0m;

    /// <summary>
    /// Passes TaxasEstimadas, since the receipt's fees are estimated from the VET rather than read
    /// from a statement.
    /// </summary>
    public CambioAvenue ParaCambio() =>
        new(DataIso, CompraDeDolar, ValorBrl, ValorUsd, TaxasEstimadasBrl, TaxaCambial, Arquivo, TaxasEstimadas: true);
}
