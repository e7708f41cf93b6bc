using Avalonia;
using Avalonia.Headless;
using BRABELIX.App.Services;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(BRABELIX.Tests.App.Views.AplicacaoDeTeste))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BRABELIX.Tests.App.Views;

/// <summary>
/// O programa de verdade (App, com App.axaml e o ViewLocator) sobre a plataforma sem tela, num
/// perfil temporário novo: o contêiner de serviços nasce nele.
/// </summary>
public static class AplicacaoDeTeste
{
    public static readonly string Perfil =
        Path.Combine(Path.GetTempPath(), "brabelix-teste-" + Guid.NewGuid().ToString("N"));

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(Perfil);
        PerfilDoProcesso.Resolver(new[] { "--perfil=" + Perfil });
        return AppBuilder.Configure<BRABELIX.App.App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
    }
}
