/*
 * Builds display controls in code: a text block whose text is converted from its whole data
 * context, and a three-column grid row whose cells are bound to caller-given property paths.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AtivosView : UserControl
{
    /// <summary>
    /// A binding with no path takes the data context itself, so RotuloDoSlug.Instancia turns the
    /// whole item into the shown text.
    /// </summary>
    private static Control CriarRotuloDoSlug() =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = RotuloDoSlug.Instancia }
        };

    private static Control CriarLinha(string caminhoPrimeiraColuna, string caminhoSegundaColuna, string caminhoTerceiraColuna)
    {
        // The first column is 80 pixels wide, the middle one takes the remaining width, and the
        // last is 180 pixels.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("80,*,180") };

        var primeira = new TextBlock { [!TextBlock.TextProperty] = new Binding(caminhoPrimeiraColuna) };
        Grid.SetColumn(primeira, 0);
        grade.Children.Add(primeira);

        var segunda = new TextBlock { [!TextBlock.TextProperty] = new Binding(caminhoSegundaColuna) };
        Grid.SetColumn(segunda, 1);
        // Only the second and third cells get the footnote style class.
        segunda.Classes.Add("footnote");
        grade.Children.Add(segunda);

        var terceira = new TextBlock { [!TextBlock.TextProperty] = new Binding(caminhoTerceiraColuna) };
        Grid.SetColumn(terceira, 2);
        terceira.Classes.Add("footnote");
        grade.Children.Add(terceira);

        return grade;
    }
}
