/*
 * Two headless tests check rules that the variable-income assessment and the DARF screen depend
 * on. In the first, a month of stock sales within the monthly exemption yields a profit but no
 * DARF. In the second, a DARF below the minimum is carried into the next one with the same code.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>The rules tela.apuracao-rv and tela.darf rest on: the R$ 20 mil exemption and the R$ 10 DARF floor.</summary>
public class RegrasDoDarfEDaRvTests
{
    [AvaloniaFact]
    public void Vendas_de_acoes_ate_20_mil_no_mes_sao_isentas()
    {
        var b = new BaseDoTeste();
        // 1.000 shares are bought at 15 and sold at 19 in May, a 4.000,00 profit on 19.000,00 of
        // sales, which is within the 20 mil exemption.
        b.Conn.Execute("""
            INSERT INTO ativo(ticker,classe,criado_em) VALUES('PETR4','acao','2025-01-01');
            INSERT INTO operacao(ativo_id,tipo,data,quantidade,preco_unitario,criado_em) VALUES
             (1,'compra','2025-05-05','1000','15','2025-01-01'), (1,'venda','2025-05-26','1000','19','2025-01-01');
            """);
        var vm = b.Abrir<ApuracaoRvViewModel>("tela.apuracao-rv");
        vm.Ano = 2025; vm.Mes = 5;
        vm.ApurarCommand.Execute(null);
        Assert.Equal("4.000,00", vm.ResultadoFmt);
        Assert.True(vm.SituacaoIsento);
        Assert.Equal("0,00", vm.DarfDevidoFmt);
    }

    [AvaloniaFact]
    public void Darf_abaixo_de_10_reais_nao_se_recolhe_e_soma_ao_proximo_do_mesmo_codigo()
    {
        var b = new BaseDoTeste();
        var gerador = new GeradorDeDarf(b.Conn);
        // July's 6,00 is under the 10-real floor, and August's 100,00 is above it.
        gerador.Gerar(M13Codigo.rv_6015, 2025, 7, 6m, null, 6m);
        gerador.Gerar(M13Codigo.rv_6015, 2025, 8, 100m, null, 100m);

        var vm = b.Abrir<DarfViewModel>("tela.darf");
        var julho = vm.Darfs.Single(d => d.Competencia == "2025-07");
        var agosto = vm.Darfs.Single(d => d.Competencia == "2025-08");
        // July is marked as summed into another DARF, and August's total to pay is 100 + 6 = 106.
        Assert.True(julho.SomadoEmOutro);
        Assert.Equal(106m, agosto.D.TotalARecolher);
    }
}
