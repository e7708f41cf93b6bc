using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// A tela do extrato da conta em dólar da Avenue. O seletor de arquivo precisa de
/// <see cref="TopLevel"/>, por isso é montado quando a tela entra na árvore visual.
/// </summary>
public partial class ImportAvenueView : UserControl
{
    public ImportAvenueView()
    {
        InitializeComponent();

        // The picker needs a TopLevel, which this control has only once attached. The null check
        // keeps the first picker when the view is detached and attached again.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is ImportAvenueViewModel vm && vm.Seletor is null)
            {
                // GetTopLevel can return null if the control is not attached; here it runs on
                // attach, so a window or root should exist.
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
            }
        };
    }
}
