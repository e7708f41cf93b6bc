/*
 * Avalonia user control whose only code loads its XAML layout.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class IndiqueEGanheView : UserControl
{
    /// <summary>
    /// Named child controls from the XAML are unavailable until InitializeComponent runs.
    /// </summary>
    public IndiqueEGanheView() => InitializeComponent();
}
