/*
 * A headless test opens the tax-tables screen and checks that Series holds three rows, matched by
 * exact name and value or start date.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.tabelas-fiscais: the tax tables in force.</summary>
public class TabelasFiscaisTests
{
    [AvaloniaFact]
    public void Mostra_as_aliquotas_de_rv_e_a_tabela_progressiva_vigente()
    {
        var vm = new BaseDoTeste().Abrir<TabelasFiscaisViewModel>("tela.tabelas-fiscais");

        // The matches use exact display strings, so changing a series name or its formatting
        // breaks these assertions.
        Assert.Contains(vm.Series, s => s.Nome == "Alíquota RV — operação comum" && s.Valor == "15%");
        Assert.Contains(vm.Series, s => s.Nome == "Isenção mensal — ações, operação comum" && s.Valor == "R$ 20.000,00");
        Assert.Contains(vm.Series, s => s.Nome == "IRPF — tabela progressiva mensal" && s.Vigencia == "desde 01/05/2025");
    }
}
