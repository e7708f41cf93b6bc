/*
 * Code-behind for a user control whose layout is defined in XAML.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class PreferenciasView : UserControl
{
    /// <summary>
    /// Without this load, the control shows none of its XAML content.
    /// </summary>
    public PreferenciasView() => AvaloniaXamlLoader.Load(this);
}
