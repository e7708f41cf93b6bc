namespace BRABELIX.Vocabulario;

/// <summary>
/// A chave de cotação: o prefixo diz em qual dicionário ela entra
/// (<c>EUA|AAPL</c>, <c>CRIPTO|BTC</c>, <c>PTAXCOMPRA|USD</c>).
/// </summary>
public static class ChaveDeCotacao
{
    /// <summary>
    /// The prefix selects the dictionary a quote goes into, so the three prefixes must stay
    /// distinct.
    /// </summary>
    public const string PrefixoEua = "EUA|";
    public const string PrefixoCripto = "CRIPTO|";
    /// <summary>
    /// Builders trim and upper-case the code, so " aapl" becomes "EUA|AAPL". A null argument
    /// throws.
    /// </summary>
    public const string PrefixoPtaxCompra = "PTAXCOMPRA|";

    /// <summary>Ação, FII, BDR ou ETF norte-americano em dólar.</summary>
    public static string Eua(string ticker) => PrefixoEua + ticker.Trim().ToUpperInvariant();

    /// <summary>Criptoativo em dólar — o símbolo sem o par (<c>BTC</c>, <c>ETH</c>).</summary>
    public static string Cripto(string simbolo) => PrefixoCripto + simbolo.Trim().ToUpperInvariant();

    /// <summary>A PTAX de compra de uma moeda — pelo seu ISO (<c>USD</c>, <c>EUR</c>).</summary>
    public static string PtaxCompra(string iso) => PrefixoPtaxCompra + iso.Trim().ToUpperInvariant();
}
