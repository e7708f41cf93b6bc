using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.projecao: the coming years from the base's own numbers and the return you give.</summary>
public class ProjecaoTests
{
    [AvaloniaFact]
    public void Projecao_parte_do_historico_e_pede_o_retorno()
    {
        var b = new BaseDoTeste();
        for (var m = 1; m <= 3; m++)
        {
            b.Lancar(1, 6000m, "salário", meses: m);
            b.Lancar(2, -4000m, "aluguel", meses: m);
        }
        var vm = b.Abrir<ProjecaoViewModel>("tela.projecao");
        // The expense field is the year's: twelve times the month's usual spending.
        Assert.Equal("48.000,00", vm.Despesa);
        Assert.Equal("2.000,00", vm.Aporte);

        vm.RecalcularCommand.Execute(null);
        Assert.StartsWith("Informe o retorno", vm.Resultado);
        Assert.False(vm.Calculou);

        vm.Retorno = "4,00";
        vm.TaxaRetirada = "4,00";
        vm.Horizonte = "10";
        vm.RecalcularCommand.Execute(null);
        Assert.True(vm.Calculou);
        Assert.Contains("1.200.000,00", vm.NumeroFireFmt);
        Assert.Equal(11, vm.Anos.Count);
    }
}
