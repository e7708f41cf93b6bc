/*
 * Builds one row of the Sankey outflow list as a five-column Grid whose children take their
 * content from named properties of the row's DataContext: colour, name, value text and share text.
 * The button's command is resolved from the nearest ItemsControl ancestor's DataContext and
 * receives the row's Nome as its parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class RelatoriosView : UserControl
{
    /// <summary>
    /// Monta a linha de uma saída do diagrama Sankey: cor, nome, atalho para as categorias,
    /// valor e participação.
    /// </summary>
    private static Control CriarLinhaSankeySaida()
    {
        // Only the star column for the name grows or shrinks with the row's width. The fixed 130
        // and 64 pixel columns keep values and shares aligned from row to row.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(16, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(64, GridUnitType.Pixel)),
            },
            Margin = new Thickness(0, 2, 0, 2),
        };
        // This automation id is the same on every row, so the bound NomeAcessivel is what tells
        // rows apart.
        AutomationProperties.SetAutomationId(linha, "rel-sankey-saida");
        linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        var bolinha = new BolinhaDaCor
        {
            Width = 10,
            Height = 10,
        };
        Grid.SetColumn(bolinha, 0);
        bolinha.Bind(BolinhaDaCor.CorProperty, new Binding("Cor"));
        bolinha.VerticalAlignment = VerticalAlignment.Center;
        linha.Children.Add(bolinha);

        var nome = new TextBlock();
        Grid.SetColumn(nome, 1);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        // The name is trimmed with an ellipsis because its star column is the one that narrows
        // when space runs out.
        nome.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(nome, "rel-sankey-saida-nome");
        linha.Children.Add(nome);

        var abrir = new Button
        {
            Content = "Ver as categorias",
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 8, 0),
        };
        Grid.SetColumn(abrir, 2);
        abrir.Classes.Add("link");
        // The button is shown or hidden through Abre, and its Auto column is sized to fit it.
        abrir.Bind(Visual.IsVisibleProperty, new Binding("Abre"));
        // The row's DataContext is the item, so the command is looked up on the DataContext of the
        // nearest ItemsControl ancestor.
        abrir.Bind(Button.CommandProperty, new Binding("DataContext.AbrirGrupoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        abrir.Bind(Button.CommandParameterProperty, new Binding("Nome"));
        AutomationProperties.SetAutomationId(abrir, "rel-sankey-abrir");
        abrir.Bind(AutomationProperties.NameProperty, new Binding("NomeDoAbrir"));
        linha.Children.Add(abrir);

        var valor = new TextBlock();
        Grid.SetColumn(valor, 3);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        valor.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(valor, "rel-sankey-saida-valor");
        linha.Children.Add(valor);

        var parte = new TextBlock();
        Grid.SetColumn(parte, 4);
        parte.Bind(TextBlock.TextProperty, new Binding("ParteFmt"));
        parte.HorizontalAlignment = HorizontalAlignment.Right;
        parte.Classes.Add("secundario");
        AutomationProperties.SetAutomationId(parte, "rel-sankey-saida-parte");
        linha.Children.Add(parte);

        // The bindings resolve only after a DataContext reaches the returned row.
        return linha;
    }
}
