/*
 * Immutable record pairing an integer month count with a decimal amount, compared by value.
 */
namespace BRABELIX.Contracts;

public sealed record FatiaDeAporte(int Meses, decimal Valor);
