/*
 * Builds a wrapping footnote text block that shows its data context and takes its look from the
 * "footnote" style class.
 */
#nullable enable
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class PessoasView : UserControl
{
    private static Control CriarNotaRodape()
    {
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // A binding with no path targets the inherited data context itself.
        texto.Bind(TextBlock.TextProperty, new Binding());
        texto.Classes.Add("footnote");
        return texto;
    }
}
