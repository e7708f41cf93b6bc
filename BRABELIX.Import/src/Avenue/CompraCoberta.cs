/*
 * Immutable positional record of id, date, type, quantity, USD and BRL amounts, and source.
 */
namespace BRABELIX.Import.Avenue;

public sealed record CompraCoberta(string Id, string Data, string Tipo, decimal Quantidade, decimal Usd, decimal Brl, string Fonte);
