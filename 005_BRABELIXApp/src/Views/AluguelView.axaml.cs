using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

/// <summary>
/// Code-behind da <see cref="AluguelView"/>.
/// </summary>
public partial class AluguelView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML markup; without it the control renders empty.
    /// </summary>
    public AluguelView() => AvaloniaXamlLoader.Load(this);
}
