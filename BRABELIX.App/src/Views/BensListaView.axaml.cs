/*
 * Avalonia user control whose layout is defined entirely in XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class BensListaView : UserControl
{
    public BensListaView()
    {
        // Loads the control's matching XAML markup into this instance.
        AvaloniaXamlLoader.Load(this);
    }
}
