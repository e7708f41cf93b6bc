using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace BRABELIX.App.Views;

public partial class MetasView : UserControl
{
    /// <summary>
    /// Markup and bindings live in MetasView.axaml; constructor only loads them.
    /// </summary>
    public MetasView()
    {
        // Must run first; named controls are null until the XAML loads.
        InitializeComponent();
        LigarTeclado();
        DataContextChanged += AoMudarVm;
    }
}
