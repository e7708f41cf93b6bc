namespace BRABELIX.App.Services;

/// <summary>Uma linha da carteira exterior ja posicionada, em moeda e em BRL.</summary>
public sealed record LinhaExteriorCarteira(
    long AplicacaoId,
    string Ticker,
    string Nome,
    string Moeda,
    decimal Quantidade,
    decimal? CustoBrl,
    CotaEncontrada? Preco,
    CotaEncontrada? Ptax,
    string? Falta,
    decimal? CustoMoeda = null)
{
    /// <summary>Posicao em real: Quantity * preco na moeda de origem * cambio na data.</summary>
    public decimal? MercadoBrl => Falta == null && Preco != null && Ptax != null
        ? decimal.Round(Quantidade * Preco.Cota * Ptax.Cota, 2, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>
    /// Null when either side is missing. Both sides are already in cents, so no further rounding is
    /// needed.
    /// </summary>
    public decimal? ResultadoBrl => MercadoBrl is decimal m && CustoBrl is decimal c ? m - c : null;

    /// <summary>
    /// Zero or negative quantity yields null rather than dividing by zero. Example: cost 1000.00
    /// over 3 units gives 333.33.
    /// </summary>
    public decimal? PrecoMedioBrl => CustoBrl is decimal c && Quantidade > 0
        ? decimal.Round(c / Quantidade, 2, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>
    /// Rounded on its own, so times the quantity it can differ from MercadoBrl. Example: price
    /// 10.123 at rate 5 gives 50.62 per unit, but 3 units give 151.85, not 151.86.
    /// </summary>
    public decimal? CotacaoBrl => Falta == null && Preco != null && Ptax != null
        ? decimal.Round(Preco.Cota * Ptax.Cota, 2, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>Valor de mercado na moeda de origem.</summary>
    public decimal? MercadoMoeda => Falta == null && Preco != null
        ? decimal.Round(Quantidade * Preco.Cota, 2, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>Resultado na moeda de origem.</summary>
    public decimal? ResultadoMoeda => MercadoMoeda is decimal m && CustoMoeda is decimal c ? m - c : null;
}
