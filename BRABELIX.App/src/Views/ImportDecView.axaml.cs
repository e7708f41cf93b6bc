/*
 * Once attached to a visual tree, gives the import view model a selector built on this control's
 * top level, unless it already has one.
 */
using Avalonia.Controls;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views;

public partial class ImportDecView : UserControl
{
    public ImportDecView()
    {
        InitializeComponent();

        // GetTopLevel only finds a top level once the control is attached, so the selector is
        // created here.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is ViewModels.ImportDecViewModel vm && vm.Seletor is null)
            {
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
            }
        };
    }
}
