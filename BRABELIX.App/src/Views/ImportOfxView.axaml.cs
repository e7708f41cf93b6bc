/*
 * Wires the OFX import view to its view model: it supplies a file selector when attached, and when
 * TemResultado becomes true it focuses the BotaoCategorizar button unless a visible, enabled
 * control inside this view already holds focus.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ImportOfxView : UserControl
{
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Seletor is set only while it is still null, so attaching the view again keeps the
        // existing selector.
        if (DataContext is ImportOfxViewModel vm && vm.Seletor is null)
            vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
    }

    public ImportOfxView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ImportOfxViewModel vm) return;
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(ImportOfxViewModel.TemResultado) || !vm.TemResultado) return;

                // Background priority lets pending higher-priority work, such as layout, run
                // first, so the visibility and enablement checks see the updated state.
                Dispatcher.UIThread.Post(() =>
                {
                    var focado = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
                    bool jaReal = focado is not null
                                  && focado.IsEffectivelyVisible && focado.IsEffectivelyEnabled
                                  && this.IsVisualAncestorOf(focado);
                    if (jaReal) return;

                    var botao = this.FindControl<Button>("BotaoCategorizar");
                    if (botao is not null && botao.IsEffectivelyVisible && botao.IsEffectivelyEnabled)
                        botao.Focus(Avalonia.Input.NavigationMethod.Tab);
                }, DispatcherPriority.Background);
            };
        };
    }
}
