using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// A conferência do extrato. Não tem código próprio de tela: a tabela é a que o Tronco
/// já usa, e os campos, a barra de saldos e os botões são ligados ao contexto de dados.
/// </summary>
public partial class ConferenciaDoExtratoView : UserControl
{
    /// <summary>
    /// All layout, bindings and behaviour live in the XAML; this class only loads it.
    /// </summary>
    public ConferenciaDoExtratoView()
    {
        InitializeComponent();
    }
}
