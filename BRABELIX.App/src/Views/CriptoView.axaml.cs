/*
 * Avalonia user control whose code-behind only loads its XAML markup.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class CriptoView : UserControl
{
    public CriptoView()
    {
        // Builds the controls declared in the paired XAML.
        InitializeComponent();
    }
}
