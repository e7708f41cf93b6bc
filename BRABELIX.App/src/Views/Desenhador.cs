/*
 * Draws a chart on a Canvas from strokes that the GraficoVM supplies ready-made, and keeps it
 * redrawn. Ligar finds the canvas and its nearest ScrollViewer, measures the free width, asks the
 * view model for a drawing of that size and passes it to Desenhar. It redraws when the view
 * model's Desenho changes, when the container's free width moves by 4 or more, and when the canvas
 * theme changes. Desenhar stores the last drawing per canvas so that a theme change can repaint it
 * with the matching colours.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

// Desenha o gráfico numa Canvas a partir dos traços que o GraficoVM entrega prontos,
// e redesenha quando o desenho, o espaço disponível ou o tema mudam.
// Os traços ficam fora da árvore de acessibilidade.
public static class Desenhador {
    /// <summary>
    /// If no Canvas with that name exists, nothing is drawn or wired.
    /// </summary>
    public static void Ligar(Control raiz, string nomeDaTela, GraficoVM vm, double altura = 280) {
        var tela = raiz.FindControl<Canvas>(nomeDaTela);
        if (tela is null) return;
        var contenedor = Contenedor(tela);
        double usada = -1; // o que acabou de ser desenhado
        void Redesenhar(){
            usada = Disponivel(tela, contenedor);
            // The width is 0 when there is no container or it has no size yet. Otherwise it is
            // raised to at least 420, so 300 free gives 420.
            Desenhar(tela, vm.DesenhoPara(usada > 0 ? Math.Max(usada, 420) : 0, altura));
        }
        Redesenhar();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(GraficoVM.Desenho)) Redesenhar(); };
        // Redesenha quando aparece barra de rolagem ou o usuário mexe na janela
        if (contenedor != null) contenedor.SizeChanged += (_, _) => { if (Math.Abs(Disponivel(tela, contenedor) - usada) >= 4) Redesenhar(); };
        // An existing Clipboard delegate is kept. The default one looks up the window's clipboard
        // only when it is called, and throws if there is none.
        vm.Clipboard ??= async texto => {
            var clip = TopLevel.GetTopLevel(raiz)?.Clipboard
                ?? throw new InvalidOperationException("a área de transferência não está disponível nesta janela");
            await clip.SetTextAsync(texto);
        };
    }
    /// <summary>
    /// Uses the canvas theme once the canvas is attached to a visual root, and the application
    /// theme before that. If neither is dark, the result is false.
    /// </summary>
    static bool Escuro(Canvas tela) =>
        (tela.GetVisualRoot() != null ? tela.ActualThemeVariant : Application.Current?.ActualThemeVariant) == global::Avalonia.Styling.ThemeVariant.Dark;

    // O desenho que já está na tela, por controle, para redesenhar quando o tema muda.
    static readonly ConditionalWeakTable<Canvas, DesenhoDoGrafico> Ultimo = new();

    public static void Desenhar(Canvas tela, DesenhoDoGrafico d) {
        var escuro = Escuro(tela);
        IBrush Cor(string cor) => Brush.Parse(CoresDoTema.NoTema(cor, escuro));
        // The theme handler is attached only the first time a canvas is seen, so repeated calls
        // never stack handlers. The handler always repaints whatever drawing AddOrUpdate stored
        // last.
        if (!Ultimo.TryGetValue(tela, out _)) tela.ActualThemeVariantChanged += (_, _) => {
            if (Ultimo.TryGetValue(tela, out var ultimo)) Desenhar(tela, ultimo);
        };
        Ultimo.AddOrUpdate(tela, d);
        AutomationProperties.SetAccessibilityView(tela, AccessibilityView.Raw);
        // Each call replaces the whole drawing and sizes the canvas to it.
        tela.Children.Clear();
        tela.Width = d.Largura;
        tela.Height = d.Altura;
        foreach (var tr in d.Tracos) {
            // Strokes with empty data are skipped entirely.
            if (string.IsNullOrWhiteSpace(tr.Dados)) continue;
            Control ctl;
            switch (tr.Tipo) {
                case "linha":
                    ctl = new Polyline { Points = Pontos(tr.Dados), Stroke = Cor(tr.Cor), StrokeThickness = 2.5, StrokeJoin = PenLineJoin.Round, StrokeLineCap = PenLineCap.Round };
                    break;
                case "caminho":
                    ctl = new Path { Data = Geometry.Parse(tr.Dados), Fill = Cor(tr.Cor) };
                    break;
                case "tracejada": {
                    var linha = new Polyline { Points = Pontos(tr.Dados), Stroke = Cor(tr.Cor), StrokeThickness = 2 };
                    linha.StrokeDashArray = new AvaloniaList<double> { 4, 3 };
                    ctl = linha;
                    break;
                }
                case "grade":
                    ctl = new Polyline { Points = Pontos(tr.Dados), Stroke = Cor(tr.Cor), StrokeThickness = 1 };
                    break;
                case "area":
                    ctl = new Path { Data = Geometry.Parse(tr.Dados), Fill = Cor(tr.Cor) };
                    break;
                case "alvo": {
                    // Um quadro transparente sobre o ponto, que acende sob o mouse
                    // e mostra a legenda como tooltip.
                    var p = tr.Dados.Split(',');
                    // Data is "left,top,width,height" in invariant format, for example
                    // "10,20,8,8".
                    var alvo = new Border {
                        Width = Num(p[2]), Height = Num(p[3]),
                        Background = Brushes.Transparent,
                    };
                    // The highlight colour also passes through the theme mapping.
                    var aceso = Cor("#143070C0");
                    alvo.PointerEntered += (object _, global::Avalonia.Input.PointerEventArgs _) => alvo.Background = aceso;
                    alvo.PointerExited += (object _, global::Avalonia.Input.PointerEventArgs _) => alvo.Background = Brushes.Transparent;
                    ToolTip.SetShowDelay(alvo, 150);
                    Canvas.SetLeft(alvo, Num(p[0]));
                    Canvas.SetTop(alvo, Num(p[1]));
                    ctl = alvo;
                    break;
                }
                case "marca": {
                    // Data is "left,top". It places a colour square followed by a label.
                    var p = tr.Dados.Split(',');
                    var linha = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                    linha.Children.Add(new global::Avalonia.Controls.Shapes.Rectangle {
                        Width = 9, Height = 9, Fill = Cor(tr.Cor), RadiusX = 2, RadiusY = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                    linha.Children.Add(new RotuloMudo { Text = tr.Texto ?? "", FontSize = 11, Foreground = Cor("#64748B") });
                    Canvas.SetLeft(linha, Num(p[0]));
                    Canvas.SetTop(linha, Num(p[1]));
                    ctl = linha;
                    break;
                }
                // Any type not listed is drawn as a text label at "left,top".
                default: { // texto
                    var p = tr.Dados.Split(',');
                    var rotulo = new RotuloMudo { Text = tr.Texto ?? "", FontSize = 11, Foreground = Cor(tr.Cor) };
                    Canvas.SetLeft(rotulo, Num(p[0]));
                    Canvas.SetTop(rotulo, Num(p[1]));
                    ctl = rotulo;
                    break;
                }
            }
            // Only "caminho" and "alvo" strokes that have a legend take pointer input and get a
            // tooltip. Every other control is skipped by hit testing, so it does not block targets
            // beneath it.
            bool temLegenda = (tr.Tipo == "caminho" || tr.Tipo == "alvo")
                && !string.IsNullOrWhiteSpace(tr.Legenda);
            ctl.IsHitTestVisible = temLegenda;
            if (temLegenda) ToolTip.SetTip(ctl, tr.Legenda);
            AutomationProperties.SetAccessibilityView(ctl, AccessibilityView.Raw);
            tela.Children.Add(ctl);
        }
    }

    // A fronteira certa para o desenho não é a janela: é o ScrollViewer que contém
    // a tela, descontadas as margens e os preenchimentos no caminho.
    static ScrollViewer? Contenedor(Control tela) {
        // Walks the logical parents and returns the nearest ScrollViewer, or null.
        for (var p = tela.Parent; p != null; p = p.Parent)
            if (p is ScrollViewer sv) return sv;
        return null;
    }

    static double Disponivel(Control tela, ScrollViewer? contenedor) {
        // Returns 0 while there is no container or it has not been laid out.
        if (contenedor == null || contenedor.Bounds.Width <= 0) return 0;
        double livre = contenedor.Bounds.Width;
        // Subtracts the margins of the canvas and of each ancestor up to the container, which
        // itself is excluded, plus the padding of templated controls. Example: 800 wide, canvas
        // margin 8 on each side and a parent padding of 12 on each side gives 800 - 16 - 24 = 760.
        for (Control? c = tela; c != null && c != contenedor; c = c.Parent as Control) {
            livre -= c.Margin.Left + c.Margin.Right;
            if (c is TemplatedControl tc) livre -= tc.Padding.Left + tc.Padding.Right;
        }
        return Math.Floor(livre);
    }

    /// <summary>
    /// Invariant culture means the decimal separator is '.'. Text that does not parse throws.
    /// </summary>
    static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Splits on spaces, ignoring empty entries, and then each pair on a comma. For example "0,10
    /// 5.5,20" becomes (0,10) and (5.5,20).
    /// </summary>
    static AvaloniaList<Point> Pontos(string dados) {
        var lista = new AvaloniaList<Point>();
        foreach (var par in dados.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            var v = par.Split(',');
            lista.Add(new Point(Num(v[0]), Num(v[1])));
        }
        return lista;
    }
}
