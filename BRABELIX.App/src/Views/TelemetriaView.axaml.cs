using Avalonia.Controls;

namespace BRABELIX.App.Views;

// UserControl da tela de telemetria: pacote exato, switch opt-in e politica.
public partial class TelemetriaView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; bindings come from TelemetriaViewModel.
    /// </summary>
    public TelemetriaView()
    {
        InitializeComponent();
    }
}
