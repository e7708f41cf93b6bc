/*
 * Builds, in code rather than markup, the card that shows one company on the cockpit home screen,
 * and exposes it as a shared data template whose factory returns a new card on each call. Every
 * text field is bound by property name to whatever object becomes the card's data context, so that
 * object must provide Nome, CaixaFmt, ContasFmt, EntradasFmt, SaidasFmt, ResultadoFmt, Negativo
 * and Positivo, or the fields stay empty. Most styling comes from class names. Automation ids let
 * UI tests find the card and its cash and result values.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>Code-behind do cockpit.</summary>
public partial class CockpitView : UserControl
{
    /// <summary>Modelo de cada empresa no Início.</summary>
    public static readonly Avalonia.Controls.Templates.FuncDataTemplate<object> ModeloEmpresa =
        new((_, _) => CriarCartaoEmpresa());

    /// <summary>Cartão de uma empresa no cockpit: nome, caixa de hoje e resumo do mês.</summary>
    private static Control CriarCartaoEmpresa()
    {
        // Margins only on the right and bottom, so neighbouring cards get a single 16-unit gap
        // instead of a doubled one.
        var cartao = new Border
        {
            Width = 320,
            Margin = new Thickness(0, 0, 16, 16),
        };
        cartao.Classes.Add("card");
        // Every card gets this same id, so it marks the kind of element, not a particular company.
        AutomationProperties.SetAutomationId(cartao, "cockpit-empresa");

        var painel = new StackPanel { Spacing = 4 };
        cartao.Child = painel;

        var nome = new TextBlock();
        painel.Children.Add(nome);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        nome.Classes.Add("h3");
        // Long names are cut with an ellipsis to fit the fixed width, and the tooltip bound to the
        // same Nome still shows the full text.
        nome.TextTrimming = TextTrimming.CharacterEllipsis;
        nome.Bind(ToolTip.TipProperty, new Binding("Nome"));

        var rotuloCaixa = new TextBlock { Text = "CAIXA HOJE" };
        rotuloCaixa.Classes.Add("kpi-rotulo");
        painel.Children.Add(rotuloCaixa);

        var caixa = new TextBlock();
        painel.Children.Add(caixa);
        caixa.Bind(TextBlock.TextProperty, new Binding("CaixaFmt"));
        caixa.Classes.Add("kpi-valor");
        AutomationProperties.SetAutomationId(caixa, "cockpit-empresa-caixa");

        var detalheCaixa = new TextBlock();
        painel.Children.Add(detalheCaixa);
        detalheCaixa.Bind(TextBlock.TextProperty, new Binding("ContasFmt"));
        detalheCaixa.Classes.Add("kpi-detalhe");

        // The label column takes the remaining width (*) and the value column sizes to its content
        // (Auto), which keeps the amounts right-aligned; one row each for entries, exits and
        // result.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(0, 8, 0, 0),
        };
        painel.Children.Add(grade);

        var rotuloEntradas = new TextBlock { Text = "Entradas do mês" };
        Grid.SetRow(rotuloEntradas, 0);
        Grid.SetColumn(rotuloEntradas, 0);
        rotuloEntradas.Classes.Add("kpi-detalhe");
        grade.Children.Add(rotuloEntradas);

        var entradas = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetRow(entradas, 0);
        Grid.SetColumn(entradas, 1);
        entradas.Bind(TextBlock.TextProperty, new Binding("EntradasFmt"));
        grade.Children.Add(entradas);

        var rotuloSaidas = new TextBlock { Text = "Saídas do mês" };
        Grid.SetRow(rotuloSaidas, 1);
        Grid.SetColumn(rotuloSaidas, 0);
        rotuloSaidas.Classes.Add("kpi-detalhe");
        grade.Children.Add(rotuloSaidas);

        var saidas = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetRow(saidas, 1);
        Grid.SetColumn(saidas, 1);
        saidas.Bind(TextBlock.TextProperty, new Binding("SaidasFmt"));
        grade.Children.Add(saidas);

        var rotuloResultado = new TextBlock
        {
            Text = "Resultado do mês",
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetRow(rotuloResultado, 2);
        Grid.SetColumn(rotuloResultado, 0);
        rotuloResultado.Classes.Add("kpi-detalhe");
        grade.Children.Add(rotuloResultado);

        var resultado = new TextBlock();
        grade.Children.Add(resultado);
        Grid.SetRow(resultado, 2);
        Grid.SetColumn(resultado, 1);
        resultado.Bind(TextBlock.TextProperty, new Binding("ResultadoFmt"));
        // Each class follows its own boolean, so if both Negativo and Positivo are false the value
        // shows with neither class.
        resultado.BindClass("neg", new Binding("Negativo"), null);
        resultado.BindClass("pos", new Binding("Positivo"), null);
        resultado.FontWeight = FontWeight.SemiBold;
        resultado.TextAlignment = TextAlignment.Right;
        // Polite asks screen readers to announce a changed result without interrupting what they
        // are reading.
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(resultado, "cockpit-empresa-resultado");

        return cartao;
    }
}
