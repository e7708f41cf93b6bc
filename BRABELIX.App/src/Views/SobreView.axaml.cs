/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class SobreView : UserControl
{
    public SobreView()
    {
        this.InitializeComponent();
    }
}
