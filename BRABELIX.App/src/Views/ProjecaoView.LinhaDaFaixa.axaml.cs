/*
 * Supplies the item template for projection rows. The static template ignores its item and scope
 * arguments and calls Build_2, which creates a new six-column grid of text cells for each row. The
 * row's data reaches the cells only through the data context they inherit.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;

namespace BRABELIX.App.Views {
    public partial class ProjecaoView : UserControl {
        /// <summary>Modelo de cada linha da faixa (percentis por ano).</summary>
        public static readonly Avalonia.Controls.Templates.FuncDataTemplate<object> ModeloDaFaixa =
            new((_, _) => (Control)XamlClosure_68.Build_2(null!));

        private partial class XamlClosure_68 {
            /// <summary>
            /// Builds one projection row: a fixed year-range column then five percentile cells,
            /// each bound by path to the row's data context, so properties named AnoFmt and P10Fmt
            /// to P90Fmt must exist there.
            /// </summary>
            public static object Build_2(global::System.IServiceProvider serviceProvider) {
                var grid = new Grid();
                var colunas = new ColumnDefinitions();
                colunas.Capacity = 6;
                // The first column is fixed at 70 pixels for the year label, and the five Star
                // columns share what remains equally; for example, a 570-pixel row leaves 500
                // pixels, giving 100 per percentile.
                colunas.Add(new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)));
                colunas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                colunas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                colunas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                colunas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                colunas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                grid.ColumnDefinitions = colunas;

                // The column index must match one of the six definitions above, and the automation
                // ID lets automation clients find each cell.
                void AdicionarCelula(int coluna, string caminho, string automationId) {
                    var texto = new TextBlock();
                    grid.Children.Add(texto);
                    Grid.SetColumn(texto, coluna);
                    // The binding names no source, so it resolves against the cell's inherited
                    // data context.
                    texto.Bind(TextBlock.TextProperty, new Binding(caminho));
                    texto.Classes.Add("secundario");
                    AutomationProperties.SetAutomationId(texto, automationId);
                }

                // The cells run left to right from the year label through P10, P25, P50, P75 and
                // P90.
                AdicionarCelula(0, "AnoFmt", "proj-linha-faixa-ano");
                AdicionarCelula(1, "P10Fmt", "proj-linha-p10");
                AdicionarCelula(2, "P25Fmt", "proj-linha-p25");
                AdicionarCelula(3, "P50Fmt", "proj-linha-p50");
                AdicionarCelula(4, "P75Fmt", "proj-linha-p75");
                AdicionarCelula(5, "P90Fmt", "proj-linha-p90");
                return grid;
            }
        }
    }
}
