using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Dividendos pagos por pessoa jurídica. PURA: entrada → saída.
/// Estoque anterior a 2026 não é tributado; lucros e receita do presumido acima do limite
/// mensal por PJ sofrem 10% sobre o valor mensal.
/// </summary>
public sealed class DividendoPJMotor : IMotorDividendoPJ
{
    // Limite mensal por pessoa jurídica pagadora.
    private const decimal LimiteMensalPorPj = 50_000m;

    /// <summary>
    /// Pre-2026 stock returns all zeros at once. Both output fields carry
    /// amounts: 10% of the whole monthly value, or the full excess value.
    /// </summary>
    public ResultadoDividendoPJ Apurar(CenarioDividendoPJ c)
    {
        decimal excedenteRenda = 0m;
        decimal irrf = 0m;
        bool retencaoNoMes = false;
        if (c.EstoquePre2026) return new ResultadoDividendoPJ(0m, 0m, false);
        bool redirecionado = c.Origem is M09Origem.dividendo_propria or M09Origem.PJ_presumido;
        // Só incide quando o valor mensal por PJ passa do limite.
        if (redirecionado)
        {
            // Only strictly above the limit: at 50,000 nothing is charged; at 60,000 the charge is
            // 6,000 on the full amount.
            if (c.ValorMensalPorPj > LimiteMensalPorPj)
            {
                irrf = 0.10m * c.ValorMensalPorPj;
                retencaoNoMes = true;
            }
        }
        else if (c.DistribuicaoVsPresumido == M09DistribuicaoVsPresumido.acima_presumido)
            excedenteRenda = c.ValorMensalPorPj;
        return new ResultadoDividendoPJ(irrf, excedenteRenda, retencaoNoMes);
    }
}
