/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class KakeiboView : UserControl
{
    public KakeiboView()
    {
        InitializeComponent();
    }
}
