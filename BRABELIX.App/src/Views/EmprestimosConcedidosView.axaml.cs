/*
 * Avalonia user control that just loads its XAML layout when constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class EmprestimosConcedidosView : UserControl
{
    public EmprestimosConcedidosView()
    {
        // Builds the child controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
