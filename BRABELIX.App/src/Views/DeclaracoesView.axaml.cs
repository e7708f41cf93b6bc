/*
 * Handles a routed event from a button by passing that button's string Tag to the window's
 * MainWindowViewModel, which navigates to that destination.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class DeclaracoesView : UserControl
{
    public DeclaracoesView()
    {
        InitializeComponent();
    }

    private void AoAbrir(object? sender, RoutedEventArgs e)
    {
        // The event is ignored unless the sender is a Button with a string Tag and the top-level's
        // DataContext is a MainWindowViewModel.
        if (sender is Button botao && botao.Tag is string onde
            && TopLevel.GetTopLevel(this)?.DataContext is MainWindowViewModel janela)
        {
            janela.NavegarPara(onde);
        }
    }
}
