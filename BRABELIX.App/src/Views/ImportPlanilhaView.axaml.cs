/*
 * When attached to the visual tree, the view gives its view model a SeletorAvalonia built from its
 * TopLevel.
 */
using Avalonia.Controls;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ImportPlanilhaView : UserControl
{
    public ImportPlanilhaView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) =>
        {
            // The null check keeps an existing Seletor when the view is attached again.
            if (DataContext is ImportPlanilhaViewModel vm && vm.Seletor == null)
            {
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
            }
        };
    }
}
