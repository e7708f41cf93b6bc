using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace BRABELIX.App.Views;

/// <summary>
/// O Esc fecha a seção aberta (um ToggleButton marcado com a classe "secao") em vez de seguir adiante. Fica ligado no
/// hospedeiro.
/// </summary>
public static class EscFechaOQueAbriu
{
    /// <summary>
    /// A seção fecha pelo comando do seu botão, com o parâmetro dele, em vez de só desmarcar. O padrão (sem marcar) é
    /// desmarcar.
    /// </summary>
    public static readonly AttachedProperty<bool> PeloComandoProperty =
        AvaloniaProperty.RegisterAttached<ToggleButton, bool>("PeloComando", typeof(EscFechaOQueAbriu), false);

    public static bool GetPeloComando(ToggleButton t) => t.GetValue(PeloComandoProperty);
    public static void SetPeloComando(ToggleButton t, bool v) => t.SetValue(PeloComandoProperty, v);

    public static void Ligar(Control hospedeiro)
    {
        hospedeiro.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Esc with any modifier is left to other handlers.
            if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
                return;
            // O Esc no próprio botão aberto o fecha; CheckBox e RadioButton ficam de fora. Vindo de outro controle,
            // fecha a seção aberta acima dele e devolve o foco ao botão.
            if (e.Source is ToggleButton tb and ({ IsChecked: true } and not (CheckBox or RadioButton)))
            {
                // Focus is already on the button, so it is not moved.
                Fechar(tb, devolverOFoco: false);
                e.Handled = true;
            }
            else if (e.Source is Control c && c is not ToggleButton && SecaoAbertaAcima(c) is { } s)
            {
                // Focus returns to the toggle because the field it was on may disappear when the
                // section collapses.
                Fechar(s, devolverOFoco: true);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    private static void Fechar(ToggleButton t, bool devolverOFoco)
    {
        if (GetPeloComando(t) is false)
        {
            // Sem comando, fechar é limpar o marcado.
            t.IsChecked = false;
            // Returning here skips the focus restore, so closing by unchecking never moves focus
            // even when devolverOFoco is true.
            return;
        }
        var cmd = t.Command;
        // PeloComando set without a command falls back to unchecking.
        if (cmd is null)
        {
            t.IsChecked = false;
            return;
        }
        // Pelo comando do botão, com o mesmo parâmetro.
        if (cmd.CanExecute(t.CommandParameter))
            cmd.Execute(t.CommandParameter);
        // Focus is returned whether or not CanExecute allowed the command to run.
        if (devolverOFoco)
            t.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    /// <summary>
    /// A seção aberta mais próxima antes do campo: sobe pelos pais e, em cada nível, procura nos irmãos anteriores, do
    /// mais perto ao mais longe, o próprio irmão e os seus descendentes.
    /// </summary>
    private static ToggleButton? SecaoAbertaAcima(Control campo)
    {
        Visual filho = campo;
        // O UserControl é o limite da busca.
        while (filho.GetVisualParent() is { } pai && filho is not UserControl)
        {
            // Only siblings before filho are checked, closest first: for children [A, B, campo, C]
            // the order is B then A, and C is never checked.
            foreach (var irmao in pai.GetVisualChildren().TakeWhile(x => !ReferenceEquals(x, filho)).Reverse())
            {
                // The sibling itself counts as a candidate before its descendants, which are
                // searched last to first.
                var proprio = irmao is ToggleButton g ? new[] { g } : Enumerable.Empty<ToggleButton>();
                if (proprio
                        .Concat(irmao.GetVisualDescendants().OfType<ToggleButton>().Reverse())
                        .FirstOrDefault(b => b.IsChecked == true && b.IsEffectivelyVisible && b.Classes.Contains("secao"))
                    is { } aberta)
                    return aberta;
            }
            // Climbing stops once filho is a UserControl, so a section in an enclosing screen is
            // never closed.
            filho = pai;
        }
        return null;
    }
}
