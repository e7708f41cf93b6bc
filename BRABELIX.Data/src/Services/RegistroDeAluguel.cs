/*
 * Immutable record pairing a bool with nullable text; Id may be omitted and then defaults to null.
 */
namespace BRABELIX.Data.Services;

public sealed record RegistroDeAluguel(bool Gravou, string? Frase, long? Id = null);
