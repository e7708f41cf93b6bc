/*
 * Opens a tapped review item unless the tap landed inside a checkbox, and clears every row's mark.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ARevisarView : UserControl
{
    public ARevisarView() => InitializeComponent();

    private void ItemClicado(object? sender, TappedEventArgs e)
    {
        // Only a Border whose Tag carries the item reacts.
        if (sender is not Border { Tag: ItemARevisarVM item }) return;

        var origem = e.Source as Control;
        // Walks up the parents from the tapped control so that a tap anywhere inside a CheckBox
        // only toggles the mark.
        for (var atual = origem; atual is not null; atual = atual.Parent as Control)
        {
            if (atual is CheckBox) return;
        }

        _ = FundoDaTela.AvisarAsync(DataContext, item.Abrir());
    }

    private void AoDesmarcarAsLinhas(object? sender, RoutedEventArgs e)
    {
        // Does nothing if the DataContext is another type.
        if (DataContext is ARevisarViewModel vm)
        {
            foreach (var item in vm.Linhas)
            {
                item.Marcada = false;
            }
        }
    }
}
