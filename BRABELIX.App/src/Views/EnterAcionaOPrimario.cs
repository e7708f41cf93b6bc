using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace BRABELIX.App.Views;

/// <summary>
/// Rede de segurança da caixa de texto de uma linha: o Enter aciona o botão primário do contexto. Fica ligado no
/// hospedeiro que contém as telas — e não num estilo global de caixa de texto, porque o parágrafo de várias linhas, onde
/// o Enter quebra linha de verdade, não pode perder isso.
/// </summary>
public static class EnterAcionaOPrimario
{
    /// <summary>
    /// O botão que recebe o Enter. A tela informa o seu quando o botão que cabe não é o que a busca acharia.
    /// </summary>
    public static readonly AttachedProperty<Button?> AlvoProperty =
        AvaloniaProperty.RegisterAttached<TextBox, Button?>("Alvo", typeof(EnterAcionaOPrimario));

    public static Button? GetAlvo(TextBox t) => t.GetValue(AlvoProperty);
    public static void SetAlvo(TextBox t, Button? b) => t.SetValue(AlvoProperty, b);

    /// <summary>
    /// Delimita até onde sobe a busca do botão único. Cada tela marca o que compõe o seu contexto.
    /// </summary>
    public static readonly AttachedProperty<bool> EscopoProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Escopo", typeof(EnterAcionaOPrimario), false);

    public static bool GetEscopo(Control c) => c.GetValue(EscopoProperty);
    public static void SetEscopo(Control c, bool v) => c.SetValue(EscopoProperty, v);

    public static void Ligar(Control hospedeiro)
    {
        // Bubble without handledEventsToo means a control that already consumed Enter keeps it;
        // only unhandled Enter reaches Tratar.
        hospedeiro.AddHandler(InputElement.KeyDownEvent, (_, e) => Tratar(hospedeiro, e),
            RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Isenta as caixas de várias linhas (AcceptsReturn) e as de só leitura. Interno, para a rede ser provada às claras.
    /// </summary>
    internal static void Tratar(Control hospedeiro, KeyEventArgs e)
    {
        // Shift+Enter, Ctrl+Enter and other combinations pass through untouched.
        if (e.Handled || e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
            return;
        // The source may be an inner part of the TextBox template, so the search starts at the
        // source itself and walks up.
        if (e.Source is not Visual visual || visual.FindAncestorOfType<TextBox>(includeSelf: true) is not { } t)
            return;
        if (t.AcceptsReturn || t.IsReadOnly)
            return;

        // O alvo informado só vale visível e habilitado; sem ele, vale o botão único do contexto.
        var primario = GetAlvo(t) is { } alvo
            ? alvo.IsEffectivelyVisible && alvo.IsEffectivelyEnabled ? alvo : null
            : Primario(t, hospedeiro);
        if (primario is null)
            return;

        // O teste do comando vale também no dono: nem todo pode executar num dado momento.
        if (primario.Command is { } comando)
        {
            // A refused command leaves the event unhandled, so Enter keeps bubbling as if nothing
            // was bound.
            if (!comando.CanExecute(primario.CommandParameter))
                return;
            comando.Execute(primario.CommandParameter);
        }
        else
        {
            // A button without a command still runs its Click handlers through the routed event.
            primario.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        e.Handled = true;
    }

    /// <summary>
    /// O contexto do campo: o card, a faixa de período ou o controle marcado com o escopo mais perto, até o hospedeiro;
    /// e dele só vale o botão primário único.
    /// </summary>
    internal static Button? Primario(Control caixa, Control hospedeiro)
    {
        // TakeWhile stops before the host, so the host is never the context; a box outside any
        // card, period band or marked scope gets no button.
        var contexto = caixa.GetVisualAncestors().TakeWhile(a => !ReferenceEquals(a, hospedeiro))
            .OfType<Control>().FirstOrDefault(b => b is Border && (b.Classes.Contains("card") || b.Classes.Contains("faixa-periodo")) || GetEscopo(b));
        if (contexto is null)
            return null;
        // Take(2) is enough to tell one from many; two visible, enabled primaries yield null, so
        // Enter does nothing rather than pick one.
        var botoes = contexto.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("primary") && b.IsEffectivelyVisible && b.IsEffectivelyEnabled)
            .Take(2).ToList();
        return botoes.Count != 1 ? null : botoes[0];
    }
}
