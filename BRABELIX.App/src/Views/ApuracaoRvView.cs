using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Apuracao de renda variavel por caixa.
/// </summary>
public partial class ApuracaoRvView : UserControl
{
    /// <summary>
    /// Linha de cada caixa na apuracao: vendas, ganho, base de calculo,
    /// aliquota, imposto, IRRF e situacao.
    /// </summary>
    public static readonly IDataTemplate LinhaCaixaTemplate =
        new FuncDataTemplate<object>((_, _) => CriarLinhaCaixa());

    /// <summary>
    /// Builds a fresh row for each item; bindings resolve against the row's DataContext.
    /// </summary>
    private static Control CriarLinhaCaixa()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,*,*,*,70,*,*,90")
        };
        // The row's accessible name comes from the item's NomeAcessivel, so a screen reader
        // announces the whole row in one phrase instead of reading each cell.
        grid.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        var nome = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(nome, 0);
        nome.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        // The tooltip repeats the name because ellipsis trimming can cut off long account names.
        nome.Bind(ToolTip.TipProperty, new Binding("Rotulo"));
        AutomationProperties.SetAutomationId(nome, "rv-caixa-nome");
        grid.Children.Add(nome);

        AdicionarValor(grid, 1, "Vendas", "rv-caixa-vendas");
        AdicionarValor(grid, 2, "Resultado", "rv-caixa-ganho");
        AdicionarValor(grid, 3, "Base", "rv-caixa-base");
        AdicionarValor(grid, 4, "Aliquota", "rv-caixa-aliquota");
        AdicionarValor(grid, 5, "Imposto", "rv-caixa-imposto");
        AdicionarValor(grid, 6, "Irrf", "rv-caixa-irrf");

        var situacao = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(situacao, 7);
        situacao.Bind(TextBlock.TextProperty, new Binding("Isencao"));
        situacao.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(situacao, "rv-caixa-situacao");
        grid.Children.Add(situacao);

        return grid;
    }

    /// <summary>
    /// Each value cell is right-aligned so figures line up by digit, and gets a fixed automation id
    /// so tests can read the totals per column.
    /// </summary>
    private static void AdicionarValor(Grid grid, int coluna, string propriedade, string automationId)
    {
        var texto = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(texto, coluna);
        texto.Bind(TextBlock.TextProperty, new Binding(propriedade));
        AutomationProperties.SetAutomationId(texto, automationId);
        grid.Children.Add(texto);
    }
}
