using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>View Avalonia da tela DARF.
/// <list type="bullet">
/// <item>ao receber o ViewModel, liga o desenho do gráfico do ano ao canvas `TelaImpostoDoAno`;</item>
/// <item>ligação do `Func&lt;string, Task&gt; Clipboard` do ViewModel ao `Avalonia.Input.Platform.IClipboard`.</item>
/// </list>
/// </summary>
public partial class DarfView : UserControl
{
    public DarfView()
    {
        // A tela é montada em código (DarfView.Tela: MontarTela).
        MontarTela(this);

        // dispara o desenho do gráfico do ano quando o ViewModel é ligado à view.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is DarfViewModel viewModel)
            {
                // Runs again on every DataContext change, binding the new ViewModel's chart.
                Desenhador.Ligar(this, "TelaImpostoDoAno", viewModel.GraficoDoAno, 280d);
            }
        };

        // só a view sabe como o clipboard é acessado em Avalonia (via a janela que a hospeda).
        AttachedToVisualTree += (_, _) =>
        {
            // Only set when still null, so re-attaching to the visual tree keeps an existing
            // delegate instead of replacing it.
            if (DataContext is DarfViewModel viewModel && viewModel.Clipboard is null)
            {
                viewModel.Clipboard = async texto =>
                {
                    IClipboard? top = TopLevel.GetTopLevel(this)?.Clipboard;
                    // No TopLevel or clipboard means the view is detached from any window;
                    // throwing makes the copy fail loudly rather than silently.
                    if (top is null)
                    {
                        throw new InvalidOperationException("a área de transferência não está disponível nesta janela");
                    }

                    // SetTextAsync is awaited so a clipboard failure surfaces to whoever invoked
                    // the ViewModel's Clipboard delegate.
                    await top.SetTextAsync(texto);
                };
            }
        };
    }
}
