/*
 * Registers crypto buys and sales in national custody through the list screen, then reads the
 * position, the asset detail and the month's sales. Operar fills the operation form and runs the
 * register command. A sale larger than the holding gets a warning instead of being recorded. The
 * later checks use the figures left by the two buys and the one accepted sale.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.cripto-lista and tela.cripto: two crypto assets bought, one partly sold; the
/// position by custody, the asset's detail and the month's sales.</summary>
public class CriptoTests
{
    private static void Operar(CriptoListaViewModel vm, string tipo, string simbolo, string data, string qtde, string preco)
    {
        vm.NovoTipo = tipo; vm.NovoSimbolo = simbolo; vm.NovaData = data; vm.NovaQtde = qtde; vm.NovoPreco = preco;
        vm.RegistrarOperacaoCommand.Execute(null);
    }

    [AvaloniaFact]
    public void Compras_e_venda_de_cripto_levam_a_posicao_e_as_vendas_do_mes()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<CriptoListaViewModel>("tela.cripto-lista");
        vm.CustodiaOp = vm.Custodias.First(c => c.Codigo == "nacional");
        Operar(vm, "compra", "BTC", "01/11/2026", "0,01", "500.000,00");
        Operar(vm, "compra", "ETH", "03/11/2026", "1", "18.000,00");
        // Only 0,01 was bought, so selling 0,02 exceeds the custody.
        Operar(vm, "venda", "BTC", "07/12/2026", "0,02", "560.000,00");
        Assert.StartsWith("Você está vendendo 0,02 BTC e a custódia", vm.ResultadoRegistro);
        Operar(vm, "venda", "BTC", "07/12/2026", "0,004", "560.000,00");
        Assert.StartsWith("Venda de 0,004 BTC registrada em 07/12/2026", vm.ResultadoRegistro);

        var btc = vm.Linhas.Single(l => l.Simbolo == "BTC");
        Assert.Equal(("0,006", "500.000,00"), (btc.QuantidadeFmt, btc.PrecoMedioFmt));
        Assert.Equal("1", vm.Linhas.Single(l => l.Simbolo == "ETH").QuantidadeFmt);

        var detalhe = b.Abrir<CriptoViewModel>("tela.cripto", new ItemSelecionado("cripto_ativo", btc.Id, "BTC"));
        // The cost is 0,006 × 500.000,00 = 3.000,00.
        Assert.Equal(("0,006", "3.000,00"), (detalhe.QuantidadeFmt, detalhe.CustoFmt));

        var apuracao = b.Abrir<ApuracaoCriptoViewModel>("tela.apuracao-cripto");
        apuracao.Apurar(2026, 12);
        // The gain is 0,004 × (560.000 − 500.000) = 240,00. The thermometer shows the month's
        // sales, 0,004 × 560.000 = 2.240,00.
        Assert.Equal("240,00", apuracao.GanhoTotalFmt);
        Assert.Contains("2.240,00", apuracao.TermometroTxt);
    }
}
