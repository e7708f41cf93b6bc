using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>Uma posição com o seu preço de mercado — o que a aba Carteira mostra por linha: o ativo,
/// a posição, a cotação usada, o valor de mercado e o resultado não realizado.</summary>
/// <param name="Alerta">O porquê da falta de um preço, mostrado em linha no lugar dele; nulo, se o
/// preço está lá.</param>
public sealed record LinhaCarteira(
    Ativo Ativo,
    Posicao Posicao,
    CotacaoLocal? Cotacao,
    decimal? ValorMercado,
    decimal? Resultado,
    string? Alerta = null);

/// <summary>Os totais do rodapé da aba Carteira: o custo de todas as linhas, e o mercado e o
/// resultado das posições com preço; <see cref="SemCotacao"/> diz quantas posições ficaram de fora
/// por falta de preço.</summary>
public sealed record TotalDaCarteira(decimal Custo, decimal? Mercado, decimal? Resultado, int SemCotacao)
{
    /// <summary>
    /// When true, Mercado and Resultado add up only the priced positions.
    /// </summary>
    public bool Parcial => SemCotacao > 0;

    /// <summary>Totaliza as linhas. Se há linhas mas nenhuma posição aberta, mercado e resultado
    /// valem zero; se há posições mas nenhuma com preço, ficam nulos.</summary>
    public static TotalDaCarteira De(IReadOnlyCollection<LinhaCarteira> linhas)
    {
        // A position with zero quantity needs no price, so it never counts in SemCotacao. Custo
        // still adds every line.
        var porPreco = linhas.Where(l => l.Posicao.Quantidade != 0m).ToList();
        var comPreco = porPreco.Where(l => l.ValorMercado is not null).ToList();
        // True only when lines exist and all are closed: two closed lines give Mercado 0,
        // Resultado 0 and SemCotacao 0. An empty list leaves both totals null.
        var total = linhas.Count > 0 && porPreco.Count == 0;
        return new TotalDaCarteira(
            Custo: linhas.Sum(l => l.Posicao.CustoTotal),
            Mercado: total ? 0m : comPreco.Count > 0 ? comPreco.Sum(l => l.ValorMercado!.Value) : (decimal?)null,
            Resultado: total ? 0m : comPreco.Count > 0 ? comPreco.Sum(l => l.Resultado ?? 0m) : (decimal?)null,
            SemCotacao: porPreco.Count - comPreco.Count);
    }
}
