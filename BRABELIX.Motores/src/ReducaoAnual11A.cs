using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Redução anual do imposto (art. 11-A). PURA.
/// Vigente a partir de 2026. Sobre o rendimento anual: redução integral até R$ 60.000,
/// decrescente até R$ 88.200, nula acima disso; nunca maior que o próprio imposto.
/// </summary>
public static class ReducaoAnual11A
{
    /// <summary>A redução vale a partir do ano de 2026.</summary>
    public static bool Vigente(Competencia c) => c.Ano >= 2026;

    /// <summary>
    /// Returns zero before 2026 and above 88,200; the result is never above the tax itself, so tax
    /// after the reduction cannot go negative.
    /// </summary>
    public static decimal Reduzir(decimal rendimentoAnual, decimal imposto, Competencia c)
    {
        if (!Vigente(c)) return 0m;
        if (rendimentoAnual <= 60000m)
            return Math.Min(2694.15m, imposto);                           // zona total
        if (rendimentoAnual <= 88200m)
            return Math.Min(Round2(8429.73m - 0.095575m * rendimentoAnual), imposto);
        return 0m;
    }

    /// <summary>Arredonda para centavos. Arredonda de 0,5 para cima (AwayFromZero) — o .NET padrão (MidpointRounding.ToEven) arredonda 0,5 para o PAR mais próximo.</summary>
    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
