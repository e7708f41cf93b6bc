using Avalonia.Controls;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>O Termo em tela legível: o texto integral, o resumo para conferência e a gravação em
/// arquivo.</summary>
public partial class TermoView : UserControl
{
    public TermoView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Sets the picker only once, when the view joins the visual tree, because only then does
        // TopLevel.GetTopLevel find a window; a picker already set is kept.
        if (DataContext is TermoViewModel vm && vm.Seletor is null) vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
    }
}
