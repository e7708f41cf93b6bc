/*
 * Builds in code the row shown for each warning item in the wallet list: a grid with wrapping
 * warning text on the left and a link-styled button on the right. Text and link come from the
 * item, while the command comes from the list's view model.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CarteiraView : UserControl
{
    /// <summary>
    /// The lambda ignores both of its arguments, so each row is built the same way and gets its
    /// item only through the inherited DataContext.
    /// </summary>
    public static FuncDataTemplate<AvisoCarteiraVM> ModeloDoAviso { get; } = new((_, _) => CriarLinhaAviso());

    // Linha de aviso: texto à esquerda e link para o documento oficial à direita.
    // O DataContext é o item do aviso; o comando vem do view model da lista.
    private static Control CriarLinhaAviso()
    {
        // The star column takes the remaining width, so long text wraps, while the auto column is
        // only as wide as the button.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
            Margin = new Thickness(0, 2, 0, 2),
        };

        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grade.Children.Add(texto);
        Grid.SetColumn(texto, 0);
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        AutomationProperties.SetAutomationId(texto, "carteira-aviso");

        var botao = new Button
        {
            Classes = { "link" },
            Content = "Ver o documento",
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(8, 0, 0, 0),
        };
        grade.Children.Add(botao);
        Grid.SetColumn(botao, 1);
        // The binding climbs to the enclosing ItemsControl and reads the command from its
        // DataContext, because the row's own DataContext is the warning item.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.VerDocumentoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // Passing the item's Link as the parameter lets one shared command open the right document
        // for every row.
        botao.Bind(Button.CommandParameterProperty, new Binding("Link"));
        AutomationProperties.SetAutomationId(botao, "carteira-aviso-documento");
        AutomationProperties.SetName(botao, "Abrir o documento oficial na CVM");

        return grade;
    }
}
