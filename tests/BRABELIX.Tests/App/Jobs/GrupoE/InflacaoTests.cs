/*
 * A headless test computes personal inflation by weighting IPCA groups, served by a local stub
 * cloud, with the person's own spending. Series builds a year of monthly IPCA and group rows as
 * JSON, which is written where the stub serves it. The test fetches the series and renders the
 * screen in a window. With one month of spending, it checks that the screen explains why there is
 * no result and still shows the IPCA. It then adds a second month of spending, reopens the screen
 * and checks the weighted figure.
 */
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App;
using BRABELIX.App.ViewModels;
using BRABELIX.Nuvem.Stub;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.inflacao: your own inflation, the IPCA groups weighted by your spending.</summary>
public class InflacaoTests
{
    /// <summary>Twelve months of IPCA and its nine groups; only housing and food move, in one month each.</summary>
    private static string Series()
    {
        // Builds one series row; peso_oficial is set only for group rows.
        JsonObject Linha(string chave, DateTime mes, string variacao, string? peso = null)
        {
            var o = new JsonObject { ["chave"] = chave, ["competencia"] = mes.ToString("yyyy-MM"), ["variacao"] = variacao, ["fonte"] = "IBGE" };
            if (peso is not null) o["peso_oficial"] = peso;
            return o;
        }
        var indices = new JsonArray();
        var grupos = new JsonArray();
        // Months run from twelve months before the first of this month up to last month, oldest
        // first.
        var hoje = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        for (var i = 12; i >= 1; i--)
        {
            var mes = hoje.AddMonths(-i);
            // IPCA moves 2% two months ago, and housing moves 1% that same month with weight 0,15.
            // Food moves 4% last month with weight 0,22. The seven other groups stay at 0 with
            // 0,09 each, so the weights sum to 1.
            indices.Add(Linha("ipca", mes, i == 2 ? "0.02" : "0"));
            grupos.Add(Linha("habitacao", mes, i == 2 ? "0.01" : "0", "0.15"));
            grupos.Add(Linha("alimentacao_e_bebidas", mes, i == 1 ? "0.04" : "0", "0.22"));
            foreach (var g in new[] { "artigos_de_residencia", "vestuario", "transportes", "saude_e_cuidados_pessoais",
                                      "despesas_pessoais", "educacao", "comunicacao" })
                grupos.Add(Linha(g, mes, "0", "0.09"));
        }
        return new JsonObject { ["data"] = hoje.ToString("yyyy-MM-dd"), ["indices"] = indices, ["grupos"] = grupos, ["itens"] = new JsonArray() }.ToJsonString();
    }

    [AvaloniaFact]
    public async Task Inflacao_pessoal_pesa_os_grupos_pelo_seu_gasto()
    {
        var b = new BaseDoTeste();
        // At first, only last month has spending.
        b.Lancar(2, -1500m, "aluguel", meses: 1);
        b.Lancar(2, -500m, "supermercado", meses: 1);
        var dados = Path.Combine(Path.GetTempPath(), "brabelix-nuvem-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dados, "serie"));
        File.WriteAllText(Path.Combine(dados, "serie", "indices.json"), Series());
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(dados);
        var antes = Environment.GetEnvironmentVariable("BRABELIX_NUVEM_URL");
        Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", nuvem.Url);
        try
        {
            var vm = b.Abrir<InflacaoPessoalViewModel>("tela.inflacao");
            // Fetches the series from the stub, and UltimaAtualizacaoRespondeu records that it
            // answered.
            await vm.AtualizarSeriesAsync();
            Assert.True(vm.UltimaAtualizacaoRespondeu);

            // One month of spending is short of the measure: the screen says why, and shows the IPCA.
            var janela = new Window { Width = 1280, Height = 800, Content = new ViewLocator().Build(vm), DataContext = vm };
            janela.Show();
            // Runs pending UI jobs and lays out the window, so that visibility and text can be
            // read from the visual tree.
            Dispatcher.UIThread.RunJobs();
            janela.UpdateLayout();
            // Finds a TextBlock by its AutomationId; Single fails if there is none or more than
            // one.
            TextBlock Texto(string id) => janela.GetVisualDescendants().OfType<TextBlock>()
                .Single(t => AutomationProperties.GetAutomationId(t) == id);
            Assert.False(vm.TemResultado);
            Assert.True(Texto("inflacao-motivo").IsEffectivelyVisible);
            // One month of spending against a twelve-month measure leaves 11 months missing.
            Assert.StartsWith("Faltam 11 meses", Texto("inflacao-motivo").Text);
            Assert.True(Texto("inflacao-ipca").IsEffectivelyVisible);
            // The IPCA shown, 2,00%, comes from the 0.02 variation.
            Assert.Equal("2,00%", Texto("inflacao-ipca").Text);
            janela.Close();

            b.Lancar(2, -1500m, "aluguel", meses: 2);
            b.Lancar(2, -500m, "supermercado", meses: 2);
            // The screen is reopened after the second month is added, and if there is still no
            // result the assertion message shows Motivo and Resultado.
            vm = b.Abrir<InflacaoPessoalViewModel>("tela.inflacao");
            Assert.True(vm.TemResultado, vm.Motivo + " / " + vm.Resultado);
            // 75% of the spending in housing (+1%), 25% in food (+4%): 1,75%, against the IPCA's 2%.
            Assert.Equal("1,75%", vm.InflacaoPessoalFmt);
            Assert.Equal("2,00%", vm.IpcaFmt);
        }
        finally { Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", antes); }
    }
}
