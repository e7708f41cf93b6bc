/*
 * Gives the view model a SeletorAvalonia once the control is attached, lets Escape cancel a
 * pending confirmation, and moves focus to the cancel button when one starts; the view model's
 * Confirmando flag drives both.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class RestauracaoView : UserControl
{
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // This runs on attach because TopLevel.GetTopLevel needs the control to be in a visual
        // tree, and a Seletor that is already set is kept.
        if (DataContext is RestauracaoViewModel vm && vm.Seletor is null)
            vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
    }

    public RestauracaoView()
    {
        InitializeComponent();

        // With Tunnel routing, the handler sees Escape before child controls do, and setting
        // Handled stops the key from routing any further.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && DataContext is RestauracaoViewModel vm && vm.Confirmando)
            {
                vm.CancelarRestauracaoCommand.Execute(null);
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Ao confirmar, o foco vai ao "Cancelar" para Enter/Esc não pararem onde
        // estavam (um ⏎ no caminho reabriria a confirmação de imediato).
        DataContextChanged += (_, _) =>
        {
            if (DataContext is RestauracaoViewModel vm)
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(RestauracaoViewModel.Confirmando) && vm.Confirmando)
                        Dispatcher.UIThread.Post(() =>
                            this.FindControl<Button>("BotaoCancelarRestauracao")?.Focus(Avalonia.Input.NavigationMethod.Unspecified),
                        DispatcherPriority.Background);
                };
        };
    }
}
