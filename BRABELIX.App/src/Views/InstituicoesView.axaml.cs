using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>Tela de instituições do SPB. Só leitura.</summary>
public partial class InstituicoesView : UserControl
{
    /// <summary>
    /// Carrega o AXAML; o DataContext deve ser um InstituicoesViewModel.
    /// </summary>
    public InstituicoesView() => InitializeComponent();
}
