using BRABELIX.Contracts;
namespace BRABELIX.Motores;
/// <summary>
/// Redução mensal do imposto (vigente desde 2026): até R$ 5.000,00/mês abate o imposto
/// até R$ 312,89; de R$ 5.000,01 a R$ 7.350,00 o abatimento cai linearmente até zero.
/// Competência anterior a 2026: não há redução.
/// </summary>
public static class ReducaoMensal3A
{
    public static bool Vigente(Competencia c) => c.Ano >= 2026;

    public static decimal Reduzir(decimal rendimento, decimal imposto, Competencia c)
    {
        if (!Vigente(c)) return 0m;
        // Up to 5000 the reduction is 312.89, limited by the tax, so it never exceeds the tax
        // owed.
        if (rendimento <= 5_000.00m) return Math.Min(312.89m, imposto);
        if (rendimento <= 7_350.00m)
        {
            // R$ 978,62 − 0,133145 × rendimento.
            var literal = Round2(978.62m - (133145m / 1_000_000m) * rendimento);
            return Math.Min(literal, imposto);
        }
        return 0m;
    }

    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
