/*
 * Avalonia code-behind for a user control whose constructor only loads the layout declared in its
 * paired AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BRABELIX.App.Views;

public partial class ApuracaoRvView : UserControl
{
    public ApuracaoRvView()
    {
        InitializeComponent();
    }
}
