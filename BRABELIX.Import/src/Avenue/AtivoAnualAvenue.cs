namespace BRABELIX.Import.Avenue;

/// <summary>Um ativo do extrato anual da Avenue: o tipo, o ticker, a empresa, a quantidade, o custo em dólar, a PTAX, o custo em reais e, quando houver, o rendimento e o imposto em reais.</summary>
public sealed record AtivoAnualAvenue(string Tipo, string Ticker, string Empresa, decimal Quantidade, decimal CustoUsd, decimal Ptax, decimal CustoBrl, decimal? RendimentoBrl, decimal? ImpostoBrl)
{
    /// <summary>Um ETF e um fundo contam como fundo.</summary>
    public bool EhFundo => Tipo is "ETF" or "FUND";
}
