/*
 * Builds one row of a monthly cash-flow table in code: a six-column grid of right-aligned text
 * cells, except the month cell, each bound to a formatted property of the row's data context.
 * CriarLinhaFluxo lays out the row and relies on CriarCelula to place each cell, bind its text and
 * give it an automation id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace BRABELIX.App.Views
{
    /// <summary>
    /// RelatoriosView
    /// </summary>
    public partial class RelatoriosView : UserControl
    {
        /// <summary>
        /// Builds one monthly cash-flow row.
        /// </summary>
        private static Control CriarLinhaFluxo()
        {
            // The first column is fixed at 90 pixels and the rest is split in six shares, the last
            // column taking two; at 690 wide, each share is 100 and the last column 200.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("90,*,*,*,*,2*"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var mes = CriarCelula(0, "CompetenciaFmt", "rel-fluxo-mes");
            mes.Classes.Add("secundario");
            grid.Children.Add(mes);

            var receita = CriarCelula(1, "ReceitaFmt", "rel-fluxo-receita");
            receita.HorizontalAlignment = HorizontalAlignment.Right;
            grid.Children.Add(receita);

            var despesa = CriarCelula(2, "DespesaFmt", "rel-fluxo-despesa");
            despesa.HorizontalAlignment = HorizontalAlignment.Right;
            grid.Children.Add(despesa);

            var resultado = CriarCelula(3, "ResultadoFmt", "rel-fluxo-resultado");
            resultado.HorizontalAlignment = HorizontalAlignment.Right;
            // Screen readers announce changes to the result cell when idle, without interrupting.
            AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
            grid.Children.Add(resultado);

            var movimento = CriarCelula(4, "MovimentoFmt", "rel-fluxo-movimento");
            movimento.HorizontalAlignment = HorizontalAlignment.Right;
            grid.Children.Add(movimento);

            var previsto = CriarCelula(5, "PrevistoFmt", "rel-fluxo-previsto");
            previsto.HorizontalAlignment = HorizontalAlignment.Right;
            previsto.Classes.Add("secundario");
            grid.Children.Add(previsto);

            return grid;
        }

        private static TextBlock CriarCelula(int coluna, string caminho, string automationId)
        {
            var texto = new TextBlock();
            Grid.SetColumn(texto, coluna);
            // The binding names no source, so it resolves against the cell's inherited data
            // context.
            texto.Bind(TextBlock.TextProperty, new Binding(caminho));
            AutomationProperties.SetAutomationId(texto, automationId);
            return texto;
        }
    }
}
