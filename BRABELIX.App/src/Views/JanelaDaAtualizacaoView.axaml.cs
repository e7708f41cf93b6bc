/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class JanelaDaAtualizacaoView : UserControl
{
    public JanelaDaAtualizacaoView()
    {
        InitializeComponent();
    }
}
