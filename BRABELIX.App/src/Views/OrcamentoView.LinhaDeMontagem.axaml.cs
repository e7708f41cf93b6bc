/*
 * Builds, in code rather than markup, the visual row for each item of the assembly list, and
 * exposes it with two other row builders as static data templates. Each row is a three-column
 * grid: a checkbox, a stack of descriptive texts, and a right-aligned monthly-ceiling input. The
 * bindings name no source, so they resolve against the item the template sets as the row's
 * DataContext, and the row keeps no state of its own. Automation ids and accessible names on the
 * grid and its controls let UI tests and screen readers find each part.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class OrcamentoView : UserControl
{
    // The row builders (here and in OrcamentoView.EscolhaEDono) as the templates the markup uses.
    public static IDataTemplate ModeloDaMontagem { get; } = new FuncDataTemplate<ItemDoMontarVM>((_, _) => CriarLinhaDeMontagem());
    public static IDataTemplate ModeloDaEscolhaDePessoa { get; } = CriarTemplateEscolhaPessoa();
    public static IDataTemplate ModeloDoDono { get; } = CriarTemplateDonoItem();

    /// <summary>
    /// The template's lambda ignores both arguments, so every row is built identically and gets its
    /// data only through its DataContext.
    /// </summary>
    private static Control CriarLinhaDeMontagem()
    {
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,140"),
            Margin = new Thickness(0, 4, 0, 4)
        };
        AutomationProperties.SetAutomationId(linha, "orc-montar-item");
        linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        var marca = new CheckBox();
        Grid.SetColumn(marca, 0);
        // IsChecked binds two-way by default, so ticking the box writes back to Marcado.
        marca.Bind(CheckBox.IsCheckedProperty, new Binding("Marcado"));
        marca.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(marca, "orc-montar-marca");
        marca.Bind(AutomationProperties.NameProperty, new Binding("NomeDaMarca"));
        linha.Children.Add(marca);

        var detalhes = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(4, 0, 12, 0)
        };
        Grid.SetColumn(detalhes, 1);
        linha.Children.Add(detalhes);

        var categoria = new TextBlock();
        categoria.Bind(TextBlock.TextProperty, new Binding("Categoria"));
        categoria.FontWeight = FontWeight.SemiBold;
        categoria.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(categoria, "orc-montar-cat");
        detalhes.Children.Add(categoria);

        var origem = new TextBlock();
        origem.Bind(TextBlock.TextProperty, new Binding("Origem"));
        origem.Classes.Add("footnote");
        origem.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(origem, "orc-montar-origem");
        detalhes.Children.Add(origem);

        var nota = new TextBlock();
        nota.Bind(TextBlock.TextProperty, new Binding("Nota"));
        // When TemNota is false the note is hidden, so an item without a note adds no empty line
        // to the stack.
        nota.Bind(Visual.IsVisibleProperty, new Binding("TemNota"));
        nota.Classes.Add("footnote");
        nota.TextWrapping = TextWrapping.Wrap;
        // Reading the brush as a resource observable lets the colour follow resource changes
        // instead of being fixed once at build time.
        nota.Bind(TextBlock.ForegroundProperty, nota.GetResourceObservable("WarningDeepBrush"));
        AutomationProperties.SetAutomationId(nota, "orc-montar-nota");
        detalhes.Children.Add(nota);

        var teto = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(teto, 2);
        linha.Children.Add(teto);

        // Only this label is fixed text; everything else in the row is bound.
        var rotulo = new TextBlock { Text = "Teto por mês" };
        rotulo.Classes.Add("rotulo");
        teto.Children.Add(rotulo);

        var valor = new TextBox();
        // The mask is switched on before Text is bound, so the first value pushed from ValorDigitado
        // already passes through it.
        MascaraDeDinheiro.SetLigada(valor, true);
        valor.Bind(TextBox.TextProperty, new Binding("ValorDigitado"));
        valor.Width = 130;
        AutomationProperties.SetAutomationId(valor, "orc-montar-valor");
        valor.Bind(AutomationProperties.NameProperty, new Binding("NomeDoValor"));
        teto.Children.Add(valor);

        return linha;
    }
}
