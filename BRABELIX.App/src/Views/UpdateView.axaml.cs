using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// Atualizações do BRABELIX: mostra a situação da versão instalada,
/// permite verificar de novo e baixar e instalar a versão nova.
/// A verificação acontece quando a tela é aberta.
/// </summary>
public partial class UpdateView : UserControl
{
    /// <summary>
    /// Only loads the markup; compiled bindings expect an UpdateViewModel as DataContext, supplied
    /// elsewhere.
    /// </summary>
    public UpdateView() => InitializeComponent();
}
