namespace BRABELIX.Contracts;

/// <summary>
/// Resultado do cálculo do IRPFM, com <c>Antecipacao6A</c> e <c>ResultadoParaAjuste</c>.
/// </summary>
public sealed record ResultadoIrpfm(
    decimal Base,
    decimal Aliquota,
    decimal Imposto,
    bool Sujeito,
    decimal Antecipacao6A = 0,
    decimal ResultadoParaAjuste = 0);
