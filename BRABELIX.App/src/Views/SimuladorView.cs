/*
 * Avalonia user control whose constructor builds its controls from the matching XAML layout.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class SimuladorView : UserControl
{
    public SimuladorView()
    {
        InitializeComponent();
    }
}
