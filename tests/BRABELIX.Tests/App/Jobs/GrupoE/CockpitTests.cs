/*
 * Four headless tests cover the home screen and what feeds it, each on its own migrated base. The
 * first checks the consolidated balance and this month's income, spending and result. The second
 * runs the general update against a local stub cloud whose URL comes from an environment variable,
 * waiting until every step reports. The third changes the home cards on the dashboards route and
 * finds the choice on the home route. The fourth checks that PatrimonioService's border split
 * keeps a company's foreign account out of the person's foreign total.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Nuvem.Stub;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.cockpit (Início) and tela.cockpit.atualizar (the general update, step by step).</summary>
public class CockpitTests
{
    [AvaloniaFact]
    public void Inicio_mostra_o_saldo_e_o_resultado_do_mes()
    {
        var b = new BaseDoTeste();
        // Last month had +5.000 and −1.000, and this month +5.000, −1.200 and −300, so the
        // consolidated balance is 7.500,00 and this month's result is +3.500,00.
        b.Lancar(1, 5000m, "salário", meses: 1);
        b.Lancar(2, -1000m, "aluguel", meses: 1);
        b.Lancar(1, 5000m, "salário");
        b.Lancar(1, -1200m, "aluguel");
        b.Lancar(1, -300m, "supermercado");

        var vm = b.Abrir<CockpitViewModel>("tela.cockpit");

        Assert.Contains("7.500,00", vm.ConsolidadoFmt);
        Assert.Contains("5.000,00", vm.MesEntradasFmt);
        Assert.Contains("1.500,00", vm.MesSaidasFmt);
        Assert.StartsWith("+ ", vm.MesResultadoFmt);
        Assert.Contains("3.500,00", vm.MesResultadoFmt);
    }

    [AvaloniaFact]
    public async Task Atualizar_tudo_traz_o_catalogo_da_nuvem_e_relata_cada_etapa()
    {
        var b = new BaseDoTeste();
        // The stub cloud serves files from a new temporary folder, in which only the two-ticker
        // asset catalog is written.
        var dados = Path.Combine(Path.GetTempPath(), "brabelix-nuvem-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dados, "catalogo"));
        File.WriteAllText(Path.Combine(dados, "catalogo", "ativos.json"), """
            { "catalogo": "ativos", "data": "2026-12-11", "itens": [
              { "chave": "PETR4", "classe": "acao", "tipo": "PN", "nome": "PETROBRAS" },
              { "chave": "HGLG11", "classe": "fii", "tipo": "CI", "nome": "CSHG LOGISTICA" } ] }
            """);
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(dados);
        var antes = Environment.GetEnvironmentVariable("BRABELIX_NUVEM_URL");
        // The variable is set for this run and restored in finally, so later tests see their
        // previous value.
        Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", nuvem.Url);
        try
        {
            var vm = b.Abrir<CockpitViewModel>("tela.cockpit.atualizar");
            var geral = vm.Atualizacao!;
            // Polls every 50 ms for up to 600 rounds, about 30 seconds, until the update has
            // stopped running and has a summary.
            for (var i = 0; i < 600 && (geral.EmCurso || geral.Resumo.Length == 0); i++) await Task.Delay(50);

            Assert.False(geral.EmCurso);
            // Every step ends either done or unanswered, so these two counts add up to the total.
            Assert.Equal(geral.Total, geral.Feitas + geral.SemResposta);
            Assert.All(geral.Etapas, l => Assert.Contains(l.Estado, new[] { "feita", "sem resposta" }));
            Assert.Equal("feita", geral.Etapas.Single(l => l.Nome == "Catálogo de ativos").Estado);
            // Both catalog tickers are now open rows, with no vigencia_fim.
            Assert.Equal(2, b.Conn.ExecuteScalar<int>(
                "SELECT count(*) FROM catalogo_ativo WHERE ticker IN ('PETR4','HGLG11') AND vigencia_fim IS NULL"));
        }
        finally { Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", antes); }
    }

    [AvaloniaFact]
    public void Graficos_do_inicio_escolhem_os_cartoes_e_a_escolha_fica()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<CockpitViewModel>("tela.dashboards");
        // The dashboards route opens the home screen in customising mode.
        Assert.True(vm.Personalizando);
        // The card choice outlasts the screen, so finally restores metas shown and projection
        // hidden for other tests.
        try
        {
            vm.MostraMetas = false;
            vm.MostraProjecao = true;

            // Reopening the home route shows the choices made above, outside customising mode.
            var inicio = b.Abrir<CockpitViewModel>("tela.cockpit");
            Assert.False(inicio.Personalizando);
            Assert.False(inicio.MostraMetas);
            Assert.NotNull(inicio.ProjecaoNoInicio);
        }
        finally { vm.MostraMetas = true; vm.MostraProjecao = false; }
    }

    [AvaloniaFact]
    public void Fronteira_deixa_a_conta_no_exterior_da_empresa_fora_do_exterior_da_pessoa()
    {
        var b = new BaseDoTeste();
        var hoje = DateTime.Today.ToString("yyyy-MM-dd");
        b.Lancar(1, 1000m, "salário");
        // A legal person owns the exterior account, so its 500,00 entry stays out of Exterior.
        var empresa = new PessoaRepository(b.Conn).Inserir(Pessoa.NovaJuridica("Empresa Ltda")).Id;
        var fora = new ContaRepository(b.Conn).Inserir(Conta.Nova("Conta fora", "exterior"), empresa).Id;
        new LancamentoRepository(b.Conn).Inserir(Lancamento.Novo(fora, hoje, 500m));

        var svc = new PatrimonioService(b.Conn);
        // Consolidates today's position and splits it by country evidence.
        var fr = svc.Fronteira(svc.Consolidar(hoje, hoje), hoje, hoje);

        Assert.Equal(0m, fr.Exterior);
        // The person's 1.000,00 salary on the seeded account counts as Brazil by evidence.
        Assert.Equal(1000m, fr.BrasilPorEvidencia);
        Assert.Equal(0m, fr.SemPaisRegistrado);
    }
}
