/*
 * Avalonia user control whose constructor loads the layout defined in its XAML.
 */
namespace BRABELIX.App.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class ReconciliacaoView : UserControl
{
    public ReconciliacaoView()
    {
        InitializeComponent();
    }
}
