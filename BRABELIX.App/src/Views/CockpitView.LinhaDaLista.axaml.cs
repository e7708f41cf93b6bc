/*
 * Builds, in code, the row shown by two lists in this view, and wires the view to its view model.
 * Each row is a four-column grid whose children bind by name to the item's Cor, Nome, ValorFmt and
 * ParteFmt.
 */
using System.Text.Json;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class CockpitView : UserControl
{
    /// <summary>
    /// The factory ignores the item it receives. Each row builds an identical grid, and its
    /// bindings resolve against the item set as its DataContext.
    /// </summary>
    public static readonly IDataTemplate TemplateDaPrimeiraLista =
        new FuncDataTemplate<object>((_, _) => CriarLinhaDaLista());

    public static readonly IDataTemplate TemplateDaSegundaLista =
        new FuncDataTemplate<object>((_, _) => CriarLinhaDaLista());

    /// <summary>
    /// Chains to the parameterless constructor before setting DataContext, so bindings resolve
    /// against vm.
    /// </summary>
    public CockpitView(CockpitViewModel vm) : this()
    {
        DataContext = vm;
    }

    private static Grid CriarLinhaDaLista()
    {
        // Columns are a 14 px dot, a star-sized name, an Auto-sized value, and a fixed 56 px
        // percentage, which keeps percentages aligned across rows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("14,*,Auto,56"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var bolinha = new BolinhaDaCor
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        bolinha.Bind(BolinhaDaCor.CorProperty, new Binding("Cor"));
        grid.Children.Add(bolinha);

        var nome = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nome, 1);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        // The tooltip repeats the name so text cut off by the ellipsis stays readable.
        nome.Bind(ToolTip.TipProperty, new Binding("Nome"));
        grid.Children.Add(nome);

        var valor = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        grid.Children.Add(valor);

        var percentual = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(percentual, 3);
        percentual.Bind(TextBlock.TextProperty, new Binding("ParteFmt"));
        // The "muted" class lets styles tone down the percentage.
        percentual.Classes.Add("muted");
        grid.Children.Add(percentual);

        return grid;
    }
}
