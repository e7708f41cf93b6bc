using Avalonia.Controls;
using Avalonia.Interactivity;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ImportB3View : UserControl
{
    public ImportB3View()
    {
        InitializeComponent();
        // Runs on every attach to the visual tree. The null check keeps the first selector, and
        // any DataContext other than ImportB3ViewModel leaves Seletor unset.
        AttachedToVisualTree += (_, _) =>
        {
            // O SeletorAvalonia exige a referência a um componente da janela em
            // que o seletor vai aparecer. Entrega ao VM antes do primeiro uso.
            if (DataContext is ImportB3ViewModel vm && vm.Seletor == null)
                vm.Seletor = new SeletorAvalonia(
                    Avalonia.Controls.TopLevel.GetTopLevel(this));
        };
    }
}
