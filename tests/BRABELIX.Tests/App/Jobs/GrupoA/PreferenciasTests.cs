/*
 * Checks the preferences screen and the theme routes against the container's PreferenciasService
 * and against a second service built on the same prefs.json, which plays the next start. A change
 * counts as saved only if that new service reads it from the file. The container's service and the
 * application theme persist between tests, so each test puts back what it changed in a finally
 * block.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>
/// tela.preferencias and app.tema.*: a choice is saved in the profile's prefs.json, so a new start
/// (a new PreferenciasService on the same file) finds it; the theme changes at once.
/// </summary>
public class PreferenciasTests
{
    private static PreferenciasService Prefs => BRABELIX.App.App.Services.GetRequiredService<PreferenciasService>();
    /// <summary>
    /// Each call builds a new service on the profile's prefs.json, so Atual holds only what has
    /// already been written to the file.
    /// </summary>
    private static Preferencias NovaPartida() => new PreferenciasService(Path.Combine(AplicacaoDeTeste.Perfil, "prefs.json")).Atual;

    [AvaloniaFact]
    public void Preferencias_gravadas_valem_na_proxima_partida_e_valor_invalido_e_recusado()
    {
        var nav = BRABELIX.App.App.Services.GetRequiredService<Navegador>();
        Assert.True(nav.Abrir("tela.preferencias"));
        var vm = Assert.IsType<PreferenciasViewModel>(nav.TelaAtiva);
        var antes = vm.BackupMaxCopias;
        try
        {
            // Zero is refused with a message. Setting the property is enough to save: no save
            // command runs before the value is read back from the file.
            vm.BackupMaxCopias = 0;
            Assert.Contains("ao menos 1", vm.Resultado);
            vm.BackupMaxCopias = antes + 1;
            Assert.Contains($"as {antes + 1} cópias", vm.Resultado);
            Assert.Equal(antes + 1, NovaPartida().BackupMaxCopias);
        }
        finally { vm.BackupMaxCopias = antes; }
    }

    [AvaloniaFact]
    public void Temas_mudam_na_hora_e_ficam_gravados()
    {
        var nav = BRABELIX.App.App.Services.GetRequiredService<Navegador>();
        try
        {
            // Each route is paired with the stored name and the Avalonia variant it must apply at
            // once. The loop ends on "sistema", which the finally block also restores.
            foreach (var (rota, tema, variante) in new[]
                     {
                         ("app.tema.escuro", "escuro", ThemeVariant.Dark),
                         ("app.tema.claro", "claro", ThemeVariant.Light),
                         ("app.tema.sistema", "sistema", ThemeVariant.Default),
                     })
            {
                Assert.True(nav.Abrir(rota));
                Assert.Equal(variante, Application.Current!.RequestedThemeVariant);
                Assert.Equal(tema, NovaPartida().Tema);
            }
        }
        finally { Prefs.Mutar(p => p.Tema = "sistema"); TemaDaCasa.Aplicar("sistema"); }
    }
}
