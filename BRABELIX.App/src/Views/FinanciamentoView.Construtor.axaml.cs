/*
 * Code-behind for the financing view; the constructor only loads its markup.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class FinanciamentoView : UserControl
{
    public FinanciamentoView()
    {
        InitializeComponent();
    }
}
