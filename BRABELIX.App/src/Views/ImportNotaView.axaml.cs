using Avalonia.Controls;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Prévia de import de nota de corretagem: mostra a corretora, a nota e, para cada operação,
/// o tipo, o ticker, a quantidade, o preço, o valor e o custo rateado — e só importa depois
/// que o operador clica "Importar as operações da nota". O SeletorAvalonia nasce com a
/// TopLevel real quando a view entra na árvore visual.
/// </summary>
public partial class ImportNotaView : UserControl
{
    /// <summary>
    /// The chooser is built here rather than in the constructor because TopLevel.GetTopLevel only
    /// finds the window once the view is in the visual tree; the null check keeps reattachment from
    /// replacing it.
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (DataContext is ImportNotaViewModel vm && vm.Seletor == null)
            vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
    }
    public ImportNotaView()
    {
        InitializeComponent();
    }
}
