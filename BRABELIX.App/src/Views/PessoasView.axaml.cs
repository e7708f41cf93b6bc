/*
 * Code-behind for a user control that holds no state or logic beyond loading its markup in the
 * constructor.
 */
using Avalonia.Controls;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
namespace BRABELIX.App.Views;

public partial class PessoasView : UserControl
{
    public PessoasView()
    {
        // Builds the control tree from the markup, so named child controls stay null until this
        // call runs.
        this.InitializeComponent();
    }
}
