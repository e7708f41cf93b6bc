/*
 * Holds one category's budget line, where spending is negative: the ceiling grows by the
 * carried-over surplus in the budget's own sign, and the slack and the percent used are derived
 * from that ceiling.
 */
namespace BRABELIX.Data.Services;

/// <summary>Uma linha do orçamento por categoria: o orçado, o realizado e o que sobra do teto.</summary>
public sealed record LinhaOrcamento(long CategoriaId, string Categoria, decimal Orcado, decimal Realizado)
{
    public decimal Desvio => Realizado - Orcado;

    public bool LevaSobra { get; init; }

    public decimal SobraTrazida { get; init; }

    public decimal Disponivel => Orcado < 0m ? Orcado - SobraTrazida : Orcado + SobraTrazida;

    public decimal Folga => Disponivel < 0m
        ? Math.Abs(Disponivel) - Math.Abs(Realizado)
        : Realizado - Disponivel;

    public bool TemTeto { get; init; } = true;

    public decimal Gasto => Math.Max(0m, -Realizado);

    /// <summary>
    /// Example: Orcado -500 and SobraTrazida 100 give Disponivel -600, and Realizado -450 gives
    /// Gasto 450, Folga 150 and 75 percent used.
    /// </summary>
    public decimal PercentualUsado => Disponivel < 0m ? Math.Round(Gasto / -Disponivel * 100m, 0) : 0m;

    public IReadOnlyList<long?> Donos { get; init; } = Array.Empty<long?>();

    public string DeQuem { get; init; } = "";
}
