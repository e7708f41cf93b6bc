using Avalonia.Controls;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// View da aba Bens. Code-behind mínimo: apenas injeta o
/// <see cref="SeletorAvalonia"/> no VM assim que a view está pronta.
/// </summary>
public partial class BensView : UserControl
{
    public BensView()
    {
        InitializeComponent();

        // Waits for visual-tree attachment because TopLevel.GetTopLevel needs the control to be
        // inside a window; before that it returns null.
        AttachedToVisualTree += (_, _) =>
        {
            // Keeps an existing Seletor, so reattaching the view never replaces it.
            if (DataContext is BensViewModel vm && vm.Seletor is null)
            {
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
            }
        };
    }
}
