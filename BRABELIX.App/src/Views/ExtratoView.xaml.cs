/*
 * Avalonia user control code-behind whose constructor only loads the layout declared in its paired
 * XAML.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class ExtratoView : UserControl
{
    public ExtratoView()
    {
        InitializeComponent();
    }
}
