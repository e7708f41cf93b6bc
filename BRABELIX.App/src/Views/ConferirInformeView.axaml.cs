/*
 * Code-behind that gives its view model a SeletorAvalonia bound to the hosting top level once the
 * view is shown.
 */
using Avalonia.Controls;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ConferirInformeView : UserControl
{
    public ConferirInformeView()
    {
        InitializeComponent();
        // Wait for attachment, since GetTopLevel returns null before then.
        AttachedToVisualTree += (_, _) =>
        {
            // Keeps an already assigned Seletor when the view is re-attached.
            if (DataContext is ConferirInformeViewModel vm && vm.Seletor is null)
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
        };
    }
}
