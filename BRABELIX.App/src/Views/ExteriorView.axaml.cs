/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace BRABELIX.App.Views;

public partial class ExteriorView : UserControl
{
    public ExteriorView()
    {
        // Builds the controls declared in the paired markup file.
        InitializeComponent();
    }
}
