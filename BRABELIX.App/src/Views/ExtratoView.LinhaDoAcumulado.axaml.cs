/*
 * Redraws the accumulated-balance polyline whenever the view model publishes a new PontosLinha
 * string, parsing its space-separated "x,y" pairs into points.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ExtratoView : UserControl
{
    /// <summary>Liga a linha do acumulado ao VM (chamado pelo construtor).</summary>
    private void LigarLinhaDoAcumulado()
    {
        DataContextChanged += (_, _) =>
        {
            // Any other DataContext, including null, leaves the line without a subscription.
            if (DataContext is not ExtratoViewModel vm)
            {
                return;
            }

            vm.PropertyChanged += (_, e) =>
            {
                // Only PontosLinha changes trigger a redraw; other property changes are ignored.
                if (e.PropertyName == nameof(ExtratoViewModel.PontosLinha))
                {
                    AtualizarLinhaAcumulado(vm);
                }
            };
        };
    }

    private void AtualizarLinhaAcumulado(ExtratoViewModel vm)
    {
        var linha = this.FindControl<Avalonia.Controls.Shapes.Polyline>("LinhaAcumulado");
        // Nothing is drawn when the markup has no control named LinhaAcumulado.
        if (linha is null)
        {
            return;
        }

        var pontos = new AvaloniaList<Avalonia.Point>();
        // Example: "0,10  5,20" yields points (0,10) and (5,20), since RemoveEmptyEntries drops
        // the doubled space; invariant culture means a dot is the decimal separator on every
        // locale.
        var partes = vm.PontosLinha.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in partes)
        {
            var xy = p.Split(',');
            pontos.Add(new Avalonia.Point(double.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture),
                                          double.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture)));
        }
        // A new list is assigned on each change, so the previous points are replaced entirely.
        linha.Points = pontos;
    }
}
