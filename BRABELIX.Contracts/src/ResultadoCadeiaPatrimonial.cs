/*
 * Immutable record holding ValorDeclaravel, ValorGerencial and a per-year snapshot count.
 */
namespace BRABELIX.Contracts;

public sealed record ResultadoCadeiaPatrimonial(
    decimal ValorDeclaravel, decimal ValorGerencial, int SnapshotsPorAno);
