/*
 * Builds this user control's visual tree by loading its matching Avalonia XAML markup when
 * constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class AssistenteView : UserControl
{
    public AssistenteView() => AvaloniaXamlLoader.Load(this);
}
