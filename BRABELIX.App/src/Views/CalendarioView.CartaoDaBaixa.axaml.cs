/*
 * Builds, in code rather than markup, two pieces of the calendar view: a card for confirming a
 * payment ("baixa") and a per-item panel showing a result and an optional question. Neither method
 * reads a view model directly. Every value, command and visibility flag is a binding path resolved
 * against whatever DataContext the returned control inherits. The caller must therefore place it
 * under a view model exposing those property names.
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
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CalendarioView : UserControl
{
    /// <summary>
    /// Returns a fresh tree on every call, so each host gets its own card. A static control
    /// instance could have only one parent.
    /// </summary>
    private static Control CriarCartaoDaBaixa()
    {
        var titulo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("BaixaTitulo"));
        AutomationProperties.SetAutomationId(titulo, "cal-baixa-titulo");

        var rotulo = new TextBlock { Text = "Valor pago" };
        rotulo.Classes.Add("rotulo");

        var valor = new TextBox
        {
            Width = 120,
            Watermark = "ex.: 152,30",
        };
        // The money mask is attached to the box. Because TextBox.Text binds two-way by default,
        // what the user types flows back into BaixaValor.
        MascaraDeDinheiro.SetLigada(valor, true);
        valor.Bind(TextBox.TextProperty, new Binding("BaixaValor"));
        // Automation ids give UI automation a stable handle on each control even if its visible
        // text changes.
        AutomationProperties.SetAutomationId(valor, "cal-baixa-valor");
        AutomationProperties.SetName(valor, "Valor pago (positivo)");

        var campo = new StackPanel();
        campo.Classes.Add("campo");
        campo.Children.Add(rotulo);
        campo.Children.Add(valor);

        var confirmar = new Button
        {
            Content = "Confirmar a baixa",
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        confirmar.Classes.Add("secondary");
        confirmar.Bind(Button.CommandProperty, new Binding("ConfirmarBaixaCommand"));
        // Enabling is bound to PodeEscrever separately from the command, so the button greys
        // out whenever the view model says the payment cannot be confirmed.
        confirmar.Bind(InputElement.IsEnabledProperty, new Binding("PodeEscrever"));
        ToolTip.SetTip(confirmar, "Grava a baixa com este valor: ele vira o lançamento real e o compromisso passa a valer o pago");
        AutomationProperties.SetAutomationId(confirmar, "cal-baixa-confirmar");
        AutomationProperties.SetName(confirmar, "Confirmar a baixa com este valor");

        var cancelar = new Button
        {
            Content = "Cancelar",
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        cancelar.Classes.Add("muted");
        cancelar.Bind(Button.CommandProperty, new Binding("CancelarBaixaCommand"));
        AutomationProperties.SetAutomationId(cancelar, "cal-baixa-cancelar");
        AutomationProperties.SetName(cancelar, "Cancelar a baixa sem gravar nada");

        // A WrapPanel lets the buttons drop below the value field when the card is too narrow to
        // hold all three side by side.
        var linha = new WrapPanel();
        linha.Classes.Add("linha");
        linha.Children.Add(campo);
        linha.Children.Add(confirmar);
        linha.Children.Add(cancelar);

        var motivo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        motivo.Classes.Add("footnote");
        motivo.Bind(TextBlock.TextProperty, new Binding("MotivoDaEscrita"));
        // The footnote is hidden whenever MotivoDaEscrita is null or empty, so a blank reason never
        // leaves an empty gap under the buttons.
        motivo.Bind(Visual.IsVisibleProperty, new Binding("MotivoDaEscrita") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(motivo, "cal-baixa-motivo");

        var painel = new StackPanel { Spacing = 6 };
        painel.Children.Add(titulo);
        painel.Children.Add(linha);
        painel.Children.Add(motivo);

        // Thickness runs left, top, right, bottom, giving 12 units of horizontal and 8 of vertical
        // padding inside the card.
        var cartao = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Child = painel,
        };
        cartao.Classes.Add("card");
        return cartao;
    }

    /// <summary>
    /// Builds a footnote and a question slot stacked with a small top margin. Each child has its
    /// own visibility flag, so either, both or neither may show.
    /// </summary>
    private static Control CriarResultadoDoItem()
    {
        var resultado = new TextBlock { TextWrapping = TextWrapping.Wrap };
        resultado.Classes.Add("footnote");
        resultado.Bind(TextBlock.TextProperty, new Binding("Resultado"));
        resultado.Bind(Visual.IsVisibleProperty, new Binding("TemResultado"));
        AutomationProperties.SetAutomationId(resultado, "cal-item-resultado");
        // Polite live setting lets screen readers announce a new result once they finish speaking,
        // without interrupting.
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);

        // The template ignores both lambda arguments. The ContentControl gives the built control
        // the PerguntaDaLigacao object as its DataContext.
        var pergunta = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<PerguntaDaLigacaoVM>((_, _) => (Control)XamlClosure_20.Build_13(null!)),
        };
        pergunta.Bind(ContentControl.ContentProperty, new Binding("PerguntaDaLigacao"));
        // Visibility follows TemPerguntaDaLigacao rather than whether the bound content is null.
        pergunta.Bind(Visual.IsVisibleProperty, new Binding("TemPerguntaDaLigacao"));
        AutomationProperties.SetAutomationId(pergunta, "cal-pergunta-ligacao");

        var painel = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 4, 0, 0),
        };
        painel.Children.Add(resultado);
        painel.Children.Add(pergunta);
        return painel;
    }
}
