using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.relatorios and tela.relatorios.fluxo: the management report and the cash flow, done and due, for a chosen period.</summary>
public class RelatoriosTests
{
    /// <summary>
    /// Loading runs in the background. Poll up to 100 × 50 ms, then fail if still not ready.
    /// </summary>
    private static async Task Esperar(Func<bool> pronto)
    {
        for (var i = 0; i < 100 && !pronto(); i++) await Task.Delay(50);
        Assert.True(pronto());
    }

    [AvaloniaFact]
    public async Task Relatorio_do_periodo_escolhido()
    {
        var b = new BaseDoTeste();
        b.Lancar(1, 5000m, "salário", meses: 2);
        b.Lancar(2, -1000m, "aluguel", meses: 2);
        b.Lancar(1, 6000m, "salário", meses: 1);
        b.Lancar(2, -1500m, "aluguel", meses: 1);
        var vm = b.Abrir<RelatoriosViewModel>("tela.relatorios");

        var mes = DateTime.Today.AddMonths(-1);
        vm.De = mes.ToString("MM/yyyy");
        vm.Ate = mes.ToString("MM/yyyy");
        // A month typed as MM/yyyy is kept as yyyy-MM.
        Assert.Equal(mes.ToString("yyyy-MM"), vm.De);
        vm.RecarregarCommand.Execute(null);
        // Only last month counts: 6.000 and 1.500, not the 5.000 and 1.000 of the month before.
        await Esperar(() => vm.ReceitaFmt.Contains("6.000,00"));
        Assert.Contains("1.500,00", vm.DespesaFmt);
    }

    [AvaloniaFact]
    public async Task Fluxo_de_caixa_mostra_o_que_vence_nos_proximos_meses()
    {
        var b = new BaseDoTeste();
        b.Lancar(1, 6000m, "salário");
        // Day 10 of next month exists in any month.
        var proximo = DateTime.Today.AddMonths(1).ToString("yyyy-MM") + "-10";
        var prev = new PrevistoRepository(b.Conn);
        prev.Inserir(Previsto.Novo("pagar", b.Conta, proximo, -300m, "Escola"));
        prev.Inserir(Previsto.Novo("receber", b.Conta, proximo, 250m, "Devolução"));

        var vm = b.Abrir<RelatoriosViewModel>("tela.relatorios.fluxo");
        vm.PeriodoCommand.Execute(RelatoriosViewModel.AtalhoDosProximos);
        // The shortcut gives four months starting with the current one. Row 0 holds this month's
        // salary, and row 1 holds the next month's amounts due.
        await Esperar(() => vm.Fluxo.Count == 4);
        Assert.Contains("6.000,00", vm.Fluxo[0].ReceitaFmt);
        var devido = vm.Fluxo[1].PrevistoFmt;
        Assert.Contains("a pagar R$", devido);
        Assert.Contains("300,00", devido);
        Assert.Contains("a receber R$", devido);
        Assert.Contains("250,00", devido);
    }
}
