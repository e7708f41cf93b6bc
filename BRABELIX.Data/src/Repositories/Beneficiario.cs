/*
 * Immutable positional record holding one row of the beneficiario table.
 */
namespace BRABELIX.Data.Repositories;
public sealed record Beneficiario(long Id, string Nome, string? Documento, string Tipo, string? OrigemObrigacao, string? CategoriaFicha, string CriadoEm);
