/*
 * Builds, in code, the two kinds of list rows the rental view shows: a result row and an operation
 * row. Both return a new three-column grid (90 px fixed, the remaining width, 110 px fixed), so
 * the columns line up from row to row. Every plain binding has no source and reads from the row's
 * DataContext, which is the item shown. Only the delete button reaches up to the enclosing
 * ListBox, for the write flag and the delete command.
 */
namespace BRABELIX.App.Views
{
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class AluguelView : UserControl
    {
        /// <summary>
        /// Returns a fresh grid on each call, so every row owns its controls: the short phrase goes
        /// on the left, the modality and the phrase stack in the middle, and the formatted value
        /// sits right-aligned on the right.
        /// </summary>
        private static Grid CriarLinhaDeResultado()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                },
            };

            var rotulo = new TextBlock();
            Grid.SetColumn(rotulo, 0);
            rotulo.Bind(TextBlock.TextProperty, new Binding("FraseCurta"));
            rotulo.Classes.Add("footnote");
            grid.Children.Add(rotulo);

            var meio = new StackPanel { Spacing = 2 };
            Grid.SetColumn(meio, 1);

            var modalidade = new TextBlock();
            modalidade.Bind(TextBlock.TextProperty, new Binding("ModalidadeFmt"));
            modalidade.Classes.Add("footnote");
            // The automation ids are fixed strings, so they repeat on every result row rather than
            // being unique per item.
            AutomationProperties.SetAutomationId(modalidade, "aluguel-resultado-modalidade");
            meio.Children.Add(modalidade);

            var frase = new TextBlock { TextWrapping = TextWrapping.Wrap };
            frase.Bind(TextBlock.TextProperty, new Binding("Frase"));
            // The same item also supplies the tooltip, so hovering the phrase shows its Explicacao
            // text.
            frase.Bind(ToolTip.TipProperty, new Binding("Explicacao"));
            frase.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(frase, "aluguel-resultado-frase");
            meio.Children.Add(frase);

            grid.Children.Add(meio);

            var valor = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(valor, 2);
            valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
            AutomationProperties.SetAutomationId(valor, "aluguel-resultado-valor");
            grid.Children.Add(valor);

            return grid;
        }

        /// <summary>
        /// Uses the same column widths as the result row, but its right column holds a delete
        /// button instead of a value.
        /// </summary>
        private static Grid CriarLinhaDeOperacao()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                },
            };

            var data = new TextBlock();
            Grid.SetColumn(data, 0);
            data.Bind(TextBlock.TextProperty, new Binding("DataFmt"));
            data.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(data, "aluguel-op-linha-data");
            grid.Children.Add(data);

            var meio = new StackPanel { Spacing = 2 };
            Grid.SetColumn(meio, 1);

            var descricao = new TextBlock { TextWrapping = TextWrapping.Wrap };
            descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            AutomationProperties.SetAutomationId(descricao, "aluguel-op-linha-descricao");
            meio.Children.Add(descricao);

            var detalhe = new TextBlock { TextWrapping = TextWrapping.Wrap };
            detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
            detalhe.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(detalhe, "aluguel-op-linha-detalhe");
            meio.Children.Add(detalhe);

            grid.Children.Add(meio);

            var apagar = new BotaoComPergunta
            {
                ClasseDoBotao = "link",
                Rotulo = "apagar operação",
                Padding = new Thickness(4, 0, 4, 0),
                Dica = "Apagar esta operação do tomador",
            };
            Grid.SetColumn(apagar, 2);
            // These two bindings look up the nearest ListBox ancestor and read its DataContext,
            // because the row's own DataContext is the operation item and holds neither the flag
            // nor the command. Outside a ListBox they have nothing to resolve against.
            apagar.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.PodeEscrever")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
            });
            apagar.Bind(BotaoComPergunta.CommandProperty, new Binding("DataContext.ApagarOperacaoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
            });
            // The parameter comes from the row item, so the command receives the Id of the
            // operation on that row.
            apagar.Bind(BotaoComPergunta.CommandParameterProperty, new Binding("Id"));
            // The id, accessible name and texts are plain assignments, identical for every row.
            apagar.BotaoId = "aluguel-apagar-operacao";
            apagar.NomeAcessivel = "Apagar esta operação do tomador";
            apagar.Pergunta = "Apagar esta operação?";
            apagar.RotuloDoSim = "Sim, apagar";
            grid.Children.Add(apagar);

            return grid;
        }
    }
}
