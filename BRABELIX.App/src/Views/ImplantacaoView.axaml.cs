/*
 * Avalonia user control whose layout is defined in its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class ImplantacaoView : UserControl
{
    public ImplantacaoView()
    {
        // Loads that XAML; named elements exist only after this call.
        InitializeComponent();
    }
}
