/*
 * Builds in code a small panel that shows whether the savings are linked to automatic application,
 * with a button to undo the link and a footnote below it. Every text, the enabled state and the
 * command come from bindings to the DataContext, so the panel keeps no state of its own and each
 * call returns new controls.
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
    /// Estado da ligação da poupança à aplicação automática, com o botão para a desfazer e a nota explicativa.
    private static Control CriarLigacaoPoupanca()
    {
        var painel = new StackPanel { Margin = new Thickness(0, 4, 0, 4), Spacing = 2 };

        // The wrap panel moves the button under the status text when the width is too short for
        // both.
        var linha = new WrapPanel();
        painel.Children.Add(linha);
        linha.Classes.Add("linha");

        var estado = new TextBlock();
        linha.Children.Add(estado);
        estado.Bind(TextBlock.TextProperty, new Binding("PoupancaLigadaTexto"));
        estado.VerticalAlignment = VerticalAlignment.Center;
        estado.TextWrapping = TextWrapping.Wrap;
        // Fixed automation ids let UI automation find these controls.
        AutomationProperties.SetAutomationId(estado, "impl-poupanca-ligada");

        var desfazer = new Button();
        linha.Children.Add(desfazer);
        desfazer.Content = "Desfazer a ligação";
        desfazer.Classes.Add("secondary");
        desfazer.Bind(InputElement.IsEnabledProperty, new Binding("PodeDesfazerLigacaoPoupanca"));
        desfazer.Bind(Button.CommandProperty, new Binding("DesfazerLigacaoPoupancaCommand"));
        ToolTip.SetTip(desfazer, "A poupança volta com o saldo da declaração e a aplicação automática fica como antes");
        AutomationProperties.SetAutomationId(desfazer, "impl-poupanca-desfazer");
        AutomationProperties.SetName(desfazer, "Desfazer a ligação da poupança à aplicação automática");

        var nota = new TextBlock();
        painel.Children.Add(nota);
        nota.Bind(TextBlock.TextProperty, new Binding("PoupancaLigadaNota"));
        nota.Classes.Add("footnote");
        nota.TextWrapping = TextWrapping.Wrap;
        // Hides the footnote when the note is null or empty, so an empty note takes no space.
        nota.Bind(Visual.IsVisibleProperty, new Binding("PoupancaLigadaNota") { Converter = StringConverters.IsNotNullOrEmpty });

        return painel;
    }
}
