/*
 * Builds, in code rather than markup, the controls for two kinds of list rows in this view: a
 * pending-item row whose button appears only when a route exists, and a mirror line showing a
 * name, a short total and a status note beneath. Every displayed value comes from bindings to the
 * row's data context, so the rows hold no state of their own, and the bound property names are
 * resolved only at runtime.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class EspelhoDirpfView : UserControl
{
    /// <summary>
    /// The button sits in the Auto column so the wrapping text takes the remaining width. The
    /// button's Tag receives the bound Rota, and its clicks go to AoResolver.
    /// </summary>
    private Control CriarLinhaPendencia()
    {
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var descricao = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(descricao, 0);
        descricao.Bind(TextBlock.TextProperty, new Binding("Texto"));
        grade.Children.Add(descricao);

        var resolver = new Button
        {
            Content = "Abrir a tela",
            Padding = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        resolver.Classes.Add("link");
        Grid.SetColumn(resolver, 1);
        resolver.Bind(Visual.IsVisibleProperty, new Binding("TemRota"));
        resolver.Bind(Control.TagProperty, new Binding("Rota"));
        resolver.Click += AoResolver;
        // Every row built here gets this same automation id, so the id does not tell one row's
        // button from another's.
        AutomationProperties.SetAutomationId(resolver, "espelho-pendencia-resolver");
        AutomationProperties.SetName(resolver, "Abrir a tela onde esta pendência se resolve");
        grade.Children.Add(resolver);

        return grade;
    }

    /// <summary>
    /// Items stack vertically, and a StackPanel does not virtualize them.
    /// </summary>
    private static Panel CriarPainelDeItens() => new StackPanel();

    private static Control CriarLinhaDoEspelho()
    {
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(2, 1, 2, 1)
        };

        var rotulo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(rotulo, 0);
        rotulo.Bind(TextBlock.TextProperty, new Binding("Nome"));
        grade.Children.Add(rotulo);

        var valor = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(valor, 1);
        valor.Bind(TextBlock.TextProperty, new Binding("TotalCurto"));
        grade.Children.Add(valor);

        var aviso = new TextBlock { Text = "incompleta" };
        aviso.Classes.Add("footnote");
        var pilula = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 0, 0),
            Child = aviso
        };
        pilula.Classes.Add("pilula");
        pilula.Classes.Add("recolher");
        // Both notes share row 1 and span both columns, so they overlap in the same cell. Which
        // one is visible depends only on the Parcial and VaziaECompleta bindings.
        Grid.SetRow(pilula, 1);
        Grid.SetColumnSpan(pilula, 2);
        pilula.Bind(Visual.IsVisibleProperty, new Binding("Parcial"));
        grade.Children.Add(pilula);

        var nada = new TextBlock { Text = "nada a declarar" };
        nada.Classes.Add("footnote");
        Grid.SetRow(nada, 1);
        Grid.SetColumnSpan(nada, 2);
        nada.Bind(Visual.IsVisibleProperty, new Binding("VaziaECompleta"));
        grade.Children.Add(nada);

        return grade;
    }
}
