using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace BRABELIX.App.Views;

/// <summary>
/// Tab em botão que abre uma seção entra na seção: marcado o botão, o Tab desce dele para o primeiro campo que a seção
/// mostra e engole o foco. Sem isso a seção ficaria aberta fora do alcance do teclado.
/// </summary>
public static class TabEntraNaSecao
{
    public static readonly AttachedProperty<Control?> SecaoProperty =
        AvaloniaProperty.RegisterAttached<ToggleButton, Control?>("Secao", typeof(TabEntraNaSecao));

    public static Control? GetSecao(ToggleButton t) => t.GetValue(SecaoProperty);
    public static void SetSecao(ToggleButton t, Control? v) => t.SetValue(SecaoProperty, v);

    static TabEntraNaSecao()
    {
        SecaoProperty.Changed.AddClassHandler<ToggleButton>((t, e) =>
        {
            // Removing first keeps repeated assignments from stacking handlers; a null value
            // leaves none.
            t.RemoveHandler(InputElement.KeyDownEvent, AoTeclar);
            if (e.NewValue is Control)
                t.AddHandler(InputElement.KeyDownEvent, AoTeclar, RoutingStrategies.Bubble, handledEventsToo: false);
        });
    }

    private static void AoTeclar(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Tab || e.KeyModifiers != KeyModifiers.None)
            return;
        // With the button unchecked or the section hidden, Tab follows the normal order.
        if (sender is not ToggleButton { IsChecked: true } t || GetSecao(t) is not { IsEffectivelyVisible: true } secao)
            return;
        // Marked handled only when focus was actually taken; otherwise default Tab navigation
        // proceeds.
        if (PrimeiroCampo(secao) is { } campo && campo.Focus(NavigationMethod.Tab))
            e.Handled = true;
    }

    /// <summary>
    /// First in visual-tree order, which can differ from TabIndex order.
    /// </summary>
    public static InputElement? PrimeiroCampo(Control secao)
        => secao.GetVisualDescendants().OfType<InputElement>()
            .FirstOrDefault(x => x.Focusable && x.IsTabStop && x.IsEffectivelyVisible && x.IsEffectivelyEnabled);
}
