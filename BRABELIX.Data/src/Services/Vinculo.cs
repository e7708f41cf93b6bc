using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Vínculos formais: Titular ↔ Dependente com vigência e flag fiscal.
/// Aqui vive o estado corrente + período.
/// </summary>
public sealed record Vinculo(
    long Id,
    long DependenteId,
    long TitularId,
    string VigenteDe,
    string? VigenteAte,
    string? Motivo,
    long Fiscal = 1)
{
    /// <summary>
    /// Only exactly 1 counts as fiscal.
    /// </summary>
    public bool EhFiscal => Fiscal == 1;
    /// <summary>
    /// Ordinal comparison follows date order only for same-format ISO strings; both ends are
    /// inclusive, and a null end never expires.
    /// </summary>
    public bool VigenteEm(string dataIso) =>
        string.CompareOrdinal(VigenteDe, dataIso) <= 0
        && (VigenteAte is null || string.CompareOrdinal(dataIso, VigenteAte) <= 0);
}
