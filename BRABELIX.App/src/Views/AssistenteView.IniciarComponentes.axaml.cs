/*
 * Builds this user control's visual content by loading its associated XAML markup whenever it is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class AssistenteView : UserControl
{
    public AssistenteView() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
