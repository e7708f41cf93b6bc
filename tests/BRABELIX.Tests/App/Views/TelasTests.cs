using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BRABELIX.App;
using BRABELIX.App.Services;
using BRABELIX.Data.Migration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Views;

public class TelasTests
{
    /// <summary>
    /// Sobre uma base nova, cada destino que abre uma tela (e não pede antes um item escolhido) abre
    /// pelo navegador, acha a sua vista e a vista é montada e desenhada numa janela sem que nada se
    /// lance.
    /// </summary>
    [AvaloniaFact]
    public void Cada_rota_abre_a_sua_tela_sem_lancar()
    {
        var sp = BRABELIX.App.App.Services;
        PartidaDoApp.Executar(sp);
        var sessao = sp.GetRequiredService<SessaoBanco>();
        sessao.Criar(Path.Combine(AplicacaoDeTeste.Perfil, "telas.db3"));
        new MigrationRunner().Migrate(sessao.Conexao!, sp.GetRequiredService<IReadOnlyList<IMigration>>());
        var nav = sp.GetRequiredService<Navegador>();
        var avisos = sp.GetRequiredService<CanalAvisos>();
        var janela = new Window { Width = 1200, Height = 800 };
        janela.Show();
        var falhas = new List<string>();
        foreach (var destino in RegistroTelas.Destinos.Where(d => d.Fabrica is not null))
        {
            // A screen that is always about a chosen item (a bem, a cripto) is opened from its list.
            if (!destino.Avaliar(sessao, null).Pode) continue;
            if (!nav.Abrir(destino.Rota) || nav.TelaAtiva is not { } tela)
            {
                falhas.Add($"{destino.Rota}: não abriu — {avisos.Ultimo?.Texto}");
                continue;
            }
            try
            {
                var vista = new ViewLocator().Build(tela);
                if (vista is TextBlock { Text: var texto }) falhas.Add($"{destino.Rota}: {texto}");
                janela.Content = vista;
                Dispatcher.UIThread.RunJobs();
                janela.UpdateLayout();
            }
            catch (Exception e)
            {
                falhas.Add($"{destino.Rota}: {e.GetType().Name}: {e.Message}");
            }
        }
        Assert.Empty(falhas);
    }
}
