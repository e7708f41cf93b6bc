/*
 * Builds, in code, a card with an input for the paid amount, confirm and cancel buttons, and a
 * status note below them. The controls hold no state of their own: every value, enabled flag and
 * command comes from bindings by property name, so the card works only under a data context that
 * exposes those names.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Motores;

namespace BRABELIX.App.Views;

public partial class BensView : UserControl
{
    /// <summary>
    /// Returns a new, unattached card on each call, so callers must add it to the visual tree
    /// themselves.
    /// </summary>
    private static Control CriarPainelOutroValor()
    {
        var cartao = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
        };
        cartao.Classes.Add("card");

        var pilha = new StackPanel { Spacing = 6 };
        cartao.Child = pilha;

        // A wrap panel keeps the field and both buttons on one row when there is room and moves
        // the buttons to a new line on narrow widths.
        var linha = new WrapPanel();
        linha.Classes.Add("linha");
        pilha.Children.Add(linha);

        var campo = new StackPanel();
        campo.Classes.Add("campo");
        linha.Children.Add(campo);

        var rotulo = new TextBlock { Text = "Valor pago" };
        rotulo.Classes.Add("rotulo");
        campo.Children.Add(rotulo);

        var valorPago = new TextBox();
        campo.Children.Add(valorPago);
        MascaraDeDinheiro.SetLigada(valorPago, true);
        // The binding sets no source, so it resolves against the data context the card inherits
        // once it is placed in the tree.
        valorPago.Bind(TextBox.TextProperty, new Binding("ValorPagoTexto"));
        valorPago.Width = 140;
        valorPago.Watermark = "ex.: 1.263,18";
        AutomationProperties.SetAutomationId(valorPago, "bem-parc-valor-pago");
        AutomationProperties.SetName(valorPago, "Valor pago da parcela (positivo)");

        var confirmar = new Button();
        linha.Children.Add(confirmar);
        confirmar.Classes.Add("secondary");
        confirmar.Content = "Confirmar a baixa";
        confirmar.Bind(Button.CommandProperty, new Binding("ConfirmarOutroValorCommand"));
        // The enabled state comes from its own bound flag, so the button can be greyed out
        // whatever the command reports.
        confirmar.Bind(InputElement.IsEnabledProperty, new Binding("PodeConfirmarOutroValor"));
        // Bottom alignment lines the button up with the text box rather than with the label above
        // it.
        confirmar.VerticalAlignment = VerticalAlignment.Bottom;
        AutomationProperties.SetAutomationId(confirmar, "bem-parc-outro-valor-confirmar");
        AutomationProperties.SetName(confirmar, "Confirmar a baixa da parcela com este valor");

        var cancelar = new Button();
        linha.Children.Add(cancelar);
        cancelar.Classes.Add("muted");
        cancelar.Content = "Cancelar";
        cancelar.Bind(Button.CommandProperty, new Binding("CancelarOutroValorCommand"));
        cancelar.VerticalAlignment = VerticalAlignment.Bottom;
        AutomationProperties.SetAutomationId(cancelar, "bem-parc-outro-valor-cancelar");
        AutomationProperties.SetName(cancelar, "Cancelar sem gravar nada");

        var leitura = new TextBlock();
        pilha.Children.Add(leitura);
        leitura.Bind(TextBlock.TextProperty, new Binding("LeituraOutroValor"));
        leitura.Classes.Add("footnote");
        leitura.TextWrapping = TextWrapping.Wrap;
        leitura.MaxWidth = 640;
        leitura.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetAutomationId(leitura, "bem-parc-leitura");
        // The polite live setting lets screen readers announce changes to this text without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(leitura, AutomationLiveSetting.Polite);

        return cartao;
    }
}
