/*
 * Immutable record pairing a Rota string with a Nome string, with value equality.
 */
namespace BRABELIX.App.Services;

public sealed record TipoDeArquivo(string Rota, string Nome);
