/*
 * Keyboard and focus handlers for the report panels. In the comparison inputs, pressing Enter or
 * leaving a value field asks the view model's comparison command to recalculate. Escape closes the
 * saved-report form or the diagram panel by clearing view-model flags. Each handler does nothing
 * unless DataContext is a RelatoriosViewModel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class RelatoriosView : UserControl
{
    private void OnComparacaoKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Both Enter and Return are accepted, and the command runs only when its CanExecute allows
        // it.
        if ((e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Return)
            && DataContext is RelatoriosViewModel vm && vm.CalcularComparacaoCommand.CanExecute(null))
        {
            // The returned task is discarded, so the key handler returns without waiting for the
            // calculation.
            _ = vm.CalcularComparacaoCommand.ExecuteAsync(null);
        }
    }

    private void OnComparacaoValorFocusLost(object? sender, RoutedEventArgs e)
    {
        // Recalculates on blur too, so a typed value is applied without pressing Enter.
        if (DataContext is RelatoriosViewModel vm && vm.CalcularComparacaoCommand.CanExecute(null))
            _ = vm.CalcularComparacaoCommand.ExecuteAsync(null);
    }

    /// <summary>Form de cadastro de relatorio salvo: ESC fecha o painel.</summary>
    private void OnFormKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape && DataContext is RelatoriosViewModel vm)
        {
            vm.IsFormOpen = false;
            // Marking the key handled keeps Escape from bubbling further once the form has closed.
            e.Handled = true;
        }
    }

    private void OnDiagramaKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape && DataContext is RelatoriosViewModel vm)
        {
            // Closes the diagram panel through the view-model flag, just as the form handler does.
            vm.IsDiagramaOpen = false;
            e.Handled = true;
        }
    }
}
