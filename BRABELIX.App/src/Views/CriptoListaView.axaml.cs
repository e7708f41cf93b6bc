/*
 * Avalonia user control that builds its content from its XAML markup.
 */
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class CriptoListaView : Avalonia.Controls.UserControl
{
    public CriptoListaView()
    {
        // Named child controls from the markup exist only after this call.
        InitializeComponent();
    }
}
