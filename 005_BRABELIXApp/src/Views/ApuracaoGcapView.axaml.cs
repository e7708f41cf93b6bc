using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class ApuracaoGcapView : UserControl
{
    /// <summary>
    /// Code-behind only; layout comes from the paired markup file.
    /// </summary>
    public ApuracaoGcapView()
    {
        // Must run first, before any named controls are accessed.
        InitializeComponent();
    }
}
