/*
 * Code-behind for a user control whose constructor only loads the layout declared in its markup.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class EmprestimosConcedidosView : UserControl
{
    public EmprestimosConcedidosView()
    {
        // Loads the markup layout; without this call the control shows nothing.
        InitializeComponent();
    }
}
