/*
 * Builds one row of the wallet table in code as an Avalonia Grid. Value columns sit at even
 * indices 0 to 16, with 6px spacer columns at the odd indices between them. Every cell binds by
 * property path to the row's data context. The helpers create the columns and the right-aligned
 * bound text blocks, and attach style classes from boolean bindings. Shared size groups line up
 * the columns across rows only when an ancestor sets Grid.IsSharedSizeScope.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class CarteiraView : UserControl
{
    // Linha da tabela da carteira: colunas de valores com espaçadores de 6px entre elas.
    private static Control CriarLinhaCarteira()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(ColunaValor(90, "c0"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        grid.ColumnDefinitions.Add(ColunaValor(70, "c1"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        grid.ColumnDefinitions.Add(ColunaValor(110, "c2"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        grid.ColumnDefinitions.Add(ColunaValor(110, "c3"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        grid.ColumnDefinitions.Add(ColunaValor(110, "c4"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        grid.ColumnDefinitions.Add(ColunaValor(120, "c5"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        grid.ColumnDefinitions.Add(ColunaValor(130, "c6"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        grid.ColumnDefinitions.Add(ColunaValor(80, "cpct"));
        grid.ColumnDefinitions.Add(ColunaEspaco());
        // The last column, index 16, is star-sized and takes whatever width is left, but never
        // less than 40.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 40, SharedSizeGroup = "c7" });

        // The name cell keeps the default left alignment, unlike the value cells.
        var nome = new TextBlock();
        Grid.SetColumn(nome, 0);
        nome.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(nome);

        // Value cells go only at even indices; indices 1, 3 and so on are the spacers added above.
        grid.Children.Add(TextoValor(2, "ResultadoFormatado"));
        grid.Children.Add(TextoValor(4, "BonificacaoFormatada"));
        grid.Children.Add(TextoValor(6, "CdbFormatado"));

        var lci = TextoValor(8, "LciFormatado");
        MarcarTraco(lci);
        grid.Children.Add(lci);

        var lca = TextoValor(10, "LcaFormatado");
        MarcarTraco(lca);
        grid.Children.Add(lca);

        var resultado = TextoValor(12, "RendaOutrosFormatado");
        // The automation id gives UI automation a fixed handle on this cell.
        AutomationProperties.SetAutomationId(resultado, "carteira-linha-resultado");
        MarcarSinal(resultado);
        MarcarTraco(resultado);
        // With Polite, screen readers announce a changed value without interrupting current
        // speech.
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
        grid.Children.Add(resultado);

        var resultadoPercentual = TextoValor(14, "ResultadoPercentualFormatado");
        AutomationProperties.SetAutomationId(resultadoPercentual, "carteira-linha-resultado-percentual");
        MarcarSinal(resultadoPercentual);
        MarcarTraco(resultadoPercentual);
        grid.Children.Add(resultadoPercentual);

        // This panel fills the star column, 16, so the source text gets the leftover width.
        var painel = new DockPanel { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(painel, 16);
        grid.Children.Add(painel);

        // It is docked left at a fixed 100px, so the source block, added last, fills the rest of
        // the DockPanel.
        var percentual = new TextBlock { Width = 100, TextAlignment = TextAlignment.Right };
        DockPanel.SetDock(percentual, Dock.Left);
        percentual.Bind(TextBlock.TextProperty, new Binding("ResultadoPercentualFormatado"));
        AutomationProperties.SetAutomationId(percentual, "carteira-linha-percentual");
        painel.Children.Add(percentual);

        var fonte = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 0, 0, 0)
        };
        fonte.Bind(TextBlock.TextProperty, new Binding("Fonte"));
        fonte.Classes.Add("muted");
        // The tooltip comes from a separate Tooltip property, not from the displayed Fonte text.
        fonte.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        AutomationProperties.SetAutomationId(fonte, "carteira-linha-fonte");
        painel.Children.Add(fonte);

        return grid;
    }

    /// <summary>
    /// With pixel units, MinWidth 40 only matters if largura is below 40; every call here passes 70
    /// or more.
    /// </summary>
    private static ColumnDefinition ColunaValor(double largura, string grupo) =>
        new(largura, GridUnitType.Pixel) { MinWidth = 40, SharedSizeGroup = grupo };

    /// <summary>
    /// Spacers have no shared group; they are the same fixed 6px in every row.
    /// </summary>
    private static ColumnDefinition ColunaEspaco() => new(6, GridUnitType.Pixel);

    private static TextBlock TextoValor(int coluna, string caminho)
    {
        // Right alignment lines numbers up on their last digit.
        var texto = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(texto, coluna);
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        return texto;
    }

    // Valores sem rescaldo aparecem como traço.
    private static void MarcarTraco(TextBlock texto) =>
        texto.BindClass("traco", new Binding("!HaRescaldo"), null);

    /// <summary>
    /// The "pos" and "neg" classes follow two separate flags, so a row can have neither class and
    /// keep the default style.
    /// </summary>
    private static void MarcarSinal(TextBlock texto)
    {
        texto.BindClass("pos", new Binding("ResultadoPositivo"), null);
        texto.BindClass("neg", new Binding("ResultadoNegativo"), null);
    }
}
