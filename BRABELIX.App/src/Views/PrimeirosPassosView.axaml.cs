/*
 * Avalonia user control code-behind whose only job is loading its markup.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class PrimeirosPassosView : UserControl
{
    /// <summary>
    /// Builds the control's visual tree from its paired AXAML file.
    /// </summary>
    public PrimeirosPassosView() => InitializeComponent();
}
