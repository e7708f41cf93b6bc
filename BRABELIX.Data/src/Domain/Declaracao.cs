namespace BRABELIX.Data.Domain;

/// <summary>
/// Declaração anual de uma unidade declaratória.
///
/// <para><c>Ano</c> é o ANO-CALENDÁRIO declarado.</para>
/// </summary>
public sealed record Declaracao(
    long Id,
    long UnidadeDeclaratoriaId,
    int Ano,
    string? Forma,
    string ArranjoConjugal,
    string Estado,
    string? EntregueEm,
    string CriadoEm)
{
    /// <summary>Declaração nova, em branco. A forma fica nula até o
    /// projetista escolher.</summary>
    public static Declaracao Nova(
        long unidadeDeclaratoriaId,
        int ano,
        string arranjoConjugal = "solteiro") =>
        new(Id: 0L,
            UnidadeDeclaratoriaId: unidadeDeclaratoriaId,
            Ano: ano,
            Forma: null,
            ArranjoConjugal: arranjoConjugal,
            Estado: "rascunho",
            EntregueEm: null,
            CriadoEm: "");

    /// <summary>Marca como entregue na data informada.</summary>
    public Declaracao Entregar(string entregueEmIso) =>
        this with { Estado = "entregue", EntregueEm = entregueEmIso };

    /// <summary>
    /// True only for the exact text that Entregar writes, compared case-sensitively. A declaration
    /// made by Nova starts as "rascunho" and stays false until Entregar is called.
    /// </summary>
    public bool FoiEntregue => Estado == "entregue";
}
