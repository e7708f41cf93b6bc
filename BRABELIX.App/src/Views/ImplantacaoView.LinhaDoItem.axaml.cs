/*
 * Builds, in code, the visual row for one declaration item: a six-column grid of bound text fields
 * and a Detalhes toggle, with a footnote beneath it. Every binding names a property of the row's
 * inherited DataContext, so the row shows whichever item it is placed on. The toggle and the
 * footnote share DetalhesAbertos, so the toggle alone shows or hides the footnote.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ImplantacaoView : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a fresh, independent row.
    /// </summary>
    private static Control CriarLinhaDoItem()
    {
        var painel = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Spacing = 2
        };

        // The five fixed columns total 546 pixels and the star column takes the rest, so at 800
        // pixels wide the label column gets 254.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,*,150,100,100,96")
        };
        painel.Children.Add(grade);

        var quadro = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(quadro, 0);
        quadro.Bind(TextBlock.TextProperty, new Binding("Quadro"));
        grade.Children.Add(quadro);

        // Long labels are cut with an ellipsis, so the tooltip repeats the full label.
        var rotulo = new RotuloDaLateral { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(rotulo, 1);
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        rotulo.Bind(ToolTip.TipProperty, new Binding("Rotulo"));
        grade.Children.Add(rotulo);

        var fonte = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(fonte, 2);
        fonte.Bind(TextBlock.TextProperty, new Binding("Fonte"));
        grade.Children.Add(fonte);

        var valor = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(valor, 3);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        grade.Children.Add(valor);

        var estado = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(estado, 4);
        estado.Bind(TextBlock.TextProperty, new Binding("Estado"));
        AutomationProperties.SetAutomationId(estado, "impl-item-estado");
        grade.Children.Add(estado);

        var detalhes = new ToggleButton
        {
            Content = "Detalhes",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detalhes, 5);
        detalhes.Classes.Add("detalhe");
        // Two-way mode makes a click write DetalhesAbertos back to the item, and that value drives
        // the footnote's visibility below.
        detalhes.Bind(ToggleButton.IsCheckedProperty, new Binding("DetalhesAbertos") { Mode = BindingMode.TwoWay });
        // Assistive technology gets the full situation as help text even while the footnote is
        // collapsed.
        detalhes.Bind(AutomationProperties.HelpTextProperty, new Binding("Situacao"));
        AutomationProperties.SetAutomationId(detalhes, "impl-item-detalhes");
        AutomationProperties.SetName(detalhes, "Mostrar a situação inteira deste item da declaração");
        grade.Children.Add(detalhes);

        // Added to the stack panel rather than the grid, so it spans the full row width under all
        // six columns.
        var situacao = new TextBlock { TextWrapping = TextWrapping.Wrap };
        situacao.Classes.Add("footnote");
        situacao.Bind(TextBlock.TextProperty, new Binding("Situacao"));
        situacao.Bind(Visual.IsVisibleProperty, new Binding("DetalhesAbertos"));
        AutomationProperties.SetAutomationId(situacao, "impl-item-situacao");
        painel.Children.Add(situacao);

        return painel;
    }
}
