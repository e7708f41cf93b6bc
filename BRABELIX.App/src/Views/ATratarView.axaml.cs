using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>Tela "A tratar": o que o aplicativo trouxe e deixou esperando uma palavra.</summary>
public partial class ATratarView : UserControl
{
    /// <summary>
    /// Layout and bindings live in ATratarView.axaml; this class only loads them.
    /// </summary>
    public ATratarView()
    {
        InitializeComponent();
    }
}
