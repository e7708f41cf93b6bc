/*
 * A headless test types a scenario into the IRPFM simulator and checks the rate, the minimum tax,
 * and the balance left after what was already paid.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.simulador: the IRPFM of a scenario typed on the screen.</summary>
public class SimuladorTests
{
    [AvaloniaFact]
    public void Renda_de_900_mil_da_aliquota_de_5pct_e_abate_o_ja_pago()
    {
        var vm = new BaseDoTeste().Abrir<SimuladorViewModel>("tela.simulador");

        // With no annual gross income typed, the command is refused and the reason goes to
        // MotivoApurar.
        vm.ApurarManualCommand.Execute(null);
        Assert.Equal("Informe a renda bruta anual.", vm.MotivoApurar);

        vm.RendaBrutaAnualTxt = "900.000,00";
        vm.ImpostoJaPagoTxt = "20.000,00";
        vm.ApurarManualCommand.Execute(null);
        Assert.Null(vm.MotivoApurar);
        Assert.Equal("5,0000%", vm.AliquotaFmt);
        // 5% of 900.000,00 is 45.000,00; subtracting the 20.000,00 already paid leaves 25.000,00
        // to pay.
        Assert.Equal("45.000,00", vm.MinimoBrutoFmt);
        Assert.Equal("25.000,00", vm.MinimoFmt);
        Assert.Equal("25.000,00 a pagar", vm.ResultadoAjusteFmt);
    }
}
