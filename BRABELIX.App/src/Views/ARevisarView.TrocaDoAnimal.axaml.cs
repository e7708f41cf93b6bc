/*
 * Button click handlers for the review view that pass a string from the button's Tag to the view
 * model, changing the selected entry's type directly or its animal after a chooser dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ARevisarView : UserControl
{
    private void TrocarTipo(object? sender, RoutedEventArgs e)
    {
        // Anything other than a Button with a string Tag, or a view-model DataContext, is ignored;
        // the task is not awaited.
        if (sender is Button { Tag: string tipo } && DataContext is ARevisarViewModel vm)
            _ = vm.TrocarTipoDoSelecionadoPorAsync(tipo);
    }

    private async void TrocarAnimal(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string codigoBuscado } ||
            DataContext is not ARevisarViewModel vm || vm.Selecionado is null)
            return;

        string? escolhido = await AdicionarExistenteDialog.EscolherAsync(this, codigoBuscado);
        // A null choice leaves the selection unchanged.
        if (escolhido is not null)
            _ = vm.TrocarAnimalDoSelecionadoPorAsync(escolhido);
    }
}
