using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.orcamento: a ceiling per category and month, against what was spent.</summary>
public class OrcamentoTests
{
    [AvaloniaFact]
    public void Teto_da_categoria_contra_o_gasto_do_mes()
    {
        var b = new BaseDoTeste();
        b.Lancar(1, 5000m, "salário");
        b.Lancar(1, -450m, "supermercado");
        b.Lancar(2, -100m, "farmácia");

        var mes = b.Abrir<OMesViewModel>("tela.orcamento");
        var vm = Assert.IsType<OrcamentoViewModel>(mes.TelaDaAba);
        Assert.True(vm.Vazio);
        var mercado = vm.Linhas.Single(l => l.Categoria == "supermercado");
        Assert.False(mercado.TemTeto);

        // A ceiling that isn't a number is refused. The message names the category, and the budget
        // stays empty.
        mercado.TetoDigitado = "quatrocentos";
        vm.GravarTetoCommand.Execute(mercado);
        Assert.StartsWith("«supermercado»:", vm.ResultadoOrcado);
        Assert.True(vm.Vazio);

        mercado.TetoDigitado = "400,00";
        vm.GravarTetoCommand.Execute(mercado);
        Assert.Contains("teto de 400,00", vm.ResultadoOrcado);
        mercado = vm.Linhas.Single(l => l.Categoria == "supermercado");
        Assert.True(mercado.TemTeto);
        Assert.Equal("450,00", mercado.RealizadoFmt);
        Assert.True(mercado.Estourou);
        // Only the category with a ceiling enters the panel: 400 budgeted, 450 spent.
        Assert.Equal(400m, vm.Painel.Orcado);
        Assert.Equal(450m, vm.Painel.Gasto);
        // The pharmacy's 100 has no ceiling, so it is counted outside the budget.
        Assert.Contains("100,00", vm.ForaDoOrcadoFmt);
    }
}
