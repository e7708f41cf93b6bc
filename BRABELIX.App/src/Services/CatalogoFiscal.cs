namespace BRABELIX.App.Services;

/// <summary>Um parâmetro fiscal com a sua vigência e a fonte legal.</summary>
public sealed record SerieFiscal(
    string Nome,
    string Valor,          // ex.: "15%", "R$ 20.000,00"
    string VigenciaDe,     // ISO
    string? VigenciaAte,
    string Fonte,          // ex.: "Lei 11.033/2004 art. 1º"
    string AtualizadoEm);  // "de fábrica" ou a origem do pacote

/// <summary>
/// O CATÁLOGO fiscal do builtin: as séries vigentes com vigência, de fábrica. O servidor pode
/// confirmar ou divergir destes valores (ParametrosFiscaisService); esta classe não consulta rede.
/// </summary>
public static class CatalogoFiscal
{
    /// <summary>
    /// Shown as the factory version and kept apart from VersaoDoServidor, which comes from the
    /// signed payload.
    /// </summary>
    public const string Versao = "2025.1-builtin";

    /// <summary>
    /// Divergencias matches on Nome plus VigenciaDe, so the two progressive-table entries that
    /// share a name stay distinct only through their start dates.
    /// </summary>
    public static IReadOnlyList<SerieFiscal> Series { get; } =
    [
        new("Alíquota RV — swing trade", "15%",
            "2005-01-01", null, "Lei 11.033/2004 art. 2º", "de fábrica"),
        new("Alíquota RV — day-trade / FII", "20%",
            "2005-01-01", null, "Lei 11.033/2004 art. 2º", "de fábrica"),
        new("Isenção mensal — ações swing", "R$ 20.000,00",
            "2005-01-01", null, "Lei 11.033/2004 art. 3º I", "de fábrica"),
        new("Piso de recolhimento — DARF", "R$ 10,00",
            "1996-01-01", null, "Lei 9.430/1996 art. 68 caput", "de fábrica"),
        // As duas vigências da tabela progressiva mensal e a redução mensal do imposto.
        new("IRPF — tabela progressiva mensal", "vigência 2024",
            "2024-02-01", "2025-04-30", "Lei 11.482/2007, art. 1º, XI (MP 1.206/2024 → Lei 14.848/2024)", "de fábrica"),
        new("IRPF — tabela progressiva mensal", "vigência 2025",
            "2025-05-01", null, "Lei 11.482/2007, art. 1º, XII (MP 1.294/2025 → Lei 15.191/2025)", "de fábrica"),
        new("IRPF — redução mensal do imposto (rendimentos até R$ 5.000,00, decrescente até R$ 7.350,00)", "vigência 2026",
            "2026-01-01", null, "Lei 9.250/1995, art. 3º-A (Lei 15.270/2025)", "de fábrica"),
    ];
}
