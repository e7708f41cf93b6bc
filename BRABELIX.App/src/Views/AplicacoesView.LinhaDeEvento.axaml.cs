/*
 * Builds in code the visual row that shows one EventoLinhaVM in a list: a five-column grid with
 * date, type, value, origin text with a link button, and a delete button that asks for
 * confirmation. ModeloDoEvento wraps the builder in a data template, so plain bindings in the row
 * resolve against the item itself. The link command, the delete command and the write permission
 * are read from the DataContext of the nearest ItemsControl ancestor instead. The row therefore
 * only works inside an ItemsControl whose DataContext exposes those members.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using BRABELIX.App.ViewModels;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class AplicacoesView
{
    /// <summary>
    /// Both lambda arguments are ignored; every call builds a fresh row, and the item arrives later
    /// as that row's DataContext.
    /// </summary>
    public static FuncDataTemplate<EventoLinhaVM> ModeloDoEvento { get; } = new((_, _) => ModelosDeEvento.MontarLinhaDeEvento());

    private static class ModelosDeEvento
    {
        public static Control MontarRotuloDoSlug()
        {
            var rotulo = new TextBlock();
            // The binding has no path, so the converter receives the whole DataContext rather than
            // one of its properties.
            rotulo.Bind(TextBlock.TextProperty, new Binding { Converter = RotuloDoSlug.Instancia });
            return rotulo;
        }

        public static Control MontarLinhaDeEvento()
        {
            // The date, type and value columns have fixed widths of 110, 150 and 110. The star
            // column gives origin whatever space remains, and Auto sizes the delete column to its
            // button.
            var linha = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,150,110,*,Auto")
            };

            var data = new TextBlock();
            Grid.SetColumn(data, 0);
            data.Bind(TextBlock.TextProperty, new Binding("DataFmt"));
            AutomationProperties.SetAutomationId(data, "apl-ev-data");
            linha.Children.Add(data);

            var tipo = new TextBlock();
            Grid.SetColumn(tipo, 1);
            tipo.Bind(TextBlock.TextProperty, new Binding("TipoTxt"));
            AutomationProperties.SetAutomationId(tipo, "apl-ev-tipo");
            linha.Children.Add(tipo);

            var valor = new TextBlock();
            Grid.SetColumn(valor, 2);
            valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
            AutomationProperties.SetAutomationId(valor, "apl-ev-valor");
            linha.Children.Add(valor);

            var origemPainel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(origemPainel, 3);

            // Ellipsis trimming with a 420 cap keeps long origin text from pushing the link button
            // away.
            var origem = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 420
            };
            origem.Bind(TextBlock.TextProperty, new Binding("OrigemTxt"));
            origem.Classes.Add("muted");
            AutomationProperties.SetAutomationId(origem, "apl-ev-origem");
            origemPainel.Children.Add(origem);

            var verExtrato = new Button
            {
                Content = "ver no extrato",
                Padding = new Thickness(4, 0, 4, 0)
            };
            verExtrato.Classes.Add("link");
            // Hidden whenever the item reports no origin.
            verExtrato.Bind(Visual.IsVisibleProperty, new Binding("TemOrigem"));
            verExtrato.Bind(Button.CommandProperty, DoViewModelDaLista("AbrirNoExtratoCommand"));
            // An empty binding passes the row's own item as the command parameter, telling the
            // list-level command which line to act on.
            verExtrato.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(verExtrato, "Abre o extrato da conta já editando esta linha");
            AutomationProperties.SetAutomationId(verExtrato, "apl-ev-ver-extrato");
            AutomationProperties.SetName(verExtrato, "Ver esta linha no extrato");
            origemPainel.Children.Add(verExtrato);

            linha.Children.Add(origemPainel);

            var apagar = new BotaoComPergunta();
            // Disabled whenever the list's view model reports PodeEscrever as false.
            apagar.Bind(InputElement.IsEnabledProperty, DoViewModelDaLista("PodeEscrever"));
            Grid.SetColumn(apagar, 4);
            apagar.Rotulo = "Excluir";
            apagar.ClasseDoBotao = "danger";
            apagar.Bind(BotaoComPergunta.CommandProperty, DoViewModelDaLista("ExcluirEventoCommand"));
            apagar.Bind(BotaoComPergunta.CommandParameterProperty, new Binding());
            apagar.BotaoId = "apl-ev-apagar";
            apagar.NomeAcessivel = "Apagar lançamento";
            apagar.Dica = "Excluir este lançamento da aplicação";
            apagar.Pergunta = "Excluir este lançamento da aplicação?";
            apagar.RotuloDoSim = "Sim, excluir";
            linha.Children.Add(apagar);

            return linha;
        }

        /// <summary>
        /// Turns a name such as "PodeEscrever" into the path DataContext.PodeEscrever on the first
        /// ItemsControl found walking up the tree. This is needed because the row's own DataContext
        /// is the item.
        /// </summary>
        private static Binding DoViewModelDaLista(string propriedade) =>
            new Binding("DataContext." + propriedade)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
    }
}
