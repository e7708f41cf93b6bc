using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class RelatoriosView : UserControl
{
    /// <summary>
    /// Builds one grade row: fixed-width name column, one cell per item in Celulas, then the total.
    /// Column widths (160, 74 per cell, 100) must match any header row, or the columns drift out of
    /// line.
    /// </summary>
    private static Control CriarLinhaGrade()
    {
        var linha = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 2)
        };
        AutomationProperties.SetAutomationId(linha, "rel-grade-linha");
        linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        // ZIndex 1 on the name and total columns, with the card brush as background, lets them
        // paint over value cells that pass beneath them, which keeps both columns visually fixed.
        var colunaNome = new StackPanel { Width = 160, ZIndex = 1 };
        colunaNome.Classes.Add("grade-fixa-nome");
        // The background comes from a resource observable, so it follows a theme change at
        // runtime; a plain assignment would keep the old brush.
        colunaNome.Bind(Panel.BackgroundProperty, colunaNome.GetResourceObservable("CartaoBrush"));

        var nome = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        nome.Bind(ToolTip.TipProperty, new Binding("NomeInteiro"));
        // Only rows that are not a category get the bold class, so category rows read as
        // indented detail under their group.
        nome.BindClass("grade-forte", new Binding("!EhCategoria"), null);
        nome.BindClass("grade-secao", new Binding("EhSecao"), null);
        AutomationProperties.SetAutomationId(nome, "rel-grade-nome");
        colunaNome.Children.Add(nome);

        var detalhe = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        detalhe.Classes.Add("footnote");
        detalhe.Bind(Visual.IsVisibleProperty, new Binding("TemDetalhe"));
        AutomationProperties.SetAutomationId(detalhe, "rel-grade-nome-detalhe");
        colunaNome.Children.Add(detalhe);

        linha.Children.Add(colunaNome);

        // The items panel and item template are factories, so every row gets its own StackPanel
        // and cells; one shared control would be reparented between rows.
        var valores = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => CriarPainelHorizontal()),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CriarCelulaGrade())
        };
        valores.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celulas"));
        linha.Children.Add(valores);

        var total = new TextBlock
        {
            Width = 100,
            Padding = new Thickness(0, 0, 4, 0),
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold,
            ZIndex = 1
        };
        total.Bind(TextBlock.TextProperty, new Binding("TotalFmt"));
        AutomationProperties.SetAutomationId(total, "rel-grade-total");
        total.Bind(ToolTip.TipProperty, new Binding("DicaDoTotal"));
        total.Classes.Add("grade-fixa-total");
        total.Bind(TextBlock.BackgroundProperty, total.GetResourceObservable("CartaoBrush"));
        linha.Children.Add(total);

        return linha;
    }

    private static StackPanel CriarPainelHorizontal()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    private static Control CriarCelulaGrade()
    {
        var celula = new TextBlock
        {
            Width = 74,
            Padding = new Thickness(0, 0, 4, 0),
            TextAlignment = TextAlignment.Right
        };
        // The empty-path binding shows the item itself, so each entry in Celulas is expected to
        // already be display text.
        celula.Bind(TextBlock.TextProperty, new Binding());
        AutomationProperties.SetAutomationId(celula, "rel-grade-celula");
        return celula;
    }

    private static WrapPanel CriarPainelQuebra()
    {
        return new WrapPanel();
    }

    private static Control CriarCategoriaEvolucao()
    {
        var categoria = new CheckBox { Margin = new Thickness(0, 0, 16, 2) };
        categoria.Bind(ContentControl.ContentProperty, new Binding("Rotulo"));
        // Binds both ways by default, so ticking a box writes Marcada back to the category's
        // view model.
        categoria.Bind(ToggleButton.IsCheckedProperty, new Binding("Marcada"));
        AutomationProperties.SetAutomationId(categoria, "rel-evolucao-categoria");
        categoria.Bind(AutomationProperties.NameProperty, new Binding("Rotulo"));
        return categoria;
    }
}
