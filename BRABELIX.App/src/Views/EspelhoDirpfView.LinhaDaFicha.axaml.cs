/*
 * Builds, in code, the visual for one row of a form list: a description with an optional detail
 * line on the left, then a previous value and a current value, both right-aligned. Every text is
 * bound by property name, so the row shows whichever item becomes its data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>Espelho DIRPF: juros com IR pendente + imóveis/bens a pré-preencher.</summary>
public partial class EspelhoDirpfView : UserControl
{
    /// <summary>Linha da ficha: descrição/detalhe, valor anterior e valor.</summary>
    private static Control CriarLinhaFicha()
    {
        var descricao = new TextBlock { TextWrapping = TextWrapping.Wrap };
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        AutomationProperties.SetAutomationId(descricao, "ficha-linha-descricao");

        var detalhe = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        detalhe.Classes.Add("footnote");
        detalhe.Bind(ToolTip.TipProperty, new Binding("Detalhe"));
        // The detail line appears only when TemDetalhe is true, and its tooltip repeats the same
        // text.
        detalhe.Bind(Visual.IsVisibleProperty, new Binding("TemDetalhe"));
        AutomationProperties.SetAutomationId(detalhe, "ficha-linha-detalhe");

        var textos = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 12, 0),
        };
        // Column indices 0, 1 and 2 must match the three column definitions declared on the grid
        // below.
        Grid.SetColumn(textos, 0);
        textos.Children.Add(descricao);
        textos.Children.Add(detalhe);

        var valorAnterior = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(valorAnterior, 1);
        valorAnterior.Bind(TextBlock.TextProperty, new Binding("ValorAnteriorFmt"));
        valorAnterior.Classes.Add("muted");
        // Visibility follows the raw ValorAnterior being non-null, while the text comes from
        // ValorAnteriorFmt, so a null previous value hides this cell whatever its formatted string
        // holds.
        valorAnterior.Bind(Visual.IsVisibleProperty, new Binding("ValorAnterior") { Converter = ObjectConverters.IsNotNull });
        AutomationProperties.SetAutomationId(valorAnterior, "ficha-linha-valor-anterior");

        var valor = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        AutomationProperties.SetAutomationId(valor, "ficha-linha-valor");

        // Column 0 takes the remaining width. Both value columns are fixed at 140, so values line
        // up across separately built rows, and a hidden previous value still keeps its space.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("*,140,140") };
        grade.Children.Add(textos);
        grade.Children.Add(valorAnterior);
        grade.Children.Add(valor);

        var borda = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 7, 0, 7),
            Child = grade,
        };
        // As a dynamic resource, the one-pixel bottom divider picks up later changes to FioBrush.
        borda.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FioBrush"));
        return borda;
    }
}
