/*
 * Builds in code, not XAML, the control tree for one kakeibo row: a four-column grid whose texts
 * and bar width all come from bindings on the row's data context. The middle column stacks a
 * fixed-width track above the question, and the value and share sit right-aligned after it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>
/// View do kakeibo. Cada linha mostra o nome do grupo, uma barra sobre um trilho de largura
/// fixa, a pergunta do grupo logo abaixo da barra, o valor e a fatia do total.
/// </summary>
public partial class KakeiboView : UserControl
{
    /// <summary>
    /// Returns a fresh grid on each call; its bindings name no source, so they resolve against
    /// whatever DataContext the row inherits.
    /// </summary>
    private static Control CriarLinha()
    {
        // Widths: 130 for the group name, the remaining space for the bar and question, 90 for the
        // value and 70 for the share.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("130,*,90,70"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var grupo = new TextBlock();
        Grid.SetColumn(grupo, 0);
        grupo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        AutomationProperties.SetAutomationId(grupo, "kak-linha-grupo");
        linha.Children.Add(grupo);

        var centro = new StackPanel { Spacing = 2 };
        Grid.SetColumn(centro, 1);
        linha.Children.Add(centro);

        var trilho = new Border
        {
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 260,
        };
        // A dynamic resource keeps the brush in step with theme changes made after the row is
        // built.
        trilho.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Neutral200Brush"));
        centro.Children.Add(trilho);

        var barra = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        barra.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SuccessBrush"));
        // Largura is used directly as a width in pixels against the 260-pixel track, and the bar
        // stretches to the track's 10-pixel height.
        barra.Bind(Layoutable.WidthProperty, new Binding("Largura"));
        AutomationProperties.SetAutomationId(barra, "kak-linha-barra");
        trilho.Child = barra;

        var pergunta = new TextBlock { TextWrapping = TextWrapping.Wrap };
        pergunta.Bind(TextBlock.TextProperty, new Binding("Pergunta"));
        pergunta.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(pergunta, "kak-linha-pergunta");
        centro.Children.Add(pergunta);

        var valor = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        AutomationProperties.SetAutomationId(valor, "kak-linha-valor");
        linha.Children.Add(valor);

        var fatia = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(fatia, 3);
        fatia.Bind(TextBlock.TextProperty, new Binding("FatiaFmt"));
        AutomationProperties.SetAutomationId(fatia, "kak-linha-fatia");
        linha.Children.Add(fatia);

        return linha;
    }
}
