namespace BRABELIX.App.Services;

/// <summary>A soma dos <b>bens</b> — quantidade vezes o preço unitário; sem preço, vale <c>1</c> por unidade.</summary>
public static class SomaDeBens
{
    /// <summary>
    /// Empty input gives 0. Example: (10, 2.5) and (3, null) sum to 25 + 3 = 28.
    /// </summary>
    public static decimal CustoDeclaravel(IEnumerable<(decimal Quantidade, decimal? PrecoUnit)> bens)
    {
        decimal soma = 0m;
        foreach (var (quantidade, preco) in bens)
            soma += quantidade * (preco ?? 1m);
        return soma;
    }
}
