using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class PrevidenciaView : UserControl
{
    /// <summary>
    /// Builds the layout from compiled markup; child controls exist only afterward.
    /// </summary>
    public PrevidenciaView()
        => AvaloniaXamlLoader.Load(this);
}
