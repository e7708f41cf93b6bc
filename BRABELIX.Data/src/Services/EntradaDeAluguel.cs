/*
 * Immutable positional record with value equality; only ContaId, InicioIso and FimIso are declared
 * nullable.
 */
namespace BRABELIX.Data.Services;

public sealed record EntradaDeAluguel(
    string Ticker,
    long? ContaId,
    string Lado,
    decimal Quantidade,
    string? InicioIso,
    string? FimIso,
    decimal Taxa,
    decimal RemuneracaoBruta,
    decimal IrFonte,
    decimal Custos);
