/*
 * Brings this view into sight whenever its OpenFinanceViewModel raises a change for TemPrevia or
 * TemDetalhe. The handler is attached on data-context change or visual-tree attach, and removed on
 * detach or before a new context is bound.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class OpenFinanceDetalheView : UserControl
{
    private OpenFinanceViewModel? _vm;

    public OpenFinanceDetalheView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Ligar();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Ligar();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        Desligar();
        base.OnDetachedFromVisualTree(e);
    }

    private void Ligar()
    {
        // Both DataContextChanged and attach call this, so the check prevents a double
        // subscription to one view model.
        if (ReferenceEquals(_vm, DataContext)) return;
        Desligar();
        _vm = DataContext as OpenFinanceViewModel;
        if (_vm is not null) _vm.PropertyChanged += AoMudar;
    }

    private void Desligar()
    {
        if (_vm is not null) _vm.PropertyChanged -= AoMudar;
        _vm = null;
    }

    private void AoMudar(object? _, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not ("TemPrevia" or "TemDetalhe")) return;
        // Background priority defers the scroll until higher-priority queued work has run.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsEffectivelyVisible) this.BringIntoView();
        }, DispatcherPriority.Background);
    }
}
