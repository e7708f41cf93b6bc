/*
 * Runs each tax engine on one or two scenarios and checks the computed figures. Every engine is
 * created fresh, and its Apurar takes a single Cenario record. The record's positional arguments
 * are enums from BRABELIX.Contracts plus amounts, while named optional arguments add values such
 * as tax already paid, withholding or days held. No state is shared between calls.
 */
using BRABELIX.Contracts;
using BRABELIX.Motores;
using Xunit;

namespace BRABELIX.Tests.Motores;

/// <summary>Um cenário por motor, conferido à mão pelas regras fiscais.</summary>
public class MotoresTests
{
    [Fact]
    public void IrpfmNaRampaCobraAAliquotaLinearMenosOJaPago()
    {
        // 900 mil: 10% × (900 − 600)/(1.200 − 600) = 5% → 45.000, menos 20.000 já pagos.
        var r = new IrpfmMotor().Apurar(new CenarioIrpfm(900_000m, M01RendimentoExcluido.nenhum, 0m,
            M01Pgbl.nao, M01Dividendo.nao, M01Exterior.nao, false, ImpostoJaPago: 20_000m));
        Assert.True(r.Sujeito);
        Assert.Equal(0.05m, r.Aliquota);
        Assert.Equal(25_000m, r.Imposto);

        // Abaixo do gatilho o IRRF dos dividendos volta inteiro ao ajuste.
        var abaixo = new IrpfmMotor().Apurar(new CenarioIrpfm(500_000m, M01RendimentoExcluido.nenhum, 0m,
            M01Pgbl.nao, M01Dividendo.acima_50k_por_PJ, M01Exterior.nao, false, IrrfDividendo: 3_000m));
        Assert.False(abaixo.Sujeito);
        Assert.Equal(-3_000m, abaixo.ResultadoParaAjuste);
    }

    [Fact]
    public void RvDoMesCompensaOPrejuizoAcumuladoEAbateOIrrf()
    {
        // Swing de ações com 50 mil vendidos: 10.000 de lucro − 3.000 de prejuízo = 7.000 × 15%.
        var r = new RvMotor().Apurar(new CenarioRV(M02Modalidade.swing, 50_000m, 10_000m,
            M02PrejuizoAcumulado.mesma_modalidade, -3_000m, false, M02AtivoTipo.acao, IrrfRetido: 2.50m));
        Assert.False(r.Isento);
        Assert.Equal(7_000m, r.BasePorBalde);
        Assert.Equal(1_050m, r.Imposto);
        Assert.Equal(1_047.50m, r.ImpostoAPagar);
        Assert.Equal(0m, r.PrejuizoAcumuladoFinal);

        // Mês isento (vendas até 20 mil) com prejuízo: o prejuízo se soma ao saldo.
        var isento = new RvMotor().Apurar(new CenarioRV(M02Modalidade.swing, 15_000m, -1_000m,
            M02PrejuizoAcumulado.mesma_modalidade, -3_000m, true, M02AtivoTipo.acao));
        Assert.True(isento.Isento);
        Assert.Equal(-4_000m, isento.PrejuizoAcumuladoFinal);
    }

    [Fact]
    public void GcapDeImovelAplicaOFatorDeReducaoFr2()
    {
        // Compra 03/2010, venda 03/2020: 120 meses de FR2 = 1/1,0035^120 → 65.752,88; 15% = 9.862,93.
        var r = new GcapMotor().Apurar(new CenarioGcap(M03TipoBem.imovel, new DateOnly(2010, 3, 15), 100_000m,
            M03Isencao.nenhuma, M03Pagamento.a_vista, M03Origem.compra, new DateOnly(2020, 3, 15)));
        Assert.False(r.Isento);
        Assert.Equal(65_752.88m, Math.Round(r.GanhoReduzido, 2));
        Assert.Equal(9_862.93m, Math.Round(r.Imposto, 2));
        Assert.Equal(0.15m, r.Faixa);

        // Bem que não é imóvel não tem redutor.
        var movel = new GcapMotor().Apurar(new CenarioGcap(M03TipoBem.movel, new DateOnly(2010, 3, 15), 100_000m,
            M03Isencao.nenhuma, M03Pagamento.a_vista, M03Origem.compra, new DateOnly(2020, 3, 15)));
        Assert.Equal(15_000m, movel.Imposto);
    }

