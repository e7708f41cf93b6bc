/*
 * Immutable positional record; AluguelId is its only nullable member, and DataIso is a string.
 */
namespace BRABELIX.Data.Services;

public sealed record EntradaDoTomador(
    long? AluguelId,
    string Tipo,
    string DataIso,
    decimal Quantidade,
    decimal Preco,
    decimal Custos,
    decimal Irrf);
