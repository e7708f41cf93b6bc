/*
 * Builds the savings-account card as a static control tree whose text blocks, button and command
 * bind by path to properties of the DataContext the card inherits once it is placed in a view. The
 * card keeps no state of its own. Motivo and Retorno drive both their own text and their
 * visibility, so the card shows only the lines that currently have content.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
namespace BRABELIX.App.Views;

public partial class ImplantacaoView : UserControl
{
    /// <summary>
    /// Cartão que pergunta se a poupança da declaração passa a ser a
    /// aplicação automática: pergunta, título, nota, botão de ligar,
    /// motivo (só quando há) e retorno da operação (só quando há).
    /// </summary>
    private static Control CriarCartaoPoupanca()
    {
        // The top margin of 6 separates the card from whatever sits above it, while the "card"
        // class supplies the rest of its look through styles.
        var cartao = new Border
        {
            Margin = new Thickness(0, 6, 0, 0)
        };
        cartao.Classes.Add("card");

        var painel = new StackPanel { Spacing = 6 };
        cartao.Child = painel;

        var pergunta = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // Path-only bindings have no explicit source and resolve against the inherited
        // DataContext, so the text stays empty until the card is attached under a view model.
        pergunta.Bind(TextBlock.TextProperty, new Binding("Pergunta"));
        AutomationProperties.SetAutomationId(pergunta, "impl-poupanca-pergunta");
        painel.Children.Add(pergunta);

        var titulo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        AutomationProperties.SetAutomationId(titulo, "impl-poupanca-titulo");
        painel.Children.Add(titulo);

        var nota = new TextBlock { TextWrapping = TextWrapping.Wrap };
        nota.Classes.Add("footnote");
        nota.Bind(TextBlock.TextProperty, new Binding("Explicacao"));
        painel.Children.Add(nota);

        var ligar = new Button
        {
            Content = "Ligar como aplicação automática",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ligar.Classes.Add("primary");
        // When PodeLigar is false the button is disabled, independently of the command bound on
        // the next line.
        ligar.Bind(InputElement.IsEnabledProperty, new Binding("PodeLigar"));
        ligar.Bind(Button.CommandProperty, new Binding("LigarComoAplicacaoAutomaticaCommand"));
        ToolTip.SetTip(ligar, "A aplicação automática abre com o saldo da declaração, e a poupança fica em zero nesse dia e é arquivada; dá para desfazer");
        AutomationProperties.SetAutomationId(ligar, "impl-poupanca-ligar");
        AutomationProperties.SetName(ligar, "Ligar a poupança da declaração como a aplicação automática do Itaú");
        painel.Children.Add(ligar);

        var motivo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        motivo.Classes.Add("footnote");
        motivo.Bind(TextBlock.TextProperty, new Binding("Motivo"));
        // The same path goes through IsNotNullOrEmpty, so a null or "" Motivo hides the line and
        // the StackPanel leaves no gap for it; for example, "Sem saldo" shows it.
        motivo.Bind(Visual.IsVisibleProperty, new Binding("Motivo") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(motivo, "impl-poupanca-motivo");
        painel.Children.Add(motivo);

        var retorno = new TextBlock { TextWrapping = TextWrapping.Wrap };
        retorno.Classes.Add("error");
        retorno.Bind(TextBlock.TextProperty, new Binding("Retorno"));
        retorno.Bind(Visual.IsVisibleProperty, new Binding("Retorno") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(retorno, "impl-poupanca-retorno");
        // Polite lets screen readers announce a new Retorno without cutting off what they are
        // reading.
        AutomationProperties.SetLiveSetting(retorno, AutomationLiveSetting.Polite);
        painel.Children.Add(retorno);

        return cartao;
    }
}
