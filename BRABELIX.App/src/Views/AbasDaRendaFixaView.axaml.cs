using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AbasDaRendaFixaView : UserControl
{
    public AbasDaRendaFixaView()
    {
        InitializeComponent();
        // os cliques nos botões remarcam a aba ativa:
        // as abas são ToggleButtons com IsChecked em mão única e o handler aqui os alinha com a ViewModel
        AddHandler(Button.ClickEvent, (_, _) => Remarcar(), Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void Remarcar()
    {
        // Without this view model there is no active tab to compare, so clicked toggles keep their
        // self-toggled state.
        if (DataContext is not AbasDaRendaFixaViewModel vm) return;
        foreach (var t in this.GetVisualDescendants().OfType<ToggleButton>())
        {
            // SetCurrentValue keeps the one-way IsChecked bindings; a plain assignment would
            // replace them. Toggles without a string CommandParameter are left untouched.
            if (t.CommandParameter is string aba)
                t.SetCurrentValue(ToggleButton.IsCheckedProperty, (bool?)(aba == vm.Ativa));
        }
    }
}
