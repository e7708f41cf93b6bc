/*
 * Builds, in code, the controls for one row of a spending list, one row of a net-worth-by-month
 * list, and one column header cell. Each factory returns a new control whose texts, bar width and
 * tooltip are bound by path to the data context the control receives. That context is expected to
 * expose Nome, Largura, ValorFmt, FatiaFmt, CompetenciaFmt, TotalFmt, RessalvaFmt and DicaFmt,
 * with formatting and scaling done there rather than here. Automation ids on the bound parts let
 * UI automation locate them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class RelatoriosView : UserControl
{
    private static Control CriarLinhaGasto()
    {
        // Fixed column widths keep every spending row aligned with the others: name, bar track,
        // value, share.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,320,110,70"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var nome = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nome, 0);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        AutomationProperties.SetAutomationId(nome, "rel-gasto-nome");
        grade.Children.Add(nome);

        // The 300-pixel track sits left-aligned in its 320 column and gives the bar a visible
        // background for the unfilled part.
        var fundo = new Border
        {
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 300,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(fundo, 1);
        // Brushes come from resource observables, so they update if the resource changes after the
        // row is created.
        fundo.Bind(Border.BackgroundProperty, fundo.GetResourceObservable("Neutral200Brush"));
        grade.Children.Add(fundo);

        var barra = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        barra.Bind(Border.BackgroundProperty, barra.GetResourceObservable("Blue600Brush"));
        // Largura is used directly as a pixel width, so a value of 150 fills half of the 300-pixel
        // track; with no height of its own the bar stretches to the track's 10 pixels.
        barra.Bind(Layoutable.WidthProperty, new Binding("Largura"));
        AutomationProperties.SetAutomationId(barra, "rel-gasto-barra");
        fundo.Child = barra;

        var valor = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        AutomationProperties.SetAutomationId(valor, "rel-gasto-valor");
        grade.Children.Add(valor);

        var fatia = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(fatia, 3);
        fatia.Bind(TextBlock.TextProperty, new Binding("FatiaFmt"));
        AutomationProperties.SetAutomationId(fatia, "rel-gasto-fatia");
        grade.Children.Add(fatia);

        return grade;
    }

    private static Control CriarLinhaPatrimonio()
    {
        // The star-sized last column gives the caveat text whatever width remains.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,160,*"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var mes = new TextBlock();
        Grid.SetColumn(mes, 0);
        mes.Bind(TextBlock.TextProperty, new Binding("CompetenciaFmt"));
        mes.Classes.Add("secundario");
        AutomationProperties.SetAutomationId(mes, "rel-patr-mes");
        grade.Children.Add(mes);

        var total = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(total, 1);
        total.Bind(TextBlock.TextProperty, new Binding("TotalFmt"));
        AutomationProperties.SetAutomationId(total, "rel-patr-total");
        grade.Children.Add(total);

        var ressalva = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(ressalva, 2);
        ressalva.Bind(TextBlock.TextProperty, new Binding("RessalvaFmt"));
        ressalva.Classes.Add("secundario");
        // The tooltip is bound to DicaFmt, not to the caveat text itself: on hover it says what
        // unlocks the gap.
        ressalva.Bind(ToolTip.TipProperty, new Binding("DicaFmt"));
        AutomationProperties.SetAutomationId(ressalva, "rel-patr-ressalva");
        grade.Children.Add(ressalva);

        return grade;
    }


    private static Control CriarCabecalhoGrade()
    {
        var cabecalho = new TextBlock
        {
            Width = 74,
            Padding = new Thickness(0, 0, 4, 0),
            TextAlignment = TextAlignment.Right
        };
        // A pathless Binding binds to the data context itself, so each header cell shows the value
        // it is given, right-aligned within 74 pixels.
        cabecalho.Bind(TextBlock.TextProperty, new Binding());
        cabecalho.Classes.Add("cabecalho-grade");
        return cabecalho;
    }
}
