/*
 * Immutable positional record pairing two long ids with their names, plus FeitaEm text and an int
 * count.
 */
namespace BRABELIX.App.Services;

/// <summary>
/// Equality and hashing compare all six values by value.
/// </summary>
public sealed record JuncaoFeita(
    long Mantida, string NomeDaMantida,
    long Absorvida, string NomeDaAbsorvida,
    string FeitaEm, int Linhas);
