/*
 * Builds in code the layout of one crypto custody row: a six-column grid whose text cells are
 * bound by path to properties of the data context the row receives. CriarLinhaCripto lays out and
 * styles the cells. It hands creation, placement, binding and automation id to CriarCelula, then
 * adds a second-row caveat shown only when TemRessalva is true.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>
/// View da tela principal de apuração cripto — usuário padrão: rastreio da
/// custódia no exterior, sem termos técnicos no caminho principal do usuário.
/// </summary>
public partial class ApuracaoCriptoView : UserControl
{
    /// <summary>
    /// Monta a linha de uma custódia: origem, regime, volume, ganho, imposto,
    /// situação e, abaixo, a ressalva da custódia no exterior quando houver.
    /// </summary>
    private static Control CriarLinhaCripto()
    {
        // The first column is fixed at 140, the second takes the leftover width, then come three
        // 110-wide figure columns and 100 for status. Row 0 holds the cells and row 1 holds the
        // caveat.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*,110,110,110,100"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 4, 0, 4),
        };

        // CriarCelula sets no row, so every cell lands in row 0.
        var custodia = CriarCelula(grade, 0, "Custodia", "cripto-linha-custodia");

        var regime = CriarCelula(grade, 1, "Regime", "cripto-linha-regime");
        regime.Classes.Add("footnote");
        regime.TextWrapping = TextWrapping.Wrap;

        // The figure columns are right-aligned so their digits line up across rows.
        var volume = CriarCelula(grade, 2, "VolumeFmt", "cripto-linha-volume");
        volume.TextAlignment = TextAlignment.Right;

        var ganho = CriarCelula(grade, 3, "GanhoFmt", "cripto-linha-ganho");
        ganho.TextAlignment = TextAlignment.Right;

        var imposto = CriarCelula(grade, 4, "ImpostoFmt", "cripto-linha-imposto");
        imposto.TextAlignment = TextAlignment.Right;

        var situacao = CriarCelula(grade, 5, "SituacaoTxt", "cripto-linha-situacao");
        situacao.Classes.Add("footnote");
        situacao.Margin = new Thickness(12, 0, 0, 0);

        var ressalva = new TextBlock();
        grade.Children.Add(ressalva);
        // Row 1 with a span of all six columns places the caveat under the whole row, not under
        // one cell.
        Grid.SetRow(ressalva, 1);
        Grid.SetColumn(ressalva, 0);
        Grid.SetColumnSpan(ressalva, 6);
        ressalva.Bind(TextBlock.TextProperty, new Binding("Ressalva"));
        // When TemRessalva is false the block is hidden and leaves the Auto-sized second row
        // empty.
        ressalva.Bind(Visual.IsVisibleProperty, new Binding("TemRessalva"));
        ressalva.Classes.Add("footnote");
        ressalva.TextWrapping = TextWrapping.Wrap;
        ressalva.Margin = new Thickness(0, 2, 0, 0);
        AutomationProperties.SetAutomationId(ressalva, "cripto-linha-ressalva");
        AutomationProperties.SetName(ressalva, "Ressalva da custódia no exterior");

        return grade;
    }

    /// <summary>
    /// The cell is already added to the grid before it is returned, so callers only style it. The
    /// binding names no source, so it resolves against the inherited DataContext.
    /// </summary>
    private static TextBlock CriarCelula(Grid grade, int coluna, string caminho, string automationId)
    {
        var celula = new TextBlock();
        grade.Children.Add(celula);
        Grid.SetColumn(celula, coluna);
        celula.Bind(TextBlock.TextProperty, new Binding(caminho));
        AutomationProperties.SetAutomationId(celula, automationId);
        return celula;
    }
}
