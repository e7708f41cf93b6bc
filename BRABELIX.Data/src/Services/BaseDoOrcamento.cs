namespace BRABELIX.Data.Services;

/// <summary>O que está pago, no acumulado, para cada categoria que pode receber orçamento.</summary>
public sealed record GastoDaCategoriaNaBase(
    long CategoriaId,
    string Categoria,
    IReadOnlyList<decimal> PorMes,
    decimal? JaOrcado,
    string? CobertaPor)
{
    /// <summary>Em quantos desses meses o gasto foi diferente de zero — a densidade.</summary>
    public int MesesComGasto => PorMes.Count(v => v > 0m);

    /// <summary>Aconteceu em um mês só.</summary>
    public bool Pontual => MesesComGasto == 1;
}

/// <summary>De onde o orçamento se monta: o realizado do mês-de-caixa, dos últimos <c>Meses</c> meses corridos.</summary>
public sealed record BaseDoOrcamento(
    int Meses,
    string Desde,
    string Ate,
    int MesesComGasto,
    decimal SemCategoria,
    int LancamentosSemCategoria,
    decimal Arquivadas,
    IReadOnlyList<GastoDaCategoriaNaBase> Categorias)
{
    /// <summary>Mínimo para montar. Com menos, qualquer ponto da janela conta como o rateio de um mês inteiro.</summary>
    public const int MinimoDeMeses = 2;

    /// <summary>
    /// Building needs at least MinimoDeMeses (2) months with spending in the window, counted over
    /// the whole base rather than per category. With 1 month, DaParaMontar is false; with 2 or more
    /// it is true, even if most categories appear in only one of them.
    /// </summary>
    public bool DaParaMontar => MesesComGasto >= MinimoDeMeses;
}

/// <summary>O que <see cref="OrcamentoService.GravarDaBase"/> gravou de fato depois da cobertura.</summary>
public sealed record GravacaoDoOrcamento(
    int Categorias,
    int MesesGravados,
    int MesesPreservados);
