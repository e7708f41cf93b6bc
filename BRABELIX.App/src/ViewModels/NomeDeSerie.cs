using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>O lado da PTAX: a de venda (a do fiscal) ou a de compra (a do imposto pago lá fora).</summary>
public enum LadoPtax
{
    Venda,
    Compra,
}

/// <summary>Os nomes das séries no bloco de cotações da nuvem (<c>/v1/cotacoes/snapshot</c>).</summary>
public static class NomeDeSerie
{
    private const string PrefixoPtaxVenda = "PTAX_VENDA_";
    private const string PrefixoPtaxCompra = "PTAX_COMPRA_";

    /// <summary>A série da PTAX da moeda (ISO: USD, EUR) no lado pedido, ex.: <c>PTAX_VENDA_USD</c>.</summary>
    public static string Ptax(string moeda, LadoPtax lado)
        => (lado == LadoPtax.Compra ? PrefixoPtaxCompra : PrefixoPtaxVenda) + moeda.Trim().ToUpperInvariant();

    /// <summary>
    /// A moeda e o lado de uma série de PTAX do bloco; null quando a série não é PTAX.
    /// </summary>
    public static (string Moeda, LadoPtax Lado)? LerPtax(string serie)
        => serie.StartsWith(PrefixoPtaxVenda, StringComparison.Ordinal) && serie.Length > PrefixoPtaxVenda.Length
            ? (serie[PrefixoPtaxVenda.Length..], LadoPtax.Venda)
            : serie.StartsWith(PrefixoPtaxCompra, StringComparison.Ordinal) && serie.Length > PrefixoPtaxCompra.Length
                ? (serie[PrefixoPtaxCompra.Length..], LadoPtax.Compra)
                : null;
}

/// <summary>O que uma série do bloco de cotações é para a carteira.</summary>
public enum NaturezaDeSerie
{
    /// <summary>Nada da carteira: a série não é guardada.</summary>
    Ignorada,
    /// <summary>A cotação de um ativo que está na carteira, guardada sob o próprio nome.</summary>
    DeAtivo,
    /// <summary>Uma referência fiscal (a PTAX), guardada sob a chave local da moeda.</summary>
    Referencia,
}

/// <summary>Classifica as séries do bloco de cotações e dá a chave local das referências.</summary>
public static class NaturezaDaSerie
{
    /// <summary>A PTAX é referência; o ticker que está na carteira é cotação de ativo; o resto fica de fora.</summary>
    public static NaturezaDeSerie De(string serie, IReadOnlySet<string> tickersNaCarteira)
        => NomeDeSerie.LerPtax(serie) is not null ? NaturezaDeSerie.Referencia
            : tickersNaCarteira.Contains(serie) ? NaturezaDeSerie.DeAtivo
            : NaturezaDeSerie.Ignorada;

    /// <summary>
    /// A chave com que a referência fica na base: a PTAX de venda sob a moeda (<c>USD</c>), a de compra
    /// sob <see cref="ChaveDeCotacao.PtaxCompra"/>. Null quando a série não é referência.
    /// </summary>
    public static string? RefLocalDe(string serie)
        => NomeDeSerie.LerPtax(serie) is { } p
            ? p.Lado == LadoPtax.Compra ? ChaveDeCotacao.PtaxCompra(p.Moeda) : p.Moeda
            : null;
}
