using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.App.Views;

namespace BRABELIX.App;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Set once in OnFrameworkInitializationCompleted before anything reads it; until then it holds
    /// null despite the non-null type.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        MedidorDaPartida.Marca("Avalonia pronto (a interface subiu)");
        // The container is built before the lifetime check, so Services exists even when no
        // desktop lifetime is present.
        Services = ConfigurarServicos();
        MedidorDaPartida.Marca("serviços montados (o contêiner)");
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();
            Resources["FonteDaCasa"] = new FontFamily("avares://BRABELIX.App/assets/fonts#Source Sans 3");
            Resources["FonteDosTitulos"] = new FontFamily("avares://BRABELIX.App/assets/fonts#Source Serif 4");
            Resources["FonteDaMarca"] = new FontFamily("avares://BRABELIX.App/assets/fonts#Spectral");
            Resources["FonteDaMarcaTexto"] = new FontFamily("avares://BRABELIX.App/assets/fonts#IBM Plex Sans");
            // Any failure reading the saved theme falls back to "sistema", so a broken preferences
            // file cannot stop the start-up.
            try { TemaDaCasa.Aplicar(Services.GetRequiredService<PreferenciasService>().Atual.Tema); }
            catch { TemaDaCasa.Aplicar("sistema"); }
            TemaDaCasa.NaMesaReal = true;
            // Item1 says whether this process got the lock; Item2, when not null, replaces the
            // default "already open" text.
            var trava = TravaDeInstancia.Adquirir(PerfilDoProcesso.Pasta());
            if (!trava.Item1)
            {
                // A second copy only shows this notice and builds nothing else: no splash, no
                // crash handlers, no database.
                desktop.MainWindow = new Window
                {
                    Title = "BRABELIX — já aberto", Width = 560, Height = 180, CanResize = false,
                    Content = new TextBlock
                    {
                        Text = trava.Item2 ?? ("O BRABELIX já está aberto neste computador. Use a janela que já está na tela — abrir "
                                               + "uma segunda cópia sobre a mesma base pode corrompê-la."),
                        Margin = new Avalonia.Thickness(24), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                };
                base.OnFrameworkInitializationCompleted();
                return;
            }
            MedidorDaPartida.Marca("trava de instância conferida");
            // The app is up but has no window: with the default setting, quitting would happen right here.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The splash is optional; every later call on it uses ?. so the start-up runs the same
            // without it.
            var abertura = JanelaDeAbertura.Ligada ? new JanelaDeAbertura() : null;
            abertura?.Show();
            abertura?.Etapa("Preparando a interface…", 1);
            // Not awaited: this method must return so Avalonia can start its loop, and
            // SeguirAAbertura reports its own failures through an error window.
            _ = SeguirAAbertura(desktop, abertura);
            // On quitting, the automatic backup runs its closing step.
            desktop.ShutdownRequested += (_, _) =>
            {
                try { Services.GetRequiredService<BackupAutomaticoService>().AoFechar(); }
                catch { }
            };
            // Failures nobody catches: log them and report them.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    RegistroDeFalhas.Gravar(ex, "processo");
                    RelatarFalhaAoFinanciador(ex);
                }
            };
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // A failure while logging or reporting must not escape the UI handler, or the
                // error would loop back into it.
                try { RegistroDeFalhas.Gravar(e.Exception, "interface"); RelatarFalhaAoFinanciador(e.Exception); }
                catch { }
                e.Handled = true;  // keep the app alive: a UI error does not have to close it.
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// What the opening does after the opening screen is already up: the update, the main window and
    /// the start-up of the base; closing the opening screen at the end. On failure, an error window
    /// takes its place.
    /// </summary>
    static async Task SeguirAAbertura(IClassicDesktopStyleApplicationLifetime desktop, JanelaDeAbertura? abertura)
    {
        // Started before the first step so the splash minimum counts the whole opening, update
        // check included.
        var desde = Stopwatch.StartNew();
        try
        {
            // Yields once so the splash paints before the update check begins.
            await ConstruirSemPintar();
            string? avisoDaAtualizacao = null;
            try
            {
                // A atualização roda antes de a janela principal existir; as etapas voltam à interface
                // pelo dispatcher.
                var atualizacao = new AtualizacaoNaAbertura(
                    new AtualizadorDoInstalador(null, null),
                    abertura,
                    t => Dispatcher.UIThread.Post(t),
                    null,
                    null,
                    Path.Combine(PerfilDoProcesso.Pasta(), "atualizacao-pedida.txt"),
                    null);
                // Any exception here is swallowed below, so the opening always continues to the
                // main window even with no connection.
                await atualizacao.ExecutarAsync();
                avisoDaAtualizacao = atualizacao.MensagemParaORodape;
                MedidorDaPartida.Marca($"atualização da abertura: {atualizacao.Desfecho}");
            }
            catch { }  // nenhuma internet estraga a abertura.
            var janela = new MainWindow
            {
                DataContext = Services.GetRequiredService<MainWindowViewModel>(),
            };
            // Assigned before Show so the lifetime knows the main window once the shutdown mode
            // switches to OnMainWindowClose.
            desktop.MainWindow = janela;
            MedidorDaPartida.Marca("janela principal criada (ainda invisível)");
            // Hooked before Show, which fires Opened, so the "visible" mark is never missed.
            janela.Opened += (_, _) =>
            {
                MedidorDaPartida.Marca("janela VISÍVEL (o usuário vê o app)");
                // When the dispatcher goes idle, the interface has answered: the panel is usable.
                Dispatcher.UIThread.Post(() =>
                {
                    MedidorDaPartida.Marca("painel UTILIZÁVEL (a interface respondeu)");
                    MedidorDaPartida.Gravar();
                }, DispatcherPriority.ApplicationIdle);
            };
            abertura?.Etapa("Abrindo a base de dados…", 2);
            await ConstruirSemPintar();
            // Base, migration and initial screen.
            PartidaDoApp.Executar(Services);
            // The update's message, if any, goes to the footer once the base is up.
            if (avisoDaAtualizacao is not null)
            {
                try { Services.GetRequiredService<CanalAvisos>().Info(avisoDaAtualizacao); }
                catch { }
            }
            MedidorDaPartida.Marca("partida executada (base, migração, tela inicial)");
            abertura?.Etapa("Montando o painel…", 3);
            await ConstruirSemPintar();
            // Shown only after PartidaDoApp.Executar, so the window never appears over a database
            // not yet opened.
            janela.Show();
            abertura?.Etapa("Pronto", 4);
            // The opening stays on screen for its minimum: the logo shows and the bar moves instead of blinking.
            if (abertura is not null && desde.Elapsed < JanelaDeAbertura.MinimoNaTela)
            {
                // Only the remainder is waited: if the opening took 300 ms and the minimum is 1 s,
                // it waits 700 ms.
                await Task.Delay(JanelaDeAbertura.MinimoNaTela - desde.Elapsed);
            }
            abertura?.Close();
            // Switched only after the main window exists and the splash is closed; earlier,
            // closing the splash would end the process.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Reports left pending by an offline session go out again on every opening.
            try
            {
                var fonte = Services.GetRequiredService<NuvemConfigService>();
                if (fonte.RelatosPendentes.Count > 0)
                {
                    var endereco = EnderecoDaNuvem.Resolver(null);
                    // Fire and forget: resending must not hold up the opening; failures inside it
                    // are not observed here.
                    _ = CaixaDeSaidaDoRelato.ReenviarAsync(fonte, HttpRelatoEnvio.Novo(endereco.Url));
                }
            }
            catch (Exception ex) { RegistroDeFalhas.Gravar(ex, "relato"); }
        }
        catch (Exception ex)
        {
            abertura?.Close();   // the user may not be left looking at the opening screen over an error
            try { RegistroDeFalhas.Gravar(ex, "abertura"); } catch { }
            var erro = new Window
            {
                Title = "BRABELIX — não abriu", Width = 560, Height = 200, CanResize = false,
                Content = new TextBlock
                {
                    Text = "O BRABELIX não conseguiu abrir: " + ex.Message + " O registro ficou em falhas.log; feche esta janela e tente de novo.",
                    Margin = new Avalonia.Thickness(24), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
            };
            desktop.MainWindow = erro;
            // Closing the error window then ends the process, which OnExplicitShutdown would
            // otherwise keep alive.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            erro.Show();
        }
    }

    private static IServiceProvider ConfigurarServicos()
    {
        var sc = ComposicaoDeServicos.Registrar(
            new Microsoft.Extensions.DependencyInjection.ServiceCollection(),
            new OpcoesDeComposicao(ComposicaoDeServicos.PastaDoUsuario(),
                null,
                null,
                null,
                sp => RegistroTelas.AtualizacaoGeral(new ContextoAbertura(sp, null)),
                null,
                true));
        return sc.BuildServiceProvider();
    }

    /// <summary>
    /// Removes Avalonia's DataAnnotations validation plugin, so validation does not run twice
    /// alongside the toolkit's own.
    /// </summary>
    private static void DisableAvaloniaDataAnnotationValidation()
    {
        // ToArray copies the matches first, since the collection cannot be changed while it is
        // being enumerated.
        foreach (var plugin in BindingPlugins.DataValidators
            .OfType<DataAnnotationsValidationPlugin>()
            .ToArray())
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Sends an unhandled failure to the cloud as a crash report, with the recent navigation
    /// history; a failure while reporting is swallowed.
    /// </summary>
    internal static void RelatarFalhaAoFinanciador(Exception ex)
    {
        try
        {
            var fonte = Services.GetRequiredService<NuvemConfigService>();
            // Resolved again at each crash.
            var url = EnderecoDaNuvem.Resolver(null).Url;
            // A 5 second timeout keeps a crash report from hanging an already failing process.
            var http = BRABELIX.Vocabulario.ClienteHttp.Novo(TimeSpan.FromSeconds(5));
            // GetService rather than GetRequiredService: without a navigator the report goes out
            // with an empty history.
            var nav = Services.GetService<Navegador>();
            new RelatoViewModel(fonte, new HttpRelatoEnvio(http, url),
                new HttpMeusRelatosFonte(http, url, null, null),
                Services.GetRequiredService<PreferenciasService>(),
                new HttpCrashPing(http, url),
                null,
                e => ContextoDoRelato.MontarDaFalha(
                    e, nav?.Historico.Ultimas ?? Array.Empty<string>(),
                    null, null,
                    CarimboDaBuild.Origem))
                .RelatarCrash(ex);
        }
        catch { }
    }

    /// <summary>
    /// Dispatcher yield shared by the opening: a pass that never awaits keeps the window from
    /// painting. Yielding lets the opening screen repaint between the steps.
    /// </summary>
    internal static async Task ConstruirSemPintar()
    {
        // Background priority runs after render and input work already queued, so pending layout
        // and paint go first.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        await Task.Delay(1);   // a short pause so the render pass gets its turn
    }
}
