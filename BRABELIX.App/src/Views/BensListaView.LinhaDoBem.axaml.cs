/*
 * Builds Avalonia controls in code for showing items: ConstruirTexto gives a wrapping text block
 * bound to the item itself, and ConstruirLinha gives one bordered row laid out in a five-column
 * grid. Both methods are static, keep no shared state and create new controls on every call. Their
 * bindings have no source, so they resolve against the DataContext the host gives each control,
 * and the named paths must exist on that item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class BensListaView : UserControl
{
    /// <summary>
    /// Constrói um texto com quebra de linha, ligado ao próprio item.
    /// </summary>
    public static Control ConstruirTexto()
    {
        // A Binding with no path binds to the DataContext itself, so the item's text conversion is
        // shown; MaxWidth 440 caps the width so long text wraps instead of growing the block.
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
        };
    }

    /// <summary>
    /// Constrói a linha de um bem: borda inferior e grid de cinco colunas
    /// ligadas por binding ao item.
    /// </summary>
    public static Control ConstruirLinha()
    {
        // The details block is built outside the initializer because BindClass has to be called on
        // the finished instance before it is added to the grid.
        var detalhes = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("DetalhesExibicao"),
            Classes = { "footnote" },
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 8, 0),
        };
        // Adds the "pendente" style class while DetalhesPendentes is true and removes it when
        // false, so styles can mark rows whose details are pending.
        detalhes.BindClass("pendente", new Binding("DetalhesPendentes"), null);

        // The brush comes from a dynamic resource, so it follows resource or theme changes, and
        // the bottom-only 1px border draws a divider between rows. Columns 1 to 4 take
        // 150+300+120+120 = 690 px fixed, and the star column gets the rest: a 1000 px row minus
        // 4+4 padding leaves 992 − 690 = 302 px for the name.
        return new Border
        {
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("FioBrush"),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Padding = new Avalonia.Thickness(4, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(150, GridUnitType.Pixel),
                    new ColumnDefinition(300, GridUnitType.Pixel),
                    new ColumnDefinition(120, GridUnitType.Pixel),
                    new ColumnDefinition(120, GridUnitType.Pixel),
                },
                Children =
                {
                    new StackPanel
                    {
                        // Column 0 stacks the name above the location, and the 12 px right margin
                        // keeps wrapped text off the fixed columns.
                        [Grid.ColumnProperty] = 0,
                        Spacing = 2,
                        Margin = new Avalonia.Thickness(0, 0, 12, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                // The automation id lets UI automation find the name text in each
                                // row.
                                [!TextBlock.TextProperty] = new Binding("Discriminacao"),
                                FontWeight = FontWeight.SemiBold,
                                TextWrapping = TextWrapping.Wrap,
                                [AutomationProperties.AutomationIdProperty] = "bem-pc-linha-discriminacao",
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Localizacao"),
                                Classes = { "footnote" },
                            },
                        },
                    },
                    detalhes,
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        [!TextBlock.TextProperty] = new Binding("CodigoParcial"),
                        Classes = { "footnote" },
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Avalonia.Thickness(0, 0, 8, 0),
                        [AutomationProperties.AutomationIdProperty] = "bem-pc-linha-codigo",
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 3,
                        [!TextBlock.TextProperty] = new Binding("ValorAtualFormatado"),
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 4,
                        [!TextBlock.TextProperty] = new Binding("ValorRemarcadoFormatado"),
                        FontWeight = FontWeight.SemiBold,
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    },
                },
            },
        };
    }
}
