/*
 * Checks the static tables and rules the engines use. These are the monthly progressive table
 * chosen by competency, the regressive fixed-income rate by days held, the monthly and annual 2026
 * reductions, the DARF due-date calendar with bank-closed days, and late-payment fines and
 * interest. The interest uses a SELIC lookup passed in as a function.
 */
using BRABELIX.Contracts;
using BRABELIX.Motores;
using Xunit;

namespace BRABELIX.Tests.Motores;

/// <summary>As tabelas e regras sobre as quais os motores se apoiam.</summary>
public class RegrasFiscaisTests
{
    [Fact]
    public void TabelaProgressivaMensalPelaVigenciaDaCompetencia()
    {
        // 3,000 × 15% = 450 − 394.16 = 55.84, and 5,000 × 27.5% = 1,375 − 896 = 479.
        Assert.Equal(55.84m, TabelaProgressivaMensal.Imposto(3_000m, new Competencia(2025, 5)));   // 15% − 394,16
        Assert.Equal(479.00m, TabelaProgressivaMensal.Imposto(5_000m, new Competencia(2024, 3)));  // 27,5% − 896,00
        Assert.Equal(0m, TabelaProgressivaMensal.Imposto(2_428.80m, new Competencia(2026, 1)));
        // 2023: 4 meses de 1.903,98 e 8 de 2.112,00.
        Assert.Equal(24_511.92m, TabelaProgressivaMensal.TetoAnualPrimeiraFaixa(2023));
        // A competency older than any table in force throws instead of falling back to another
        // table.
        Assert.Throws<ArgumentOutOfRangeException>(() => TabelaProgressivaMensal.Imposto(1_000m, new Competencia(2006, 12)));
    }

    [Fact]
    public void TabelaRegressivaDaRendaFixaPorDias()
    {
        // Band edges are inclusive at the top: 180 days is still 22.5%, 181 starts 20%, and 720 is
        // still 17.5%.
        Assert.Equal(0.225m, TabelaRegressivaRf.Aliquota(180));
        Assert.Equal(0.20m, TabelaRegressivaRf.Aliquota(181));
        Assert.Equal(0.20m, TabelaRegressivaRf.Aliquota(360));
        Assert.Equal(0.175m, TabelaRegressivaRf.Aliquota(720));
        Assert.Equal(0.15m, TabelaRegressivaRf.Aliquota(721));
    }

    [Fact]
    public void ReducoesDe2026MensalEAnual()
    {
        var jan26 = new Competencia(2026, 1);
        // Before 2026 the monthly reduction is zero. Income above the upper limit also gets zero,
        // as 7,350.01 shows.
        Assert.Equal(0m, ReducaoMensal3A.Reduzir(5_000m, 400m, new Competencia(2025, 12)));
        Assert.Equal(312.89m, ReducaoMensal3A.Reduzir(5_000m, 400m, jan26));
        Assert.Equal(100m, ReducaoMensal3A.Reduzir(4_000m, 100m, jan26));      // nunca maior que o imposto
        Assert.Equal(46.61m, ReducaoMensal3A.Reduzir(7_000m, 400m, jan26));    // 978,62 − 932,015
        Assert.Equal(0m, ReducaoMensal3A.Reduzir(7_350.01m, 400m, jan26));

        // 8,429.73 − 0.095575 × 70,000 = 8,429.73 − 6,690.25 = 1,739.48. Income of 88,200.01 and
        // any pre-2026 competency give zero.
        Assert.Equal(2_694.15m, ReducaoAnual11A.Reduzir(60_000m, 5_000m, jan26));
        Assert.Equal(1_739.48m, ReducaoAnual11A.Reduzir(70_000m, 5_000m, jan26));
        Assert.Equal(0m, ReducaoAnual11A.Reduzir(88_200.01m, 5_000m, jan26));
        Assert.Equal(0m, ReducaoAnual11A.Reduzir(60_000m, 5_000m, new Competencia(2025, 12)));
    }

    [Fact]
    public void CalendarioFiscalVencimentoEDiaSemBanco()
    {
        Assert.Equal(new DateOnly(2026, 4, 5), CalendarioFiscal.DomingoDePascoa(2026));
        // This due date is a business day at month end. The next case shows a due date that falls
        // on a Sunday being moved back to the previous business day.
        Assert.Equal(new DateOnly(2026, 1, 30), CalendarioFiscal.VencimentoDoDarf(2025, 12));
        // 31/05/2026 é domingo: recua para sexta, 29.
        Assert.Equal(new DateOnly(2026, 5, 29), CalendarioFiscal.VencimentoDoDarf(2026, 4));
        // 31/12/2025 vence, mas o banco não abre: paga-se até 30/12.
        var dez = CalendarioFiscal.VencimentoDoDarf(2025, 11);
        Assert.Equal(new DateOnly(2025, 12, 31), dez);
        // PagueAte moves a due date on which banks do not open to the day before, and
        // AvisoDoVencimentoEmDiaSemBanco returns a warning for such a date.
        Assert.Equal(new DateOnly(2025, 12, 30), CalendarioFiscal.PagueAte(dez));
        Assert.NotNull(CalendarioFiscal.AvisoDoVencimentoEmDiaSemBanco(dez));
        Assert.Equal("segunda-feira de Carnaval", CalendarioFiscal.PontoFacultativoOuMunicipal(new DateOnly(2026, 2, 16)));
    }

    [Fact]
    public void MoraDeDarfMultaComTetoESelicSimples()
    {
        // Rates exist for two months only and every other month gives null, which drives the
        // missing-month case below.
        decimal? Selic(int ano, int mes) => (ano, mes) switch { (2026, 2) => 1.00m, (2026, 3) => 0.90m, _ => null };

        // 75 dias: 0,33% × 75 = 24,75% → teto de 20%; juros 1,00 + 0,90 + 1% do mês do pagamento.
        var r = MoraDeDarf.Calcular(1_000m, new DateOnly(2026, 1, 30), new DateOnly(2026, 4, 15), Selic);
        Assert.Equal(75, r.Dias);
        Assert.Equal(200.00m, r.Multa);
        Assert.Equal(2.90m, r.JurosPct);
        // The interest is 1.00 + 0.90 + 1 for the payment month = 2.90%, and 2.90% of 1,000 =
        // 29.00.
        Assert.Equal(29.00m, r.Juros);

        // Pago no mês do vencimento: multa de 10 dias, sem juros.
        var mesmoMes = MoraDeDarf.Calcular(1_000m, new DateOnly(2026, 3, 10), new DateOnly(2026, 3, 20), Selic);
        // 10 days × 0.33% = 3.3% of 1,000 = 33.00. A payment in the due month adds no interest.
        Assert.Equal(33.00m, mesmoMes.Multa);
        Assert.Equal(0m, mesmoMes.Juros);

        // Selic de abril não cadastrada: a multa fica, os juros não saem.
        var falta = MoraDeDarf.Calcular(1_000m, new DateOnly(2026, 3, 31), new DateOnly(2026, 5, 5), Selic);
        // With a month's rate missing, Juros is null rather than estimated, and MesQueFalta names
        // that month as MM/yyyy.
        Assert.Null(falta.Juros);
        Assert.False(falta.JurosEstimados);
        Assert.Equal("04/2026", falta.MesQueFalta);
    }
}
