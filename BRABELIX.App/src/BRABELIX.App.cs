using System;
using System.Globalization;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Velopack;
using BRABELIX.App.Services;

namespace BRABELIX.App;

internal static class Program
{
    /// <summary>
    /// The process's culture, pinned to pt-BR before anything runs, so numbers written with ","
    /// are read the same way by the fields and by every engine.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs first; an update is never applied here: one found in the background waits
        // for the next opening.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();

        // All four settings are needed: the Default* ones cover threads created later, the
        // Current* ones the thread already running Main.
        var br = CultureInfo.GetCultureInfo("pt-BR");
        CultureInfo.DefaultThreadCurrentCulture = br;
        CultureInfo.DefaultThreadCurrentUICulture = br;
        CultureInfo.CurrentCulture = br;
        CultureInfo.CurrentUICulture = br;

        // The start-up stopwatch rests on the first instruction of the program, not on the opening
        // of the interface.
        MedidorDaPartida.Marca("Main: o processo começou a rodar o código do app");
        // Resolved before the profile and the other options; its result sets EhTeste, read just
        // below.
        var avisoDoAmbiente = AmbienteDaInstalacao.Resolver(args);
        if (avisoDoAmbiente is not null)
        {
            // Option problems are written to stderr and start-up carries on; none of them stops
            // the program.
            Console.Error.WriteLine(avisoDoAmbiente);
        }
        // In a test environment the failure log goes to the test's own folder.
        if (AmbienteDaInstalacao.EhTeste)
        {
            // Must run before anything can log a failure, or early failures would land in the
            // normal folder.
            RegistroDeFalhas.Pasta = AmbienteDaInstalacao.PastaDasFalhas();
        }
        var avisoDePerfil = PerfilDoProcesso.Resolver(args);
        if (avisoDePerfil is not null)
        {
            Console.Error.WriteLine(avisoDePerfil);
        }

        var avisoDoRelogio = PerfilDoProcesso.ResolverRelogio(args);
        if (avisoDoRelogio is not null)
        {
            Console.Error.WriteLine(avisoDoRelogio);
        }
        var avisoDaCotacao = PerfilDoProcesso.ResolverCotacoes(args);
        if (avisoDaCotacao is not null)
        {
            Console.Error.WriteLine(avisoDaCotacao);
        }
        var avisoDaGravacao = PerfilDoProcesso.ResolverGravacao(args);
        if (avisoDaGravacao is not null)
        {
            Console.Error.WriteLine(avisoDaGravacao);
        }
        MedidorDaPartida.Marca("Main: o perfil resolvido; o Avalonia vai subir");
        // Blocks until the desktop lifetime ends; everything after start-up happens in App.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, also used by Avalonia's visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}

public sealed class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Maps a view model to a view by name: "X.ViewModels.FooViewModel" becomes "X.Views.FooView".
    /// </summary>
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!
            .Replace("ViewModels", "Views", StringComparison.Ordinal)
            .Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType with a bare full name searches only the calling assembly and core library,
        // so views must live in this assembly.
        var type = Type.GetType(name);
        // A missing view shows a visible placeholder text instead of throwing during template
        // building.
        if (type is null) return new Avalonia.Controls.TextBlock { Text = "View não encontrada: " + name };
        return (Control)Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// Only ViewModelBase descendants are matched; other data falls to other templates.
    /// </summary>
    public bool Match(object? data) => data is ViewModels.ViewModelBase;
}
