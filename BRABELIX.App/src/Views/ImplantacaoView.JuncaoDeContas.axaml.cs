/*
 * Builds, in code rather than markup, the two pieces of the ImplantacaoView that deal with merging
 * the declaration account and the Open Finance account: a card that offers the merge, and a row
 * for a merge already made. Both methods are static and set no DataContext. Every text, enabled
 * state, visibility and command comes from string-path bindings, which resolve against whatever
 * DataContext the returned control inherits. Each call returns a fresh control tree.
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
    /// Cartão que propõe juntar a conta da declaração e a conta do Open Finance
    /// numa só: título, prévia, botão, motivo do bloqueio e retorno de erro.
    /// </summary>
    private static Control CriarCartaoJuntar()
    {
        var titulo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // The path is resolved only at runtime, so renaming the view-model property without
        // changing this string leaves the title blank rather than breaking the build.
        titulo.Bind(TextBlock.TextProperty, new Binding("JuntarTitulo"));

        var previa = new TextBlock { TextWrapping = TextWrapping.Wrap };
        previa.Classes.Add("footnote");
        previa.Bind(TextBlock.TextProperty, new Binding("JuntarPrevia"));
        AutomationProperties.SetAutomationId(previa, "impl-dobro-previa");

        var juntar = new Button
        {
            Content = "Juntar as duas contas",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        juntar.Classes.Add("primary");
        // Enabled state is bound to PodeJuntar on its own, separately from the command bound on
        // the next line.
        juntar.Bind(InputElement.IsEnabledProperty, new Binding("PodeJuntar"));
        juntar.Bind(Button.CommandProperty, new Binding("JuntarCommand"));
        ToolTip.SetTip(juntar, "Deixa uma conta só: o saldo de 31/12 da declaração e, depois dele, o que o Open Finance trouxe");
        AutomationProperties.SetAutomationId(juntar, "impl-juntar");
        AutomationProperties.SetName(juntar, "Juntar a conta da declaração e a conta do Open Finance");

        var motivo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        motivo.Classes.Add("footnote");
        motivo.Bind(TextBlock.TextProperty, new Binding("JuntarMotivo"));
        // Null and an empty string both hide the reason, so it takes no room in the panel while
        // the view model supplies no text.
        motivo.Bind(Visual.IsVisibleProperty,
            new Binding("JuntarMotivo") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(motivo, "impl-juntar-motivo");

        var retorno = new TextBlock { TextWrapping = TextWrapping.Wrap };
        retorno.Classes.Add("error");
        retorno.Bind(TextBlock.TextProperty, new Binding("JuntarRetorno"));
        // Follows the same rule as the reason: the error line shows only while JuntarRetorno holds
        // a non-empty message.
        retorno.Bind(Visual.IsVisibleProperty,
            new Binding("JuntarRetorno") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(retorno, "impl-juntar-retorno");
        // With the Polite live setting, a screen reader can announce a new error when the text
        // changes, without cutting off what it is already reading.
        AutomationProperties.SetLiveSetting(retorno, AutomationLiveSetting.Polite);

        // Children stack top to bottom in the order they are added: title, preview, button,
        // reason, error.
        var painel = new StackPanel { Spacing = 6 };
        painel.Children.Add(titulo);
        painel.Children.Add(previa);
        painel.Children.Add(juntar);
        painel.Children.Add(motivo);
        painel.Children.Add(retorno);

        var cartao = new Border { Child = painel };
        cartao.Classes.Add("card");
        // Only the top margin is set, which spaces the card from whatever sits above it.
        cartao.Margin = new Thickness(0, 6, 0, 0);
        return cartao;
    }

    /// <summary>
    /// Linha de uma junção já feita, com o botão que a desfaz e o motivo
    /// quando desfazer não é possível.
    /// </summary>
    private static Control CriarLinhaJuncao()
    {
        var descricao = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        descricao.Bind(TextBlock.TextProperty, new Binding("JuncaoDescricao"));
        AutomationProperties.SetAutomationId(descricao, "impl-juncao");

        var desfazer = new Button { Content = "Desfazer a junção" };
        desfazer.Classes.Add("secondary");
        desfazer.Bind(InputElement.IsEnabledProperty, new Binding("PodeDesfazerJuncao"));
        desfazer.Bind(Button.CommandProperty, new Binding("DesfazerJuncaoCommand"));
        ToolTip.SetTip(desfazer, "Devolve as duas contas como estavam antes da junção");
        AutomationProperties.SetAutomationId(desfazer, "impl-desfazer-juncao");
        AutomationProperties.SetName(desfazer, "Desfazer a junção das duas contas");

        // The WrapPanel lets the button drop below the description when the row is too narrow to
        // hold both side by side.
        var linha = new WrapPanel();
        linha.Classes.Add("linha");
        linha.Children.Add(descricao);
        linha.Children.Add(desfazer);

        var motivo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        motivo.Classes.Add("footnote");
        motivo.Bind(TextBlock.TextProperty, new Binding("DesfazerJuncaoMotivo"));
        // The reason is hidden while DesfazerJuncaoMotivo is null or empty. It appears only when
        // the view model supplies text.
        motivo.Bind(Visual.IsVisibleProperty,
            new Binding("DesfazerJuncaoMotivo") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(motivo, "impl-desfazer-motivo");

        // Unlike the merge card, this panel has no card border; it gets 4 units above and below.
        var painel = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Spacing = 2
        };
        painel.Children.Add(linha);
        painel.Children.Add(motivo);
        return painel;
    }
}
