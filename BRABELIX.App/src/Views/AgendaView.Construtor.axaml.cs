/*
 * Builds the agenda user control by loading its XAML-defined layout when it is constructed.
 */
using Avalonia.Controls;
using BRABELIX.App.ViewModels;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class AgendaView : UserControl
{
    public AgendaView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
