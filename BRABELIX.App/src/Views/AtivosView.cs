using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Views;

public partial class AtivosView : UserControl
{
    /// <summary>
    /// The screen is built in code (MontarLayout, AtivosView.axaml.cs).
    /// </summary>
    public AtivosView()
    {
        MontarLayout();
    }
}
