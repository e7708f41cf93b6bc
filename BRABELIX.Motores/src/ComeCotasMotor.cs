using BRABELIX.Contracts;
namespace BRABELIX.Motores;
/// <summary>Motor ComeCotasMotor (M04). Depende apenas de BRABELIX.Contracts.</summary>
public sealed class ComeCotasMotor : IMotorComeCotas
{
    /// <summary>
    /// Apura o come-cotas. Na periódica, o débito incide sobre o RENDIMENTO do semestre
    /// (15% no longo prazo, 20% no curto prazo). No resgate, a alíquota depende dos dias
    /// de permanência e o come-cotas já pago é creditado.
    /// </summary>
    public ResultadoComeCotas Apurar(CenarioComeCotas c)
    {
        // Long-term funds use 15%; any other term class falls to the 20% rate, both for the
        // periodic charge.
        decimal aliquota = c.ClassePrazo == M04ClassePrazo.LP ? 0.15m : 0.20m;
        var yield = c.RendimentoSemestre;
        // Investment entities owe no periodic charge, so the debit is zero for them whatever the
        // yield.
        bool incide = c.TipoFundo != M04TipoFundo.entidade_investimento;
        if (c.Evento == M04Evento.come_cotas_mai_nov)
        {
            // Rounded to cents, half away from zero: a yield of 1000.05 at 15% gives 150.0075,
            // which becomes 150.01.
            var deb = incide ? Math.Round(yield * aliquota, 2, MidpointRounding.AwayFromZero) : 0m;
            return new ResultadoComeCotas(deb, 0m, 0m, deb);
        }
        // Sem o prazo de permanência não há como escolher a alíquota do resgate.
        if (c.DiasPermanencia is not int dias)
        {
            throw new ArgumentException(
                "Resgate sem PRAZO DE PERMANÊNCIA. A alíquota do resgate é a da tabela "
                + "regressiva do art. 1º da Lei 11.033/2004, escolhida pelos dias desde a "
                + "APLICAÇÃO — sem o prazo, a resposta seria o piso da antecipação, que é "
                + "exatamente o defeito que a U92 matou.", nameof(CenarioComeCotas.DiasPermanencia));
        }

        // Short-term funds use 22.5% up to 180 days and 20% after; long-term funds take the
        // regressive table.
        decimal aliqResgate = c.ClassePrazo == M04ClassePrazo.LP
            ? TabelaRegressivaRf.Aliquota(dias)
            : dias <= 180 ? 0.225m : 0.20m;
        // Ausência do crédito não é zero creditado presumido.
        if (c.ComeCotasPagoAcumulado is not decimal pagoAcumulado)
        {
            throw new ArgumentException(
                "Resgate sem o COME-COTAS PAGO ACUMULADO da aplicação. O crédito "
                + "anti-dupla é a soma dos débitos semestrais efetivamente ocorridos "
                + "(Lei 14.754/2023, art. 17, §2º, II) — re-derivá-lo do rendimento final "
                + "creditaria errado sempre que houve reversão. Informe a soma (0 se "
                + "nunca houve periódica).", nameof(CenarioComeCotas.ComeCotasPagoAcumulado));
        }
        decimal creditoAlimenta = pagoAcumulado;
        // When the gain reversed, the redemption base is zero, so only the credit is reported and
        // no debit arises.
        var rendimentoResgate = c.GanhoReverteu ? 0m : c.RendimentoSemestre;
        // The credit is subtracted after rounding and the debit is floored at zero: yield 1000 at
        // 15% with 200 already paid gives 0, not -50.
        var debitoBruto = Math.Max(0m,
            decimal.Round(rendimentoResgate * aliqResgate, 2, MidpointRounding.AwayFromZero) - creditoAlimenta);
        return new ResultadoComeCotas(creditoAlimenta, rendimentoResgate, creditoAlimenta, debitoBruto);
    }
}
