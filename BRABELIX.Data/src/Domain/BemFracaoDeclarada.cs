namespace BRABELIX.Data.Domain;

/// <summary>
/// Fração de UM bem que ESTA declaração declara.
/// </summary>
public sealed record BemFracaoDeclarada(
    long Id,
    long BemId,
    long DeclaracaoId,
    decimal Fracao,
    string CriadoEm)
{
    /// <summary>
    /// The fracao is taken as given. Nothing here checks its range or its sum with other
    /// declarations.
    /// </summary>
    public static BemFracaoDeclarada Nova(long bemId, long declaracaoId, decimal fracao) =>
        new(Id: 0L,
            BemId: bemId,
            DeclaracaoId: declaracaoId,
            Fracao: fracao,
            CriadoEm: "");
}
