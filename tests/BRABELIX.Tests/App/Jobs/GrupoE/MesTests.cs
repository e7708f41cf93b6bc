using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.o-mes, tela.resumo-do-mes and tela.kakeibo: the month by category and by kakeibo group.</summary>
public class MesTests
{
    private static BaseDoTeste DoisMeses()
    {
        var b = new BaseDoTeste();
        // Last month: in 6.000, out 2.000 + 100 = 2.100. This month: in 6.000, out 2.000 + 500 +
        // 300 = 2.800.
        b.Lancar(1, 6000m, "salário", meses: 1);
        b.Lancar(2, -2000m, "aluguel", meses: 1);
        b.Lancar(3, -100m, "cinema, shows e ingressos", meses: 1);
        b.Lancar(1, 6000m, "salário");
        b.Lancar(1, -2000m, "aluguel");
        b.Lancar(1, -500m, "supermercado");
        b.Lancar(1, -300m, "cinema, shows e ingressos");
        return b;
    }

    [AvaloniaFact]
    public void O_mes_mostra_entradas_saidas_e_resultado_e_anda_entre_os_meses()
    {
        var vm = DoisMeses().Abrir<OMesViewModel>("tela.o-mes");
        var r = Assert.IsType<ResumoDoMesViewModel>(vm.TelaDaAba);
        Assert.Equal("6.000,00", r.Entradas);
        Assert.Equal("2.800,00", r.Saidas);
        // 6.000 − 2.800 = +3.200. Going back a month gives 6.000 − 2.100 = +3.900.
        Assert.Equal("+3.200,00", r.Resultado);

        vm.MesAnteriorCommand.Execute(null);
        Assert.Equal("2.100,00", r.Saidas);
        Assert.Equal("+3.900,00", r.Resultado);
    }

    [AvaloniaFact]
    public void Resumo_do_mes_poe_as_maiores_categorias_e_compara_com_o_normal()
    {
        var vm = DoisMeses().Abrir<OMesViewModel>("tela.resumo-do-mes");
        var r = Assert.IsType<ResumoDoMesViewModel>(vm.TelaDaAba);
        // Categories come largest first: 2.000, 500, 300.
        Assert.Equal(new[] { "aluguel", "supermercado", "cinema, shows e ingressos" }, r.Categorias.Select(c => c.Nome));
        Assert.Equal("2.000,00", r.Categorias[0].Valor);
        Assert.Contains("2.100,00", r.Normal);
        // 2.800 against last month's 2.100 is 700 more, 33%.
        Assert.Contains("33% a mais", r.Normal);
    }

    [AvaloniaFact]
    public void Kakeibo_separa_o_gasto_do_mes_pelos_grupos()
    {
        var vm = DoisMeses().Abrir<OMesViewModel>("tela.kakeibo");
        var k = Assert.IsType<KakeiboViewModel>(vm.TelaDaAba);
        var grupos = k.Grupos.ToDictionary(g => g.F.Grupo, g => g.F.Valor);
        // Survival is rent plus supermarket: 2.000 + 500. Culture is the 300 of cinema. An empty
        // group still appears, with 0.
        Assert.Equal(2500m, grupos["sobrevivencia"]);
        Assert.Equal(300m, grupos["cultura"]);
        Assert.Equal(0m, grupos["opcional"]);
    }
}
