using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Services;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.metas: a goal with its horizon, the monthly amount it asks for, and how far it is.</summary>
public class MetasTests
{
    [AvaloniaFact]
    public void Meta_nova_com_prazo_horizonte_e_quanto_pede_por_mes()
    {
        var b = new BaseDoTeste();
        b.Lancar(1, 5000m, "salário", meses: 1);
        b.Lancar(2, -2000m, "aluguel", meses: 1);
        var vm = b.Abrir<MetasViewModel>("tela.metas");
        Assert.True(vm.Vazio);

        vm.CriarCommand.Execute(null);
        Assert.Equal("Dê um nome à meta.", vm.Resultado);

        vm.Nome = "Viagem";
        vm.Objetivo = "viagem";
        vm.Tipo = "etiqueta";
        vm.Alvo = "12.000,00";
        // A date already past is refused, and no goal is created.
        vm.DataAlvo = DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy");
        vm.CriarCommand.Execute(null);
        Assert.Contains("já passou", vm.Resultado);
        Assert.True(vm.Vazio);

        // Day 28 of the same month next year is twelve months away: 12.000 / 12 = 1.000 a month.
        // Day 28 exists in every month.
        vm.DataAlvo = new DateTime(DateTime.Today.Year + 1, DateTime.Today.Month, 28).ToString("dd/MM/yyyy");
        vm.CriarCommand.Execute(null);
        Assert.StartsWith("Meta «Viagem» criada", vm.Resultado);
        var meta = Assert.Single(vm.Metas);
        Assert.Equal("curto", meta.Meta.Horizonte);
        // Progress is 0 because nothing carries the goal's tag yet.
        Assert.Equal(0m, meta.Progresso);
        Assert.Contains("faltam 12 meses", meta.PlanoFmt);
        Assert.Contains("1.000,00/mês", meta.PlanoFmt);
    }

    [AvaloniaFact]
    public void Meta_da_independencia_acompanha_o_patrimonio_e_so_uma_pode()
    {
        var b = new BaseDoTeste();
        b.Lancar(1, 25000m, "salário", meses: 1);
        var vm = b.Abrir<MetasViewModel>("tela.metas");

        vm.Nome = "Independência";
        vm.Objetivo = "reserva";
        // The horizon is suggested from the objective: reserva gives short.
        Assert.Equal("curto", vm.Horizonte);
        // Changing one's mind: the horizon follows the objective while it is still the suggested one.
        vm.Objetivo = "aposentadoria";
        Assert.Equal("longo", vm.Horizonte);
        vm.Tipo = "medida";
        vm.Alvo = "100.000,00";
        vm.CriarCommand.Execute(null);
        var meta = Assert.Single(vm.Metas);
        // A "medida" goal tracks the whole patrimony: 25.000 of 100.000 is 25%.
        Assert.Equal(25000m, meta.Progresso);
        Assert.Equal("25%", meta.PercentualFmt);

        vm.Nome = "Outra";
        vm.Objetivo = "aposentadoria";
        vm.Tipo = "medida";
        vm.Alvo = "50.000,00";
        vm.CriarCommand.Execute(null);
        // A second goal of that kind is refused, and the first stays alone.
        Assert.StartsWith("Só uma meta acompanha o patrimônio inteiro", vm.Resultado);
        Assert.Single(vm.Metas);
    }

    [Fact]
    public void Ritmo_de_um_centavo_por_mes_nao_chega_ao_alvo_e_nao_derruba_o_plano()
    {
        // At 0,01 a month the target is never reached. The plan comes back with no month count or
        // estimated month, instead of failing.
        var plano = CalculoDoPlanoDaMeta.Calcular(100_000m, 0.06m, 0m, 6, "2030-12-31", "2026-12-10");

        Assert.Equal((0.01m, (int?)null, (string?)null, SituacaoDaMeta.FalhaRealista),
            (plano.RitmoMensal, plano.MesesParaChegar, plano.CompetenciaEstimada, plano.Situacao));
    }
}
