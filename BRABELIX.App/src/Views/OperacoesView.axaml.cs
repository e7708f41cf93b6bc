/*
 * Avalonia view that loads its markup when constructed and offers a factory for a wrapping, bound
 * error footnote.
 */
namespace BRABELIX.App.Views;

using Avalonia;
using Avalonia.Controls;

public partial class OperacoesView : UserControl
{
    public OperacoesView() => InitializeComponent();

    private static TextBlock CriarRodapeErro()
    {
        var erro = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        // With no explicit source, ErroDados resolves against whatever DataContext the block
        // inherits once it is placed.
        erro.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("ErroDados"));
        return erro;
    }
}
