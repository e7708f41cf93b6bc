/*
 * Loads the view's markup and, once the view is on screen, gives its export view model a selector
 * built from the hosting top-level if none exists yet.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ExportacaoView : UserControl
{
    public ExportacaoView()
    {
        InitializeComponent();
        // Waits for attachment because TopLevel.GetTopLevel finds no top-level before the control
        // joins a visual tree; the null check keeps an existing selector on re-attach.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is ExportacaoViewModel vm && vm.Seletor is null)
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
        };
    }
}
