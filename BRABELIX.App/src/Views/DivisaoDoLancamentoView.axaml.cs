using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>The split of the entry being edited, shared by the statement and the card screens.</summary>
public partial class DivisaoDoLancamentoView : UserControl
{
    public DivisaoDoLancamentoView()
    {
        InitializeComponent();
    }
}
