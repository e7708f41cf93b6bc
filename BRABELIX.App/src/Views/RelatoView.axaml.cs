using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// Tela "Reportar problema": o usuário escolhe a categoria, descreve o problema e
/// envia o relato ou o guarda para enviar na próxima abertura; abaixo ficam os
/// relatos já enviados, com protocolo, status e respostas.
/// </summary>
public partial class RelatoView : UserControl
{
    /// <summary>
    /// Loads the markup; its compiled bindings expect the DataContext to be a RelatoVM.
    /// </summary>
    public RelatoView() { InitializeComponent(); }
}
