namespace BRABELIX.Data.Services;

/// <summary>
/// Um lançamento de <c>/series/indices</c>, como chega para <see cref="FusaoSerieIndiceService.Fundir"/>:
/// a variação dos índices, a dos grupos oficiais do IPCA (com o peso) e os itens da árvore do IPCA.
/// Os números chegam como texto, lidos na cultura invariante pela fusão.
/// </summary>
public sealed record BlocoDeSeries(
    string Data,
    IReadOnlyList<LinhaDeSerie> Indices,
    IReadOnlyList<LinhaDeSerie> Grupos,
    IReadOnlyList<ItemDoIpcaPublicado>? Itens = null)
{
    public bool Vazio => Indices.Count == 0 && Grupos.Count == 0 && (Itens is null || Itens.Count == 0);
}

/// <summary>Uma observação de índice ou de grupo do IPCA: a chave, a competência (yyyy-MM), a variação e a fonte.</summary>
public sealed record LinhaDeSerie(string Chave, string Competencia, string Variacao, string Fonte, string? PesoOficial = null);

/// <summary>Um item da árvore do IPCA publicado: o código, o nome, a competência, a variação, o peso e a fonte.</summary>
public sealed record ItemDoIpcaPublicado(string Codigo, string Nome, string Competencia, string Variacao, string? PesoOficial, string Fonte);
