/*
 * Builds the program's real composition over a temporary folder, which is also the default base
 * folder, and tests route opening through Navegador, reading each outcome from the latest notice
 * in CanalAvisos. Routes that read the base need a session with an open, migrated base, which
 * BaseNova creates; the test without it shows the refusal. Two checks go over every registered
 * destination: routes are unique, and each factory that needs no selection builds without missing
 * a service. The class is in the PerfilDoProcesso collection, so it never runs beside tests that
 * change the process profile.
 */
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Migration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Services;

/// <summary>
/// A composição do programa e o Navegador: uma rota abre a tela dela, uma rota que não existe não abre
/// nada e diz por quê, e cada serviço que uma rota pede está registrado.
/// </summary>
[Collection(PerfilDoProcessoColecao.Nome)]
public sealed class NavegacaoTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance, so bases and files don't collide between tests.
    /// </summary>
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "brabelix-nav-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _sp;

    public NavegacaoTests()
    {
        Directory.CreateDirectory(_pasta);
        // Only the profile folder and the default base folder are set; the other options keep
        // their defaults.
        _sp = new ServiceCollection()
            .Registrar(new OpcoesDeComposicao(_pasta, PastaPadraoDaBase: _pasta))
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        // Closing can fail, for example when no base was opened, and must not stop the cleanup.
        try { _sp.GetService<SessaoBanco>()?.Fechar(); } catch { }
        _sp.Dispose();
        // Clears Sqlite's connection pools so pooled connections to teste.db3 are closed before
        // the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_pasta, true); } catch (IOException) { }
    }

    private SessaoBanco BaseNova()
    {
        var sessao = _sp.GetRequiredService<SessaoBanco>();
        // Creates teste.db3 and migrates it with the same migration list the composition
        // registers, so routes that read the base can open.
        sessao.Criar(Path.Combine(_pasta, "teste.db3"));
        new MigrationRunner().Migrate(sessao.Conexao!, _sp.GetRequiredService<IReadOnlyList<IMigration>>());
        return sessao;
    }

    [Fact]
    public void Uma_rota_abre_a_tela_dela()
    {
        BaseNova();
        var nav = _sp.GetRequiredService<Navegador>();
        var mudou = 0;
        // Counts TelaMudou so the test can assert one event for one successful open.
        nav.TelaMudou += () => mudou++;

        Assert.True(nav.Abrir("tela.categorias"));

        Assert.IsType<CategoriasViewModel>(nav.TelaAtiva);
        Assert.Equal("tela.categorias", nav.RotaAtiva);
        // The screen gets the container's own GuardaDeEscrita instance.
        Assert.Same(_sp.GetRequiredService<GuardaDeEscrita>(), nav.TelaAtiva!.Guarda);
        Assert.Equal(1, mudou);
        // A successful open posts an Info notice.
        Assert.Equal(NivelDoAviso.Info, _sp.GetRequiredService<CanalAvisos>().Ultimo!.Nivel);
    }

    [Fact]
    public void Rota_desconhecida_nao_abre_nada_e_diz_qual()
    {
        BaseNova();
        var nav = _sp.GetRequiredService<Navegador>();
        // A screen is opened first so there is one for the failed open to leave in place.
        Assert.True(nav.Abrir("tela.pessoas"));
        var antes = nav.TelaAtiva;

        Assert.False(nav.Abrir("tela.que-nao-existe"));

        Assert.Same(antes, nav.TelaAtiva);
        Assert.Equal("tela.pessoas", nav.RotaAtiva);
        var aviso = _sp.GetRequiredService<CanalAvisos>().Ultimo!;
        Assert.Equal(NivelDoAviso.Falha, aviso.Nivel);
        Assert.Contains("tela.que-nao-existe", aviso.Texto);
        // Avaliar refuses the unknown route as well, without opening anything.
        Assert.False(nav.Avaliar("tela.que-nao-existe").Pode);
    }

    [Fact]
    public void Tela_que_le_a_base_sem_base_aberta_e_recusada_com_o_motivo()
    {
        // No BaseNova here, so no base is open.
        var nav = _sp.GetRequiredService<Navegador>();

        Assert.False(nav.Avaliar("tela.categorias").Pode);
        Assert.False(nav.Abrir("tela.categorias"));

        // Nothing had been opened, so the refusal leaves no active screen.
        Assert.Null(nav.TelaAtiva);
        var aviso = _sp.GetRequiredService<CanalAvisos>().Ultimo!;
        Assert.Equal(NivelDoAviso.Atencao, aviso.Nivel);
        Assert.Contains("base", aviso.Texto);
    }

    [Fact]
    public void Rotas_sao_unicas_e_cada_uma_tem_tela_ou_acao()
    {
        // Routes that appear more than once, by route name.
        var repetidas = RegistroTelas.Destinos.GroupBy(d => d.Rota).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        Assert.Empty(repetidas);
        // The route is the failure message, naming the destination with nothing to run.
        Assert.All(RegistroTelas.Destinos, d => Assert.True(d.Fabrica is not null || d.Acao is not null || d.FaltaNoDi is not null, d.Rota));
    }

    /// <summary>
    /// Each screen a route builds without a selection, on a new base: none may fail for a service the
    /// composition doesn't hold (the DI container's «No service for type …»).
    /// </summary>
    [Fact]
    public void A_composicao_tem_cada_servico_que_uma_rota_pede()
    {
        BaseNova();
        var faltam = new List<string>();
        // Routes that need a selection are skipped because the context below is built without one.
        foreach (var d in RegistroTelas.Destinos.Where(d => d.Fabrica is not null && d.PrecisaSelecao is null))
        {
            try { d.Fabrica!(new ContextoAbertura(_sp, null)); }
            catch (InvalidOperationException e) when (e.Message.Contains("No service for type", StringComparison.Ordinal))
            {
                // Only the container's «No service for type» failures are collected, each with its
                // route.
                faltam.Add(d.Rota + ": " + e.Message);
            }
            catch (Exception)
            {
                // Other failures (a screen's own data, a server not there) are not the composition's.
            }
        }
        Assert.Empty(faltam);
    }
}
