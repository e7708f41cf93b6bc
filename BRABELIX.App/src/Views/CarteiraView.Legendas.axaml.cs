/*
 * Builds in code the controls for the portfolio view's legend rows, the two-column panel that
 * holds them, and each asset-class header row. Four static template properties wrap the builder
 * methods. Every time a template is applied, it calls its builder and gets a fresh control tree.
 * Both lambda parameters are ignored, so per-item content arrives only later, through string-path
 * bindings resolved against the data context the host assigns. Each text element gets an
 * automation ID so UI automation can find it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CarteiraView : UserControl
{
    // The builders below as the templates the markup (CarteiraView.axaml) and the grid use.
    public static FuncDataTemplate<ClasseDaLegendaVM> ModeloDaLegendaDasClasses { get; } = new((_, _) => CriarItemLegendaClasse());
    /// <summary>
    /// Same shape as the class template. The data item is ignored here; the row reads Dica, Cor,
    /// PercentualFmt and Rotulo through bindings.
    /// </summary>
    public static FuncDataTemplate<FatiaDaLegendaVM> ModeloDaLegendaDaRosca { get; } = new((_, _) => CriarItemLegendaAtivo());
    /// <summary>
    /// The method group is passed directly, because an items panel needs no data item.
    /// </summary>
    public static FuncTemplate<Panel?> PainelDaLegenda { get; } = new(CriarPainelLegenda);
    public static FuncDataTemplate<CabecalhoDeClasseVM> ModeloDoCabecalhoDaClasse { get; } = new((_, _) => CriarCabecalhoClasse());

    /// <summary>
    /// Builds one asset-class legend row; bindings resolve against the row's data context, which
    /// must expose NomeAcessivel, Cor, PercentualFmt, ValorFmt and Rotulo.
    /// </summary>
    private static Control CriarItemLegendaClasse()
    {
        var dockPanel = new DockPanel
        {
            Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
        };
        dockPanel.Bind(ToolTip.TipProperty, new Binding("NomeAcessivel"));

        var bolinha = new BolinhaDaCor
        {
            Width = 10.0,
            Height = 10.0,
            Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(bolinha, Dock.Left);
        bolinha.Bind(BolinhaDaCor.CorProperty, new Binding("Cor"));
        dockPanel.Children.Add(bolinha);

        // A fixed width with right alignment keeps the percentages lined up in one column across
        // rows.
        var percentual = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Width = 46.0,
            TextAlignment = TextAlignment.Right
        };
        // Controls docked Right stack inward in the order they are added. The percentage is added
        // first, so it sits at the far right, and the value sits just to its left.
        DockPanel.SetDock(percentual, Dock.Right);
        percentual.Bind(TextBlock.TextProperty, new Binding("PercentualFmt"));
        AutomationProperties.SetAutomationId(percentual, "carteira-classes-legenda-percentual");
        dockPanel.Children.Add(percentual);

        var valor = new TextBlock
        {
            Margin = new Thickness(6.0, 0.0, 0.0, 0.0),
            TextAlignment = TextAlignment.Right
        };
        DockPanel.SetDock(valor, Dock.Right);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        AutomationProperties.SetAutomationId(valor, "carteira-classes-legenda-valor");
        dockPanel.Children.Add(valor);

        var classe = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        classe.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        AutomationProperties.SetAutomationId(classe, "carteira-classes-legenda-classe");
        // Added last and undocked, so the DockPanel's default last-child fill gives the label
        // whatever width remains; long labels are cut with an ellipsis.
        dockPanel.Children.Add(classe);

        return dockPanel;
    }

    private static Panel CriarPainelLegenda()
    {
        // Rows follow from the item count: five items make three rows, and the last cell stays
        // empty.
        return new UniformGrid
        {
            Columns = 2
        };
    }

    private static Control CriarItemLegendaAtivo()
    {
        // The 12-unit right margin adds horizontal space after each ring legend entry, which the
        // class rows do not have.
        var dockPanel = new DockPanel
        {
            Margin = new Thickness(0.0, 2.0, 12.0, 2.0)
        };
        dockPanel.Bind(ToolTip.TipProperty, new Binding("Dica"));

        var bolinha = new BolinhaDaCor
        {
            Width = 10.0,
            Height = 10.0,
            Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(bolinha, Dock.Left);
        bolinha.Bind(BolinhaDaCor.CorProperty, new Binding("Cor"));
        dockPanel.Children.Add(bolinha);

        // Unlike the class row, this percentage has no fixed width, so it sizes to its text and
        // does not align across rows.
        var percentual = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(6.0, 0.0, 0.0, 0.0)
        };
        DockPanel.SetDock(percentual, Dock.Right);
        percentual.Bind(TextBlock.TextProperty, new Binding("PercentualFmt"));
        AutomationProperties.SetAutomationId(percentual, "carteira-legenda-percentual");
        dockPanel.Children.Add(percentual);

        var ativo = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        ativo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        AutomationProperties.SetAutomationId(ativo, "carteira-legenda-ativo");
        dockPanel.Children.Add(ativo);

        return dockPanel;
    }

    private static Control CriarCabecalhoClasse()
    {
        // The Auto column gives the class name its natural width, and the star column gives the
        // rest to the summary.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0.0, 6.0, 0.0, 2.0)
        };

        var classe = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(classe, 0);
        classe.Bind(TextBlock.TextProperty, new Binding("Classe"));
        AutomationProperties.SetAutomationId(classe, "carteira-classe");
        grid.Children.Add(classe);

        // The summary wraps instead of trimming, because its star column is bounded by the
        // remaining width.
        var subtotal = new TextBlock
        {
            Margin = new Thickness(12.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(subtotal, 1);
        // Applies any style whose selector targets the footnote class.
        subtotal.Classes.Add("footnote");
        subtotal.Bind(TextBlock.TextProperty, new Binding("Resumo"));
        AutomationProperties.SetAutomationId(subtotal, "carteira-classe-subtotal");
        grid.Children.Add(subtotal);

        return grid;
    }
}
