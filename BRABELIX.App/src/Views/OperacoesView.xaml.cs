/*
 * Builds, in code, the control tree for one payout row in a list. The top row of a two-row grid
 * holds a checkbox, six text columns bound to the item and a "⋯" toggle. The second row holds two
 * overlapping panels: edit/delete links shown by MaisAcoesAbertas, and a delete confirmation shown
 * by PedindoExclusao. Per-item values bind to the row's own data context. Commands are resolved
 * through DaLista from the enclosing ItemsControl's data context, with the row's Id passed as the
 * parameter so the list-level command knows which payout to act on.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using System;

namespace BRABELIX.App.Views
{
    partial class OperacoesView : UserControl
    {
        /// <summary>The payout row (Build_2) as the template the markup uses.</summary>
        public static FuncDataTemplate<ProventoLinhaVM> ModeloDoProvento { get; } = new((_, _) => (Control)XamlClosure_62.Build_2(null!));

        private partial class XamlClosure_62
        {
            /// <summary>
            /// Each call returns a new, independent grid, one per item. serviceProvider is never
            /// read, which is why the template above can pass null.
            /// </summary>
            public static object Build_2(IServiceProvider serviceProvider)
            {
                var grid = new Grid();
                var colunas = new ColumnDefinitions();
                colunas.Capacity = 8;
                // The six fixed columns add up to 28+80+110+100+110+90 = 518 px before the star
                // column. The star column takes whatever width is left, and the last Auto column
                // is only as wide as the "⋯" toggle.
                colunas.Add(new ColumnDefinition(new GridLength(28, GridUnitType.Pixel)));
                colunas.Add(new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)));
                colunas.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
                colunas.Add(new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)));
                colunas.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
                colunas.Add(new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)));
                colunas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                colunas.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                grid.ColumnDefinitions = colunas;
                var linhas = new RowDefinitions();
                linhas.Capacity = 2;
                // Both rows are Auto, so row 1 takes no height while both of its panels are
                // hidden. It grows only when the actions or the confirmation are shown.
                linhas.Add(new RowDefinition(new GridLength(0, GridUnitType.Auto)));
                linhas.Add(new RowDefinition(new GridLength(0, GridUnitType.Auto)));
                grid.RowDefinitions = linhas;

                var marca = new CheckBox();
                grid.Children.Add(marca);
                Grid.SetColumn(marca, 0);
                // Two-way by default, so ticking the box writes back to the item's Marcada
                // property.
                marca.Bind(ToggleButton.IsCheckedProperty, new Binding("Marcada"));
                marca.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetAutomationId(marca, "op-prov-marca");
                AutomationProperties.SetName(marca, "Marcar este provento para classificar");

                // Columns 1 to 5 have fixed widths and do not wrap. Only the treatment text in the
                // star column wraps, so a long value makes the row taller instead of being cut
                // off.
                AdicionarTexto(grid, 1, "Ticker", "op-prov-ticker", false);
                AdicionarTexto(grid, 2, "DataFmt", "op-prov-data-linha", false);
                AdicionarTexto(grid, 3, "NaturezaFmt", "op-prov-natureza", false);
                AdicionarTexto(grid, 4, "ValorBrutoFmt", "op-prov-valor-linha", false);
                AdicionarTexto(grid, 5, "IrrfFmt", "op-prov-irrf-linha", false);
                AdicionarTexto(grid, 6, "TratamentoFmt", "op-prov-tratamento", true);

                var maisAcoes = new ToggleButton();
                grid.Children.Add(maisAcoes);
                Grid.SetColumn(maisAcoes, 7);
                maisAcoes.Content = "⋯";
                maisAcoes.VerticalAlignment = VerticalAlignment.Center;
                maisAcoes.Margin = new Thickness(6, 0, 0, 0);
                // OneWay means a click never writes IsChecked back into MaisAcoesAbertas. The
                // click takes effect only through the command bound next.
                maisAcoes.Bind(ToggleButton.IsCheckedProperty, new Binding("MaisAcoesAbertas") { Mode = BindingMode.OneWay });
                // The command lives on the list's view model rather than on the item. The Id
                // binding below tells that command which row was clicked.
                maisAcoes.Bind(Button.CommandProperty, DaLista("MaisAcoesDoProventoCommand"));
                maisAcoes.Bind(Button.CommandParameterProperty, new Binding("Id"));
                ToolTip.SetTip(maisAcoes, "Mais ações deste provento: editar ou excluir");
                AutomationProperties.SetAutomationId(maisAcoes, "op-prov-mais-acoes");
                AutomationProperties.SetName(maisAcoes, "Mais ações deste provento: editar ou excluir");

                var acoes = new StackPanel();
                grid.Children.Add(acoes);
                Grid.SetRow(acoes, 1);
                Grid.SetColumnSpan(acoes, 8);
                acoes.Orientation = Orientation.Horizontal;
                acoes.Spacing = 6;
                // This panel shares row 1 and the full eight-column span with the confirmation
                // panel below. Each panel's visibility depends on its own flag.
                acoes.Bind(Visual.IsVisibleProperty, new Binding("MaisAcoesAbertas"));
                // The left margin of 28 matches the checkbox column, so the links line up under
                // the ticker.
                acoes.Margin = new Thickness(28, 4, 0, 0);

                var editar = new Button();
                acoes.Children.Add(editar);
                editar.Classes.Add("link");
                editar.Content = "Editar provento";
                editar.Padding = new Thickness(6, 0, 6, 0);
                editar.Bind(Button.CommandProperty, DaLista("EditarProventoCommand"));
                editar.Bind(Button.CommandParameterProperty, new Binding("Id"));
                AutomationProperties.SetAutomationId(editar, "op-prov-editar");
                AutomationProperties.SetName(editar, "Corrigir e classificar este provento pelo informe");

                var excluir = new Button();
                acoes.Children.Add(excluir);
                excluir.Classes.Add("link");
                excluir.Content = "Excluir provento";
                excluir.Padding = new Thickness(6, 0, 6, 0);
                excluir.Bind(InputElement.IsEnabledProperty, DaLista("Ocupado"));
                excluir.Bind(Button.CommandProperty, DaLista("ExcluirProventoCommand"));
                excluir.Bind(Button.CommandParameterProperty, new Binding("Id"));
                AutomationProperties.SetAutomationId(excluir, "op-prov-excluir");
                AutomationProperties.SetName(excluir, "Excluir este provento lançado errado");

                var confirmacao = new StackPanel();
                grid.Children.Add(confirmacao);
                Grid.SetRow(confirmacao, 1);
                Grid.SetColumnSpan(confirmacao, 8);
                confirmacao.Orientation = Orientation.Horizontal;
                confirmacao.Spacing = 8;
                // If MaisAcoesAbertas and PedindoExclusao were both true, the two panels would
                // draw over each other in the same cell.
                confirmacao.Bind(Visual.IsVisibleProperty, new Binding("PedindoExclusao"));
                confirmacao.Margin = new Thickness(28, 4, 0, 0);

                var pergunta = new TextBlock();
                confirmacao.Children.Add(pergunta);
                pergunta.Text = "Excluir este provento?";
                pergunta.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetAutomationId(pergunta, "op-prov-excluir-pergunta");

                var sim = new Button();
                confirmacao.Children.Add(sim);
                sim.Classes.Add("danger");
                sim.Content = "Sim, excluir o provento";
                sim.Bind(InputElement.IsEnabledProperty, DaLista("Ocupado"));
                // This button binds the same ExcluirProventoCommand and Id as the "Excluir
                // provento" link.
                sim.Bind(Button.CommandProperty, DaLista("ExcluirProventoCommand"));
                sim.Bind(Button.CommandParameterProperty, new Binding("Id"));
                AutomationProperties.SetAutomationId(sim, "op-prov-excluir-sim");
                AutomationProperties.SetName(sim, "Confirmar: excluir este provento");

                var cancelar = new Button();
                confirmacao.Children.Add(cancelar);
                cancelar.Classes.Add("secondary");
                cancelar.Content = "Cancelar";
                // No CommandParameter is bound here, so CancelarExclusaoProventoCommand receives
                // null rather than the row's Id.
                cancelar.Bind(Button.CommandProperty, DaLista("CancelarExclusaoProventoCommand"));
                AutomationProperties.SetAutomationId(cancelar, "op-prov-excluir-cancelar");
                AutomationProperties.SetName(cancelar, "Cancelar sem excluir");

                return grid;
            }

            /// <summary>
            /// Adds one TextBlock to row 0 at the given column. caminho is a path relative to the
            /// row's data context, and the text binding only reads from it. quebrarLinha turns on
            /// wrapping; every other cell keeps the default of no wrap.
            /// </summary>
            private static void AdicionarTexto(Grid grid, int coluna, string caminho, string automationId, bool quebrarLinha)
            {
                var texto = new TextBlock();
                grid.Children.Add(texto);
                Grid.SetColumn(texto, coluna);
                texto.Bind(TextBlock.TextProperty, new Binding(caminho));
                if (quebrarLinha)
                {
                    texto.TextWrapping = TextWrapping.Wrap;
                }
                texto.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetAutomationId(texto, automationId);
            }

            /// <summary>
            /// Builds a binding that searches upward from the target control for the nearest
            /// ItemsControl ancestor and reads DataContext.&lt;propriedade&gt; from it. For
            /// example, DaLista("Ocupado") reads the list view model's Ocupado. The binding
            /// resolves only while the row sits inside such an ancestor; outside one it produces no
            /// value.
            /// </summary>
            private static Binding DaLista(string propriedade)
            {
                return new Binding("DataContext." + propriedade)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                    },
                };
            }
        }
    }
}
