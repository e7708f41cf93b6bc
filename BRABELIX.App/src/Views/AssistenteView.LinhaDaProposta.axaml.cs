/*
 * Builds, entirely in code, the row that shows one proposal in the assistant panel, through a data
 * template that calls the builder once per item. Each control reads and writes its item only
 * through bindings by property name, resolved at runtime against the row's DataContext, so the row
 * keeps no state of its own. Automation ids and names on the repeat controls let UI automation and
 * screen readers find and announce them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>
/// Painel do Assistente.
/// </summary>
public partial class AssistenteView : UserControl
{
    /// <summary>
    /// Linha de uma proposta: marcação, título, detalhe, opções de repetição e valor à direita.
    /// </summary>
    /// <summary>Modelo de cada proposta (as saídas e as receitas que se repetem).</summary>
    public static readonly FuncDataTemplate<object> ModeloDaProposta =
        new FuncDataTemplate<object>((_, _) => CriarLinhaProposta());

    /// <summary>
    /// Returns a new three-column grid on each call. The template ignores both of its parameters,
    /// so the bound values come only from the DataContext that Avalonia assigns to the returned
    /// control. Column 0 holds the checkbox, column 1 the stacked texts and column 2 the value.
    /// </summary>
    internal static Control CriarLinhaProposta()
    {
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var marcar = new CheckBox();
        marcar.Bind(ToggleButton.IsCheckedProperty, new Binding("Marcado"));
        marcar.VerticalAlignment = VerticalAlignment.Center;
        // The accessible name binds to Descricao, the same text as the title, so assistive tools
        // announce the proposal instead of an unlabeled checkbox.
        marcar.Bind(AutomationProperties.NameProperty, new Binding("Descricao"));
        linha.Children.Add(marcar);

        var textos = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(4, 0, 12, 0),
        };
        // Column 1 is the star column and takes the leftover width, so long titles and details
        // wrap instead of pushing the value off the row.
        Grid.SetColumn(textos, 1);
        linha.Children.Add(textos);

        var titulo = new TextBlock();
        titulo.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        titulo.FontSize = 14;
        titulo.FontWeight = FontWeight.SemiBold;
        titulo.TextWrapping = TextWrapping.Wrap;
        textos.Children.Add(titulo);

        var detalhe = new TextBlock();
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        detalhe.Classes.Add("muted");
        detalhe.TextWrapping = TextWrapping.Wrap;
        textos.Children.Add(detalhe);

        var repetir = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 0),
        };
        AutomationProperties.SetAutomationId(repetir, "assist-rec-repetir");
        textos.Children.Add(repetir);

        repetir.Children.Add(new TextBlock
        {
            Text = "Repetir:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });

        // The three radio buttons share one parent and have no GroupName, so Avalonia treats them
        // as one group. Checking one clears the others, and each change reaches PorMeses,
        // AteDezembro or SemFim through its binding.
        var porMeses = new RadioButton { Content = "por" };
        porMeses.Bind(ToggleButton.IsCheckedProperty, new Binding("PorMeses"));
        porMeses.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(porMeses, "assist-rec-por-meses");
        AutomationProperties.SetName(porMeses, "Repetir por um número de meses");
        repetir.Children.Add(porMeses);

        var meses = new TextBox();
        // The month count is bound as raw text to MesesTxt, not as a number.
        meses.Bind(TextBox.TextProperty, new Binding("MesesTxt"));
        meses.Width = 56;
        meses.VerticalAlignment = VerticalAlignment.Center;
        meses.Margin = new Thickness(4, 0, 4, 0);
        AutomationProperties.SetAutomationId(meses, "assist-rec-meses");
        AutomationProperties.SetName(meses, "Repetir por quantos meses");
        repetir.Children.Add(meses);

        repetir.Children.Add(new TextBlock
        {
            Text = "meses",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });

        var ateDezembro = new RadioButton { Content = "até dezembro" };
        ateDezembro.Bind(ToggleButton.IsCheckedProperty, new Binding("AteDezembro"));
        ateDezembro.VerticalAlignment = VerticalAlignment.Center;
        ateDezembro.Margin = new Thickness(0, 0, 10, 0);
        AutomationProperties.SetAutomationId(ateDezembro, "assist-rec-ate-dezembro");
        AutomationProperties.SetName(ateDezembro, "Repetir até dezembro");
        repetir.Children.Add(ateDezembro);

        var semFim = new RadioButton { Content = "sem fim" };
        semFim.Bind(ToggleButton.IsCheckedProperty, new Binding("SemFim"));
        semFim.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(semFim, "assist-rec-sem-fim");
        AutomationProperties.SetName(semFim, "Repetir sem fim");
        repetir.Children.Add(semFim);

        // Sits in the Auto-sized right column, so its width follows the formatted ValorFmt text.
        var valor = new TextBlock();
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        valor.FontSize = 14;
        valor.VerticalAlignment = VerticalAlignment.Center;
        linha.Children.Add(valor);

        return linha;
    }
}
