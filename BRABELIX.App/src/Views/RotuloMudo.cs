using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

// Um rótulo que não aparece na árvore de acessibilidade.
public sealed class RotuloMudo : TextBlock {
    /// <summary>
    /// Returning a none peer hides the text from screen readers while still drawing it.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() =>
        new NoneAutomationPeer(this);
}
