using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// Propriedades anexadas a um ScrollViewer que ajustam a altura da pagina que ele contem.
public static class PaginaQueRola
{
    /// Com o valor <see langword="true"/>, a pagina passa a ter a altura da area visivel do
    /// ScrollViewer. Se nao couber, fica com a altura minima calculada em <see cref="AlturaMinima"/>.
    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>(
            "Ligada", typeof(PaginaQueRola), defaultValue: false);

    /// <summary>
    /// Com o valor <see langword="true"/>, quando a pagina nao cabe na area visivel ela perde a
    /// altura fixa e fica com o tamanho natural, de modo que so o ScrollViewer rola.
    /// </summary>
    public static readonly AttachedProperty<bool> UmaRolagemProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>(
            "UmaRolagem", typeof(PaginaQueRola), defaultValue: false);

    public static bool GetLigada(ScrollViewer s) => s.GetValue(LigadaProperty);

    public static void SetLigada(ScrollViewer s, bool v) => s.SetValue(LigadaProperty, v);

    public static bool GetUmaRolagem(ScrollViewer s) => s.GetValue(UmaRolagemProperty);

    public static void SetUmaRolagem(ScrollViewer s, bool v) => s.SetValue(UmaRolagemProperty, v);

    static PaginaQueRola() => LigadaProperty.Changed.AddClassHandler<ScrollViewer>((s, e) =>
    {
        if (e.NewValue is true) Ligar(s);
    });

    /// <summary>
    /// Reajusta a pagina quando a area visivel muda e a cada passo de layout.
    /// </summary>
    private static void Ligar(ScrollViewer s)
    {
        // Handlers are added on every change to true and never removed, so turning the property
        // off leaves them attached.
        s.PropertyChanged += (_, e) => { if (e.Property == ScrollViewer.ViewportProperty) Ajustar(s); };
        s.LayoutUpdated += (_, _) => { Ajustar(s); };
    }

    internal static void Ajustar(ScrollViewer s)
    {
        // Returns before measuring when there is no Control content or no viewport height yet,
        // leaving Height as it was.
        if (s.Content is not Control pagina || s.Viewport.Height <= 0) return;

        // The page margins sit inside the viewport, so they are taken off first: a 600 viewport
        // with margins of 10 and 10 leaves 580.
        double disponivel = s.Viewport.Height - (pagina.Margin.Top + pagina.Margin.Bottom);
        if (disponivel <= 0) return;

        double minima = AlturaMinima(pagina);
        // The half-pixel slack absorbs rounding, so a viewport of 299.6 still counts as fitting a
        // minimum of 300.
        if (disponivel + 0.5 >= minima)
        {
            // Writes Height only when it differs from the target by more than half a pixel, since
            // Ajustar runs on every LayoutUpdated and setting Height triggers another layout pass;
            // an unconditional write could keep that cycle going.
            if (double.IsNaN(pagina.Height) || Math.Abs(pagina.Height - disponivel) > 0.5) pagina.Height = disponivel;
            return;
        }
        // NaN clears the fixed height so the page takes its natural size and only the outer
        // ScrollViewer scrolls.
        if (GetUmaRolagem(s)) { if (!double.IsNaN(pagina.Height)) pagina.Height = double.NaN; return; }
        if (double.IsNaN(pagina.Height) || Math.Abs(pagina.Height - minima) > 0.5) pagina.Height = minima;
    }

    /// <summary>
    /// A altura minima de uma pagina: num Grid, a soma das fileiras (as proporcionais pela maior
    /// altura minima dos filhos visiveis nelas, as outras pela altura real); num DockPanel, as
    /// tiras de cima e de baixo mais a altura minima do miolo; nos demais casos, o MinHeight.
    /// </summary>
    internal static double AlturaMinima(Control pagina)
    {
        // Star rows use their content minimum because their real height follows the viewport;
        // other rows keep their real height.
        return pagina switch
        {
            Grid g when g.RowDefinitions.Count > 0 =>
                g.RowDefinitions.Select((r, i) => r.Height.IsStar
                    ? Math.Max(r.MinHeight, g.Children.Where(c => c.IsVisible && Grid.GetRow(c) == i)
                        .Select(c => c.MinHeight + c.Margin.Top + c.Margin.Bottom).DefaultIfEmpty(0).Max())
                    : r.ActualHeight).Sum(),
            DockPanel dp when dp.Children.Count == 0 => 0,
            DockPanel dp =>
                // ultima criança sem Dock + LastChildFill = o miolo (preenche o restante, não tem altura própria)
                dp.Children.Where(c => c.IsVisible && c != dp.Children[dp.Children.Count - 1]
                    && DockPanel.GetDock(c) is Dock.Bottom or Dock.Top)
                    .Sum(c => c.DesiredSize.Height) +
                (dp.LastChildFill && dp.Children[dp.Children.Count - 1] is { IsVisible: true } miolo
                    ? miolo.MinHeight + miolo.Margin.Top + miolo.Margin.Bottom
                    : 0),
            _ => pagina.MinHeight
        };
    }
}
