/*
 * Builds the Avalonia user control by loading its XAML-defined layout on construction.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class AplicacoesView : UserControl
{
    public AplicacoesView()
    {
        // Without this call, controls declared in the markup are never created.
        InitializeComponent();
    }
}
