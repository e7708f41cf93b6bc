using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.daa: the annual adjustment from the year's data (a recorded carnê-leão month) and the owner's corrections.</summary>
public class DaaTests
{
    [AvaloniaFact]
    public void Carne_gravado_entra_nos_tributaveis_e_o_ajuste_da_o_saldo_a_restituir()
    {
        var b = new BaseDoTeste();
        CarneTests.AnaComServicoEmNovembro(b);
        CarneTests.GravarNovembro(b);

        var vm = b.Abrir<DaaViewModel>("tela.daa");
        vm.AnoTxt = "2026";
        vm.Carregar();
        Assert.Equal("Ana Souza", vm.DeQuemEscolhido?.Nome);
        Assert.Equal(8000m, vm.Itens.Single(i => i.Campo == AjusteAnualService.RendTrib).Item.Lido);
        Assert.Equal("0,00", vm.DevidoFmt);                // within the annual exemption

        vm.Itens.Single(i => i.Campo == AjusteAnualService.RendTrib).AjusteTxt = "120.000,00";
        vm.Itens.Single(i => i.Campo == AjusteAnualService.Irrf).AjusteTxt = "20.000,00";
        vm.AjustarEApurarCommand.Execute(null);
        Assert.Equal("", vm.Motivo);
        Assert.Equal("17.244,24", vm.DevidoFmt);           // simplified: (120.000 − 17.640) × 27,5% − 10.904,76
        Assert.Equal("2.755,76 a restituir", vm.SaldoDaaFmt);
    }
}
