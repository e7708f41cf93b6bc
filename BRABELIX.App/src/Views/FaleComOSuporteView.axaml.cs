using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

// Fale com o suporte: o assunto, o texto, o e-mail para a resposta e o aceite do
// diagnóstico técnico. Sem código inline.
public partial class FaleComOSuporteView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML; bindings resolve against a FaleComOSuporteViewModel
    /// DataContext.
    /// </summary>
    public FaleComOSuporteView()
    {
        InitializeComponent();
    }
}
