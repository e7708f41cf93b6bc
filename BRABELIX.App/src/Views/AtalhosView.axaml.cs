/*
 * Avalonia user control whose constructor only builds its layout from the paired XAML.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views;

public partial class AtalhosView : UserControl
{
    public AtalhosView()
    {
        InitializeComponent();
    }
}
