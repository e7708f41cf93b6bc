/*
 * Builds, in code, the Avalonia controls used as data templates for plain text items, warning
 * items and a panel per card without purchases. Each template ignores its arguments and creates a
 * fresh control per item, and every binding resolves against that item as DataContext. The card
 * panel stacks a header (name plus register button), a summary and an error line.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ImplantacaoView : UserControl
{
    /// <summary>
    /// The two warning templates both call CriarAviso, so their items render identically.
    /// </summary>
    internal static readonly IDataTemplate AvisoTemplate =
        new FuncDataTemplate<object>((_, _) => CriarAviso());

    internal static readonly IDataTemplate AvisoSecundarioTemplate =
        new FuncDataTemplate<object>((_, _) => CriarAviso());

    internal static readonly IDataTemplate CartaoSemCompraTemplate =
        new FuncDataTemplate<object>((_, _) => CriarCartaoSemCompra());

    internal static readonly IDataTemplate TextoTemplate =
        new FuncDataTemplate<object>((_, _) => CriarTexto());

    private static TextBlock CriarAviso()
    {
        // A Binding with no path binds Text to the whole DataContext, so the item itself is shown
        // as text.
        var texto = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
        // The "aviso" style class is the only difference from CriarTexto and lets style selectors
        // single out warnings.
        texto.Classes.Add("aviso");
        return texto;
    }

    private static TextBlock CriarTexto()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
    }

    private static StackPanel CriarCartaoSemCompra()
    {
        // "Cartao.Nome" reads Nome from the item's Cartao property; the paths below are also
        // relative to the item.
        var titulo = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Cartao.Nome"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };

        var registrar = new Button
        {
            [!ContentControl.ContentProperty] = new Binding("TextoRegistrar"),
            [!InputElement.IsEnabledProperty] = new Binding("PodeRegistrar"),
            [!Button.CommandProperty] = new Binding("RegistrarCommand"),
            [!AutomationProperties.NameProperty] = new Binding("NomeAcessivelRegistrar"),
        };
        registrar.Classes.Add("primary");
        // The tooltip says that, for each paid invoice lacking purchases, one expense is
        // registered with the paid amount on the invoice date.
        ToolTip.SetTip(registrar, "Registra, para cada fatura paga sem as compras, uma despesa «Compras do cartão (sem detalhe)» no valor pago, na data da fatura");
        // Every card's button gets this same fixed automation id.
        AutomationProperties.SetAutomationId(registrar, "impl-cartao-sem-compra-registrar");

        // A WrapPanel lets the button drop below the title when space is narrow.
        var cabecalho = new WrapPanel();
        cabecalho.Children.Add(titulo);
        cabecalho.Children.Add(registrar);

        var resumo = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Resumo"),
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("Resumo") { Converter = StringConverters.IsNotNullOrEmpty },
        };
        resumo.Classes.Add("footnote");

        var erro = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Erro"),
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("Erro") { Converter = StringConverters.IsNotNullOrEmpty },
        };
        erro.Classes.Add("error");

        var painel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 2, 0, 2),
        };
        painel.Children.Add(cabecalho);
        painel.Children.Add(resumo);
        painel.Children.Add(erro);
        return painel;
    }
}
