/*
 * Builds one row of a slice table as a six-column grid of text blocks, each bound to a property of
 * the row's data context and given an automation id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace BRABELIX.App.Views;

public partial class KakeiboView : UserControl
{
    /// <summary>Linha de uma fatia: nome, planejado, realizado e desvio, com os valores alinhados à direita.</summary>
    private static Control CriarLinhaFatia()
    {
        // Fixed column widths give every row built here the same column positions, so cells of
        // stacked rows line up.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("130,90,100,90,100,90"),
            Margin = new Thickness(0, 3, 0, 3)
        };
        // Only the name column is left-aligned; the five value columns are right-aligned.
        AdicionarCelulaFatia(grid, 0, "Rotulo", "kak-fatia-nome", alinharDireita: false);
        AdicionarCelulaFatia(grid, 1, "PlanejadoFmt", "kak-fatia-planejado", alinharDireita: true);
        AdicionarCelulaFatia(grid, 2, "PlanejadoValorFmt", "kak-fatia-planejado-valor", alinharDireita: true);
        AdicionarCelulaFatia(grid, 3, "RealizadoFmt", "kak-fatia-realizado", alinharDireita: true);
        AdicionarCelulaFatia(grid, 4, "RealizadoValorFmt", "kak-fatia-realizado-valor", alinharDireita: true);
        AdicionarCelulaFatia(grid, 5, "DesvioFmt", "kak-fatia-desvio", alinharDireita: true);
        return grid;
    }

    private static void AdicionarCelulaFatia(Grid grid, int coluna, string caminho, string automationId, bool alinharDireita)
    {
        var texto = new TextBlock();
        grid.Children.Add(texto);
        Grid.SetColumn(texto, coluna);
        // The path resolves against the inherited DataContext, so each row shows the item it is
        // given.
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        if (alinharDireita) texto.HorizontalAlignment = HorizontalAlignment.Right;
        // Gives each cell a stable id for UI automation.
        AutomationProperties.SetAutomationId(texto, automationId);
    }
}
