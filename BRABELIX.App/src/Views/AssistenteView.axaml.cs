/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AssistenteView : UserControl
{
    public AssistenteView()
    {
        // Without this call, the markup's content never appears.
        InitializeComponent();
    }

}