    [Fact]
    public void ComeCotasSemestralEResgateComCreditoDoJaPago()
    {
        // Longo prazo: 15% do rendimento do semestre, 1.000,05 → 150,0075 → 150,01.
        var semestral = new ComeCotasMotor().Apurar(new CenarioComeCotas(M04ClassePrazo.LP, M04TipoFundo.aberto,
            M04Evento.come_cotas_mai_nov, false, M04EdicaoAporte.nenhuma, RendimentoSemestre: 1_000.05m));
        Assert.Equal(150.01m, semestral.Imposto);

        // Resgate com 400 dias: 17,5% de 2.000 = 350, menos 150 de come-cotas já pago.
        var resgate = new ComeCotasMotor().Apurar(new CenarioComeCotas(M04ClassePrazo.LP, M04TipoFundo.aberto,
            M04Evento.resgate_total, false, M04EdicaoAporte.nenhuma, RendimentoSemestre: 2_000m,
            DiasPermanencia: 400, ComeCotasPagoAcumulado: 150m));
        Assert.Equal(150m, resgate.Credito);
        Assert.Equal(200m, resgate.Imposto);

        // A resgate_total scenario with no DiasPermanencia and no RendimentoSemestre is refused
        // with ArgumentException instead of producing a figure.
        Assert.Throws<ArgumentException>(() => new ComeCotasMotor().Apurar(new CenarioComeCotas(M04ClassePrazo.LP,
            M04TipoFundo.aberto, M04Evento.resgate_total, false, M04EdicaoAporte.nenhuma, ComeCotasPagoAcumulado: 0m)));
    }

    [Fact]
    public void ExteriorAnualCompensaAPerdaEDeduzOImpostoPagoLaFora()
    {
        // 1.000 × 5,00 − 200 × 5,00 = 4.000; menos 300 de perda = 3.700 × 15% = 555; menos 100 pagos lá.
        var r = new ExteriorMotor().Apurar(new CenarioExterior(M05Estrutura.aplicacao_direta,
            M05CustodiaConta.remunerada, M05Evento.realizacao, M05PaisTratado.sem_tratado, M05ImpostoEstrangeiro.zero, 0m,
            Aplicacoes: [new AplicacaoExterior(1_000m, 5.00m, "2025-06-10", 100m), new AplicacaoExterior(-200m, 5.00m, "2025-08-01")],
            PerdaAcumuladaAnterior: 300m));
        Assert.Equal(3_700m, r.GanhoBrl);
        Assert.Equal(100m, r.Credito);
        Assert.Equal(455m, r.Imposto);
        Assert.Equal(0m, r.PerdaACompensar);
    }

    [Fact]
    public void CarneLeaoDe2026UsaOSimplificadoEAReducaoMensal()
    {
        // 6.000 − 607,20 (25% de 2.428,80) = 5.392,80 → 27,5% − 908,73 = 574,29;
        // redução 978,62 − 0,133145 × 6.000 = 179,75 → 394,54.
        var r = new CarneMotor().Apurar(new CenarioCarne(M08Fonte.aluguel, M08NumImoveis.um, false,
            M08PaisTratado.nao_aplicavel, 6_000m, 0m, Competencia: new Competencia(2026, 1)));
        Assert.Equal(5_392.80m, r.BaseLiquida);
        Assert.Equal(574.29m, r.ImpostoTabela);
        Assert.Equal(179.75m, r.Reducao);
        Assert.Equal(394.54m, r.Imposto);
    }

