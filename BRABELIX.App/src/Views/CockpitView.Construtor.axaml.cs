/*
 * Builds the cockpit user control from its Avalonia markup.
 */
using Avalonia.Controls;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CockpitView : UserControl
{
    /// <summary>
    /// Without this call, the child controls declared in markup are never created.
    /// </summary>
    public CockpitView() => InitializeComponent();
}
