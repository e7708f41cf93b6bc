using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

/// <summary>
/// Code-behind da <see cref="AluguelView"/>.
/// </summary>
public partial class AluguelView : UserControl
{
}
