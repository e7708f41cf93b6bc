/*
 * Code-behind for the Categorias user control, whose constructor loads its Avalonia XAML layout.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// Tela `Categorias`.
/// </summary>
public partial class CategoriasView : UserControl
{
    public CategoriasView()
    {
        InitializeComponent();
    }
}
