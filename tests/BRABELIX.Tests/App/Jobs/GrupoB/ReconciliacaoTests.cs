/*
 * Imports an OFX into an account, opens reconciliation on it and compares the app's balance with a
 * typed statement balance. Text that is not a number only produces a message. A valid balance
 * shows the difference, and the adjustment brings the account to the statement figure.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.reconciliacao: an account checked against the statement's balance, and the difference registered.</summary>
public class ReconciliacaoTests
{
    [AvaloniaFact]
    public void A_diferenca_para_o_saldo_do_extrato_aparece_e_o_acerto_a_zera()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Itaú");
        ARevisarTests.ImportarOfx(b, conta, ARevisarTests.Ofx(null, ("20261105", "1200.00", "C1", "TED RECEBIDA"),
                                                                    ("20261110", "-150.00", "C2", "CONTA DE LUZ")));
        Assert.True(b.Nav.Abrir("tela.reconciliacao", null));
        var vm = Assert.IsType<ReconciliacaoViewModel>(b.Nav.TelaAtiva);
        vm.Ate = "30/11/2026";

        vm.SaldoExtrato = "mil reais";
        vm.ConferirCommand.Execute(null);
        Assert.False(string.IsNullOrEmpty(vm.Resultado));

        vm.SaldoExtrato = "1.000,00";
        vm.ConferirCommand.Execute(null);
        // The OFX gives 1.200,00 − 150,00 = 1.050,00, against 1.000,00 typed, which is a
        // difference of 50,00.
        Assert.Equal("1.050,00", vm.SaldoDoAppFmt.Replace("R$", "").Trim());
        Assert.Contains("50,00", vm.DiferencaFmt);

        vm.AcertarCommand.Execute(null);
        // The adjustment leaves the account at the statement's 1.000,00.
        Assert.Equal(1000m, b.Saldo(conta));
        Assert.Contains("0,00", vm.DiferencaFmt);
    }
}
