using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.financiamento: the SAC and PRICE schedules of one loan, and the loan contracted with
/// its instalments.</summary>
public class FinanciamentoTests
{
    [AvaloniaFact]
    public void Sac_amortiza_igual_e_price_paga_prestacao_igual_e_o_contrato_gera_as_parcelas()
    {
        var b = new BaseDoTeste();
        b.Conta("Corrente", "corrente");
        var vm = b.Abrir<FinanciamentoViewModel>("tela.financiamento");
        vm.PrincipalTxt = "12.000,00"; vm.TaxaMensalTxt = "1,00"; vm.PrazoTxt = "12";

        vm.SistemaEscolhido = "SAC";
        vm.GerarCommand.Execute(null);
        Assert.Equal(12, vm.Parcelas.Count);
        Assert.Equal(("1.120,00", "120,00", "1.000,00"), (vm.Parcelas[0].ValorFmt, vm.Parcelas[0].JurosFmt, vm.Parcelas[0].AmortizacaoFmt));
        Assert.Equal(("1.010,00", "0,00"), (vm.Parcelas[^1].ValorFmt, vm.Parcelas[^1].SaldoDevedorFmt));

        vm.SistemaEscolhido = "PRICE";
        vm.GerarCommand.Execute(null);
        // The last instalment takes the cents the rounding left.
        Assert.All(vm.Parcelas.SkipLast(1), p => Assert.Equal("1.066,19", p.ValorFmt));
        Assert.Equal(("120,00", "946,19"), (vm.Parcelas[0].JurosFmt, vm.Parcelas[0].AmortizacaoFmt));
        Assert.Equal("0,00", vm.Parcelas[^1].SaldoDevedorFmt);

        vm.EmpDescricao = "Empréstimo pessoal"; vm.EmpDataInicio = "10/01/2027";
        vm.ContratarCommand.Execute(null);
        Assert.Equal("Escolha a CONTA PAGADORA — é dela que as parcelas vão sair.", vm.Resultado);
        vm.ContaPagadoraEscolhida = 0;
        vm.ContratarCommand.Execute(null);
        Assert.StartsWith("Empréstimo «Empréstimo pessoal» contratado: 12 parcelas", vm.Resultado);
        var contrato = Assert.Single(vm.Emprestimos);
        Assert.Equal(("12.000,00", 12), (contrato.SaldoFmt, contrato.ParcelasAbertas));
    }
}
