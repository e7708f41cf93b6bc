using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// IRPFM — imposto mínimo sobre altas rendas (art. 16-A). PURA: entrada → saída.
/// Alíquota crescente de 0 a 10% entre R$ 600 mil e R$ 1,2 milhão de renda anual.
/// </summary>
public sealed class IrpfmMotor : IMotorIrpfm
{
    // Gatilho anual, teto da rampa e alíquota máxima.
    private const decimal LimiteGatilho = 600_000m;
    private const decimal TetoRampa = 1_200_000m;
    private const decimal AliquotaMax = 0.10m;

    /// <summary>
    /// Below the trigger, no minimum applies and dividend withholding is returned as a credit (a
    /// negative adjustment).
    /// </summary>
    public ResultadoIrpfm Apurar(CenarioIrpfm c)
    {
        // ---- Etapa 1: renda bruta anual, com o resultado rural positivo ----
        decimal ruralPos;
        // A positive rural result with no value throws instead of being assumed zero.
        if (!c.RuralPositivo) ruralPos = 0m;
        else if (c.ValorRural is { } vr) ruralPos = vr;
        else throw new ArgumentException(
            "Resultado rural POSITIVO sem o VALOR. O art. 16-A da Lei 15.270/2025 soma o resultado rural " +
            "no GATILHO e na BASE — sem o valor, o mínimo sairia de um fato que ninguém informou.", nameof(c.ValorRural));
        // The trigger includes excluded income, but the taxable base below leaves it out.
        decimal rba = c.RendaBrutaAnual + c.ValorExcluido + ruralPos;

        // ---- Etapa 2: gatilho ----
        if (rba <= LimiteGatilho)
        {
            // Não se aplica o IRPFM: o IRRF sobre dividendos volta inteiro ao ajuste.
            decimal dividendoSE = c.Dividendo != M01Dividendo.nao ? (c.IrrfDividendo ?? 0m) : 0m;
            return new ResultadoIrpfm(0m, 0m, 0m, false, dividendoSE, -dividendoSE);
        }

        decimal bgIrpfm = c.RendaBrutaAnual + ruralPos;
        // The rate is linear between the two limits: 900,000 gives 5%, so 45,000 is assessed.
        decimal aliq = bgIrpfm <= LimiteGatilho ? 0m
            : bgIrpfm >= TetoRampa ? AliquotaMax
            : AliquotaMax * (bgIrpfm - LimiteGatilho) / (TetoRampa - LimiteGatilho);

        // ---- Etapa 3: cálculo ----
        decimal apurado = bgIrpfm * aliq;

        // ---- Etapa 4: impostos a compensar ----
        decimal irrfPago = c.ImpostoJaPago;
        decimal dividendo;
        if (c.Dividendo != M01Dividendo.nao)
        {
            // Dividend withholding is required whenever dividends are flagged, even if the amount
            // is zero.
            if (c.IrrfDividendo is not { } irrfDiv) throw new ArgumentException(
                "Dividendo recebido sem o IRRF RETIDO. O §5º do art. 16-A deduz do mínimo (depois do piso do §3º/§4º) " +
                "o imposto retido na distribuição (art. 6º-A) — sem o valor, a dedução sairia de uma classe, não do fato.",
                nameof(c.IrrfDividendo));
            dividendo = irrfDiv;
        }
        else
        {
            dividendo = 0m;
        }

        decimal creditoIrrfEfetivo = RedutorMotor.Total(c.DadosPjs, aliq);
        // Prior tax and the PJ credit are deducted first with a floor at zero; dividend
        // withholding is subtracted after that floor, so the result can be negative.
        decimal pagoAnualIrpfm = Math.Max(0m, apurado - irrfPago - creditoIrrfEfetivo);

        decimal resultadoParaAjuste = pagoAnualIrpfm - dividendo;
        return new ResultadoIrpfm(
            bgIrpfm,
            aliq,
            pagoAnualIrpfm,
            true,
            dividendo,
            resultadoParaAjuste);
    }
}
