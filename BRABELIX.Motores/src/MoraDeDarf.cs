using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// MORA DO DARF — multa de mora + Selic SIMPLES.
/// PURA: vencimento, pagamento e a Selic mês a mês entram — sem I/O.
/// </summary>
public static class MoraDeDarf
{
    /// <summary>Multa: <c>0,33% ao dia</c>, teto de <c>20%</c>.</summary>
    public const decimal MultaPorDiaPct = 0.33m;
    public const decimal TetoDaMultaPct = 20.00m;
    /// <summary>Selic SIMPLES: 1% no mês do pagamento.</summary>
    public const decimal JurosDoMesDoPagamentoPct = 1.00m;

    /// <summary><paramref name="selicDoMes"/> = % da Selic do mês; null = não cadastrado.</summary>
    public static ResultadoMora Calcular(decimal baseDevida, DateOnly vencimento, DateOnly pagamento,
                                         Func<int, int, decimal?> selicDoMes)
    {
        // DayNumber differences count calendar days; no business-day adjustment is made.
        int dias = pagamento.DayNumber - vencimento.DayNumber;
        if (dias <= 0 || baseDevida <= 0m)
            return new ResultadoMora(dias, 0m, 0m, 0m, 0m, null);

        // 0,33% por dia de atraso, com teto de 20%.
        decimal multaPct = Math.Min(MultaPorDiaPct * dias, TetoDaMultaPct);
        decimal multa = Centavos(baseDevida * multaPct / 100m);

        decimal jurosPct = 0m;
        // Payment in the same month as the due date adds no interest, not even the 1%.
        if (pagamento.Year * 12 + pagamento.Month > vencimento.Year * 12 + vencimento.Month)
        {
            // Sums Selic from the month after the due date up to, but not including, the payment
            // month, then adds 1%. Example: due in March and paid in May gives April's rate + 1%.
            for (var m = new DateOnly(vencimento.Year, vencimento.Month, 1).AddMonths(1);
                 m < new DateOnly(pagamento.Year, pagamento.Month, 1);
                 m = m.AddMonths(1))
            {
                var selic = selicDoMes(m.Year, m.Month);
                // A missing month stops the calculation; the fine is kept, interest is null, and
                // the missing month is reported as MM/yyyy.
                if (selic is null)
                    return new ResultadoMora(dias, multaPct, multa, null, null, $"{m.Month:00}/{m.Year}");
                jurosPct += selic.Value;                      // Selic SIMPLES
            }
            jurosPct += JurosDoMesDoPagamentoPct;             // + 1% do mês do pagamento
        }
        return new ResultadoMora(dias, multaPct, multa, jurosPct, Centavos(baseDevida * jurosPct / 100m), null);
    }

    // Centavos do real, 0,5 para cima (AwayFromZero).
    private static decimal Centavos(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);
}