    [Fact]
    public void DaaDe2026EscolheOModeloDeMenorImpostoComARedução11A()
    {
        // Completo: 70.000 − 7.000 = 63.000 → 6.420,24; simplificado: 70.000 − 14.000 = 56.000 → 4.495,24.
        // Redução do art. 11-A: 8.429,73 − 0,095575 × 70.000 = 1.739,48 nos dois.
        var r = new DaaMotor().Apurar(new CenarioDaa(2026, 70_000m, 7_000m, 0, 0m, 0m, 0m, 6_000m));
        Assert.Equal("simplificado", r.Modelo);
        Assert.Equal(1_739.48m, r.Reducao11A);
        Assert.Equal(2_755.76m, r.ImpostoDevido);
        Assert.Equal(-3_244.24m, r.SaldoDaa);
        Assert.NotNull(r.Irpfm);
        Assert.False(r.Irpfm!.Sujeito);
        Assert.Equal(-3_244.24m, r.SaldoFinal);
    }

    [Fact]
    public void DarfPagoAMenorEmAtrasoPedeComplementoComMora()
    {
        // Calculated 1,000 against 600 paid leaves 400 to complement. The late competency sets
        // TemMora.
        var r = new DarfMotor().Apurar(new CenarioDarf(M13CalculadoVsPago.pago_menor, M13Competencia.atrasada,
            M13Codigo.rv_6015, 1_000m, 600m));
        Assert.Equal(M13Classificacao.a_complementar, r.Classificacao);
        Assert.Equal(400m, r.Diferenca);
        Assert.True(r.TemMora);

        // Nothing paid is classified as nao_pago, and with a current competency there is no mora.
        var naoPago = new DarfMotor().Apurar(new CenarioDarf(M13CalculadoVsPago.nao_pago, M13Competencia.corrente,
            M13Codigo.rv_6015, 1_000m, 0m));
        Assert.Equal(M13Classificacao.nao_pago, naoPago.Classificacao);
        Assert.False(naoPago.TemMora);
    }

    [Fact]
    public void CriptoNacionalAcimaDe35MilPagaGanhoDeCapital()
    {
        // 50.000 vendidos com custo 30.000: 20.000 × 15% = 3.000, DARF 4600.
        var r = new CriptoMotor().Apurar(new CenarioCripto(M07Custodia.nacional, M07Operacao.venda, 50_000m,
            M07TipoAtivo.bitcoin, false, 30_000m));
        Assert.False(r.Isento);
        Assert.Equal(20_000m, r.Ganho);
        Assert.Equal(3_000m, r.Imposto);
        Assert.True(r.GeraDarf4600);

        // Sales of exactly 35,000 are still exempt, so the limit is inclusive.
        var isento = new CriptoMotor().Apurar(new CenarioCripto(M07Custodia.nacional, M07Operacao.venda, 35_000m,
            M07TipoAtivo.bitcoin, false, 30_000m));
        Assert.True(isento.Isento);
        Assert.Equal(0m, isento.Imposto);
    }

    [Fact]
    public void PrevidenciaVgblRegressivaTributaSoORendimentoPeloPrazo()
    {
        // VGBL: base = 150.000 − 100.000; mais de 120 meses → 10%.
        var r = new PrevidenciaMotor().Apurar(new CenarioPrevidencia(M06TipoPlano.VGBL, M06Regime.regressivo,
            M06Evento.resgate, M06TempoAcumulacao.mais_10a, M06PgblDeducao.nao_aplicavel, 150_000m, 100_000m,
            MesesAcumulacao: 130));
        Assert.Equal(50_000m, r.Base);
        Assert.Equal(0.10m, r.Aliquota);
        Assert.Equal(5_000m, r.Imposto);

        // PGBL no progressivo: o valor inteiro, 15% na fonte.
        var pgbl = new PrevidenciaMotor().Apurar(new CenarioPrevidencia(M06TipoPlano.PGBL, M06Regime.progressivo,
            M06Evento.resgate, M06TempoAcumulacao.menos_2a, M06PgblDeducao.nao_aplicavel, 10_000m, 8_000m));
        Assert.Equal(1_500m, pgbl.Imposto);
    }
}
