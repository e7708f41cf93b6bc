/*
 * Imports an OFX for November 2026 whose bank closing balance is 1050.00. It has two lines,
 * 1200.00 in and 150.00 out, so the computed balance at the cut date matches the bank's. The test
 * checks that an empty cut date is refused, that the account's row shows both balances and a zero
 * difference, and that sealing the row reports the reconciliation.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.implantacao: the accounts' balances at the cut date beside the bank's, to confirm with a seal.</summary>
public class ImplantacaoTests
{
    [AvaloniaFact]
    public void O_saldo_no_corte_bate_com_o_do_banco_e_a_conta_e_selada()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Itaú");
        ARevisarTests.ImportarOfx(b, conta, ARevisarTests.Ofx("1050.00", ("20261105", "1200.00", "I1", "TED RECEBIDA"),
                                                                         ("20261110", "-150.00", "I2", "CONTA DE LUZ")));
        var vm = b.Abrir<ImplantacaoViewModel>("tela.implantacao");

        // An empty cut date is refused with a message.
        vm.Corte = "";
        vm.ConferirCommand.Execute(null);
        Assert.Contains("Informe a data de corte", vm.Resultado);

        // At 30/11/2026 the account holds 1.200 - 150 = 1.050, equal to the statement's closing
        // balance, so the difference is zero.
        vm.Corte = "30/11/2026";
        vm.ConferirCommand.Execute(null);
        var linha = Assert.Single(vm.Contas, c => c.Conta == "Itaú");
        Assert.Contains("1.050,00", linha.SaldoNoCorteFmt);
        Assert.Contains("1.050,00", linha.SaldoDaInstituicaoFmt);
        Assert.Contains("0,00", linha.DiferencaFmt);

        // Sealing the row reports the account as reconciled up to the cut date.
        linha.SelarCommand.Execute(null);
        Assert.Contains("Conciliado até 30/11/2026", vm.Resultado);
    }
}
