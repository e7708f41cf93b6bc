using System;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class LicencaView : UserControl
{
    public LicencaView()
    {
        InitializeComponent();

        // A área de transferência é específica da janela. O ViewModel, na camada
        // base, não referencia a janela — entrega-a por aqui.
        AttachedToVisualTree += (_,_) =>
        {
            // Runs on every attach, so an already-set delegate is kept; a DataContext assigned
            // after attaching is never wired here.
            if (DataContext is not ViewModels.LicencaViewModel vm
             || vm.Clipboard is not null)
            {
                return;
            }
            vm.Clipboard = async texto =>
            {
                // The window is looked up at copy time, so copying while detached throws instead
                // of silently doing nothing.
                var cb = TopLevel.GetTopLevel(this)?.Clipboard
                    ?? throw new InvalidOperationException("a área de transferência não está disponível nesta janela");
                await cb.SetTextAsync(texto);
            };
        };
    }

    /// <summary>Each section button names its section in its Tag.</summary>
    private void AoEscolherSecao(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string secao } && DataContext is ViewModels.LicencaViewModel vm
            && Enum.TryParse<Services.SecaoDaLicenca>(secao, out var escolhida))
            vm.Secao = escolhida;
    }
}
