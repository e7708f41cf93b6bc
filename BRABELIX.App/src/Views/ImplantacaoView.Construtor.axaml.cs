using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

/// Conferência da implantação: o saldo de abertura na data de corte, cada item
/// de abertura ligado à conta ou à corretora de verdade, e o selo "conciliado até"
/// da carteira.
public partial class ImplantacaoView : UserControl
{
    /// <summary>
    /// The layout and all bindings come from ImplantacaoView.axaml, typed against
    /// ImplantacaoViewModel.
    /// </summary>
    public ImplantacaoView() => AvaloniaXamlLoader.Load(this);
}
