using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// Contrato a termo.
/// O arquivo axaml.cs desta tela só monta os componentes.
/// </summary>
public partial class ContratoATermoView : UserControl
{
    /// <summary>
    /// Controls, bindings and the view model type live in the paired axaml.
    /// </summary>
    public ContratoATermoView()
    {
        // Without this call the axaml content never loads and the screen stays empty.
        InitializeComponent();
    }
}
