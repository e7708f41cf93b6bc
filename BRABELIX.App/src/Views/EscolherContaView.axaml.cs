/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class EscolherContaView : UserControl
{
    public EscolherContaView()
    {
        // Without this call the control renders empty.
        InitializeComponent();
    }
}
