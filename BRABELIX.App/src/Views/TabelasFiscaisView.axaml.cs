using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>Tela “Tabelas e Cotações (fiscais)”. Code-behind mínimo — a lógica está na VM.</summary>
public partial class TabelasFiscaisView : UserControl
{
    /// <summary>
    /// Builds the controls from the paired XAML; without it the screen stays empty.
    /// </summary>
    public TabelasFiscaisView() => InitializeComponent();
}
