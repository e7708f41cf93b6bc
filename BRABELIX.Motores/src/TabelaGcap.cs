namespace BRABELIX.Motores;

/// <summary>
/// Tabela progressiva do Ganho de Capital de uso GERAL: alíquotas de 15% a 22,5%
/// por faixa de ganho.
/// </summary>
internal static class TabelaGcap
{
    private static readonly decimal[] Limites = [5_000_000m, 10_000_000m, 30_000_000m];
    /// <summary>
    /// Aliquotas has one more entry than Limites; the last rate applies to gains above 30,000,000.
    /// </summary>
    private static readonly decimal[] Aliquotas = [0.15m, 0.175m, 0.20m, 0.225m];

    internal static decimal Imposto(decimal ganho)
    {
        decimal imposto = 0, anterior = 0;
        for (int i = 0; i < Limites.Length; i++)
        {
            if (ganho > Limites[i])
            {
                // Each rate taxes only its own slice: a gain of 6,000,000 gives 750,000 + 175,000
                // = 925,000.
                imposto += (Limites[i] - anterior) * Aliquotas[i];
                anterior = Limites[i];
            }
            else return imposto + (ganho - anterior) * Aliquotas[i];
        }
        return imposto + (ganho - anterior) * Aliquotas[^1];
    }

    // Faixa de MAIOR aliquota em que o ganho esta, sem a progressividade.
    internal static decimal AliquotaTopo(decimal ganho)
    {
        for (int i = 0; i < Limites.Length; i++)
            if (ganho <= Limites[i]) return Aliquotas[i];
        return Aliquotas[^1];
    }
}
