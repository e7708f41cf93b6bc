/*
 * Declares two immutable positional records with value-based equality.
 */
using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;

public sealed record PessoaDoOrcamento(long Id, string Nome, bool Juridica);

/// <summary>
/// Both month bounds are nullable, so an entry may carry no month range.
/// </summary>
public sealed record CategoriaSemDono(
    long CategoriaId,
    string Categoria,
    int Tetos,
    string? PrimeiroMes,
    string? UltimoMes);
