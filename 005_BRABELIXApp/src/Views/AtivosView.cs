using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BRABELIX.Core.Models;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Views;

public partial class AtivosView : UserControl
{
    /// <summary>
    /// Constructor loads the XAML markup; named controls exist only after Load returns.
    /// </summary>
    public AtivosView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
