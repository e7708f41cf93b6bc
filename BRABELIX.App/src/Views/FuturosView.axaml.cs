/*
 * A user control whose constructor builds its content from paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class FuturosView : UserControl
{
    public FuturosView()
    {
        // Without this call, the content defined in XAML is never created.
        AvaloniaXamlLoader.Load(this);
    }
}
