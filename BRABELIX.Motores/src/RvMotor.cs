using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Motor RvMotor (M02). Depende apenas de BRABELIX.Contracts.
/// Apuração mensal de Bolsa: comum 15%, day trade 20%, com compensação de prejuízos.
/// </summary>
public sealed class RvMotor : IMotorRV
{
    /// <summary>
    /// Every modality other than swing is charged 20%.
    /// </summary>
    public static decimal AliquotaDe(M02Modalidade modalidade) =>
        modalidade == M02Modalidade.swing ? 0.15m : 0.20m;

    public ResultadoRV Apurar(CenarioRV c)
    {
        decimal aliquota = AliquotaDe(c.Modalidade);

        // Isenção: APENAS Mercado Normal E STOCK + até R$ 20.000,00 de vendas
        // NO MÊS. Day trade nunca é isento.
        bool isento = c.Modalidade == M02Modalidade.swing
            && c.AtivoTipo == M02AtivoTipo.acao
            && c.VolumeVendasSwingMes <= 20_000m;
        decimal irrfDedutivel = c.IrrfRetido + c.IrrfAcumulado;
        if (isento)
        {
            // In an exempt month, a loss still adds to the accumulated balance, while a gain
            // leaves the balance untouched.
            var preco = c.Resultado < 0m ? c.ValorPrejuizoAcumulado + c.Resultado : c.ValorPrejuizoAcumulado;
            // In exempt months the last slot returns all withheld tax, since nothing is owed.
            return new ResultadoRV(0m, 0m, true, preco, 0m, irrfDedutivel);
        }

        // Prejuízo acumulado só reduz a base quando a flag de compensação é Sim.
        decimal compensacao = c.PrejuizoAcumulado == M02PrejuizoAcumulado.mesma_modalidade
            ? Math.Abs(c.ValorPrejuizoAcumulado)
            : 0m;

        // The accumulated loss is taken as an absolute value, so a balance stored as negative
        // still reduces the base.
        decimal baseCalculo = Math.Max(0m, c.Resultado - compensacao);
        decimal impostoDevido = baseCalculo * aliquota;
        decimal compensacaoUsada = Math.Min(compensacao, Math.Max(0m, c.Resultado));

        // With the compensation used added back, a balance stored as negative moves toward zero:
        // -300 plus a gain of 1000 ends at 0.
        decimal novoPrejuizo = c.Resultado < 0m
            ? c.ValorPrejuizoAcumulado + c.Resultado
            : c.ValorPrejuizoAcumulado + compensacaoUsada;

        // Soma TODO o retido (antecipado + acumulado); o que exceder o devido é devolvido
        // em linha própria.
        var retido = c.IrrfRetido + c.IrrfAcumulado;
        // Example with 150 owed and 200 withheld: 0 to pay and 50 returned; only one of the two is
        // ever positive.
        var irPagar = Math.Max(0m, impostoDevido - retido);
        var irDeRetorno = Math.Max(0m, retido - impostoDevido);

        return new ResultadoRV(baseCalculo, impostoDevido, false, novoPrejuizo, irPagar, irDeRetorno);
    }

    /// <summary>
    /// Abatimento do IRRF do mês contra o imposto DEVIDO (comum + day trade), em duas
    /// etapas: primeiro com o IRRF do day trade (do mês e de meses anteriores), depois,
    /// sobre o que sobrar, com o da Lei 11.033/2004. Valores negativos contam como zero.
    /// </summary>
    public static IrrfDoMes AbaterIrrfDoMes(
        decimal impostoComum,
        decimal impostoDayTrade,
        decimal irDayTradeNoMes,
        decimal irDayTradeAnteriores,
        decimal irLei11033NoMes,
        decimal irLei11033Anteriores)
    {
        // Negative inputs become zero before summing, so the remaining figures are never negative.
        var devido = Math.Max(0m, impostoComum) + Math.Max(0m, impostoDayTrade);
        var irrfDayTrade = Math.Max(0m, irDayTradeNoMes) + Math.Max(0m, irDayTradeAnteriores);
        var irrfLei11033 = Math.Max(0m, irLei11033NoMes) + Math.Max(0m, irLei11033Anteriores);

        var abatidoDayTrade = Math.Min(devido, irrfDayTrade);
        // Lei 11.033 withholding only reaches what the day-trade withholding left, which fixes the
        // order of the two steps.
        var abatidoLei11033 = Math.Min(devido - abatidoDayTrade, irrfLei11033);

        // The last two values are the leftover withholding of each kind that this month's tax did
        // not absorb.
        return new IrrfDoMes(impostoComum, impostoDayTrade, devido, irDayTradeNoMes,
            irDayTradeAnteriores, irLei11033NoMes, irLei11033Anteriores, abatidoDayTrade,
            abatidoLei11033, devido - abatidoDayTrade - abatidoLei11033,
            irrfDayTrade - abatidoDayTrade, irrfLei11033 - abatidoLei11033);
    }
}
