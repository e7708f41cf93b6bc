/*
 * Immutable positional record carrying a LancamentoId, its Parcelas and three decimal amounts.
 */
namespace BRABELIX.Data.Services;

/// <summary>
/// Generated equality compares Parcelas by list reference, not element by element.
/// </summary>
public sealed record BaixaPeloExtrato(
    long LancamentoId,
    IReadOnlyList<int> Parcelas,
    decimal ValorPago,
    decimal ValorDeFace,
    decimal Desconto);
