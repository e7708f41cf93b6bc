/*
 * Avalonia user control whose constructor loads its layout from markup.
 */
using Avalonia.Controls;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ProventosDoOfView : UserControl
{
    public ProventosDoOfView()
    {
        InitializeComponent();
    }
}
