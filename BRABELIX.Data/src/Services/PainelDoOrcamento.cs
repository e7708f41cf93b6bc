/*
 * Holds budgeted and uncapped lines with their totals, deriving the leftover amount and the spent
 * percentage from them.
 */
namespace BRABELIX.Data.Services;

public sealed record PainelDoOrcamento(
    IReadOnlyList<LinhaOrcamento> Orcadas,
    IReadOnlyList<LinhaOrcamento> SemTeto,
    decimal Orcado,
    decimal Gasto,
    decimal GastoSemTeto,
    int CategoriasSemTetoComGasto)
{
    /// <summary>
    /// Goes negative when Gasto exceeds Orcado, e.g. 200 budgeted and 250 spent gives -50.
    /// </summary>
    public decimal Sobra => Orcado - Gasto;

    /// <summary>
    /// Gives 0 when Orcado is zero or negative, avoiding division by zero; e.g. 150 spent of 200
    /// gives 75.
    /// </summary>
    public decimal Percentual => Orcado > 0 ? Math.Round(Gasto / Orcado * 100, 0) : 0;
}
