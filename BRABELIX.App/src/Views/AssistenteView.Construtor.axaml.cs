/*
 * Constructs the user control and loads its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class AssistenteView : UserControl
{
    public AssistenteView()
    {
        // Named controls from the markup are only usable after this call.
        InitializeComponent();
    }
}
