/*
 * Builds the rows used as item templates in the exterior view. Both static templates call
 * CriarLinha and differ only in the bound property paths and automation ids. Each row is a grid
 * holding a wrapping description text and a right-aligned BRL value, and both bind to the item's
 * data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class ExteriorView : UserControl
{
    /// <summary>
    /// The factory ignores its parameters and builds a fresh row per item.
    /// </summary>
    public static readonly FuncDataTemplate<object> PosicaoTemplate =
        new FuncDataTemplate<object>((_, _) => CriarLinha("Texto", "ext-app-posicao", "ValorBrlFmt", "ext-app-posicao-brl"));

    public static readonly FuncDataTemplate<object> CustoTemplate =
        new FuncDataTemplate<object>((_, _) => CriarLinha("Texto", "ext-app-custo", "CustoBrlFmt", "ext-app-custo-brl"));

    private static Control CriarLinha(string textoPath, string textoId, string brlPath, string brlId)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,120"),
            Margin = new Thickness(0, 0, 0, 2)
        };

        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(texto, 0);
        texto.Bind(TextBlock.TextProperty, new Binding(textoPath));
        texto.Classes.Add("footnote");
        // The id lets UI automation find this text.
        AutomationProperties.SetAutomationId(texto, textoId);
        grid.Children.Add(texto);

        // Right alignment keeps values flush at the column edge.
        var brl = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(brl, 1);
        brl.Bind(TextBlock.TextProperty, new Binding(brlPath));
        brl.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(brl, brlId);
        grid.Children.Add(brl);

        return grid;
    }
}
