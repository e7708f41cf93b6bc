/*
 * Builds one row of the foreign-holdings table as a Grid of bound text cells. Build_6 lays out
 * eleven fixed data columns separated by 6-pixel spacers, with a star column at the end, and calls
 * AddCell once per column. AddCell creates each TextBlock and binds its text to a property of the
 * row's DataContext. After that, Build_6 adds alignment, the pos/neg/muted style classes and
 * automation settings. Shared size groups let rows in the same scope keep matching column widths.
 */
#pragma warning disable
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views
{
    public partial class CarteiraView : UserControl
    {
        private partial class XamlClosure_23
        {
            /// <summary>
            /// Returns the finished Grid as object. The serviceProvider argument is not read. Data
            /// cells sit at even column indices 0 to 22, and each odd index is a spacer.
            /// </summary>
            public static object Build_6(IServiceProvider serviceProvider)
            {
                var grid = new Grid();

                // Fixed widths before the star column add up to 1256 pixels: 1190 for the data
                // columns plus 11 spacers of 6 each. Grids whose columns share a group name resize
                // those columns together when an ancestor sets Grid.IsSharedSizeScope.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "c0" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "c1" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "c2" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "c3" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "c4" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "c5" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "c6" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80.0, GridUnitType.Pixel), MinWidth = 40.0, SharedSizeGroup = "cpct" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                // From here on, the cx columns have no MinWidth of 40, unlike the groups before
                // them.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110.0, GridUnitType.Pixel), SharedSizeGroup = "cx1" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130.0, GridUnitType.Pixel), SharedSizeGroup = "cx2" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130.0, GridUnitType.Pixel), SharedSizeGroup = "cx3" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6.0, GridUnitType.Pixel) });
                // The star column takes whatever width remains, so it is the only column that
                // grows with the row. The wrapping cell at index 22 uses it.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

                // Keeps the default left alignment, while every numeric cell after it is
                // right-aligned.
                AddCell(grid, 0, "Ticker");

                var balanco = AddCell(grid, 2, "BalancoTicker");
                balanco.HorizontalAlignment = HorizontalAlignment.Right;

                var cotacaoTotal = AddCell(grid, 4, "CotacaoTotalDisplay");
                cotacaoTotal.HorizontalAlignment = HorizontalAlignment.Right;

                var cotacaoPosicao = AddCell(grid, 6, "CotacaoPosicaoDisplay");
                cotacaoPosicao.HorizontalAlignment = HorizontalAlignment.Right;

                var valorBrl = AddCell(grid, 8, "ValorBrlDisplay");
                valorBrl.HorizontalAlignment = HorizontalAlignment.Right;

                var resultadoBrl = AddCell(grid, 10, "ResultadoBrlDisplay");
                resultadoBrl.HorizontalAlignment = HorizontalAlignment.Right;

                var varAbs = AddCell(grid, 12, "VarAbsDisplay");
                varAbs.HorizontalAlignment = HorizontalAlignment.Right;
                // Each class is added or removed as its bound boolean changes, so styles can
                // colour the value by sign. If both bindings were true, both classes would apply
                // at once.
                varAbs.BindClass("pos", new Binding("VarPos"), null);
                varAbs.BindClass("neg", new Binding("VarNeg"), null);
                // A polite live region lets assistive technology announce a changed value without
                // interrupting the user.
                AutomationProperties.SetLiveSetting(varAbs, AutomationLiveSetting.Polite);

                var varPct = AddCell(grid, 14, "VarPctDisplay");
                varPct.HorizontalAlignment = HorizontalAlignment.Right;
                varPct.BindClass("pos", new Binding("VarPos"), null);
                varPct.BindClass("neg", new Binding("VarNeg"), null);
                // The automation id gives UI tests or accessibility tools a fixed handle on this
                // cell.
                AutomationProperties.SetAutomationId(varPct, "carteira-exterior-linha-percentual");

                var qtdAcoes = AddCell(grid, 16, "QtdAcoesDisplay");
                qtdAcoes.HorizontalAlignment = HorizontalAlignment.Right;
                qtdAcoes.Classes.Add("muted");

                var precoMedio = AddCell(grid, 18, "PrecoMedioDisplay");
                precoMedio.HorizontalAlignment = HorizontalAlignment.Right;
                precoMedio.Classes.Add("muted");

                var varMoeda = AddCell(grid, 20, "VarMoedaDisplay");
                varMoeda.HorizontalAlignment = HorizontalAlignment.Right;
                AutomationProperties.SetAutomationId(varMoeda, "carteira-exterior-linha-resultado-moeda");
                AutomationProperties.SetLiveSetting(varMoeda, AutomationLiveSetting.Polite);
                // This cell takes its sign classes from ResultadoMoedaPos/Neg rather than
                // VarPos/VarNeg, so its colour can differ from the two variation cells.
                varMoeda.BindClass("pos", new Binding("ResultadoMoedaPos"), null);
                varMoeda.BindClass("neg", new Binding("ResultadoMoedaNeg"), null);

                // The cell is named fonte but is bound to Top5SparklineLabel. The left margin of
                // 12 separates it from the last fixed column.
                var fonte = AddCell(grid, 22, "Top5SparklineLabel");
                fonte.Classes.Add("muted");
                fonte.TextWrapping = TextWrapping.Wrap;
                fonte.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
                AutomationProperties.SetAutomationId(fonte, "carteira-exterior-fonte");

                return grid;
            }

            /// <summary>
            /// Shared by every cell in Build_6, so the column index passed in must match a defined
            /// column (0 to 22). The path resolves against the DataContext the TextBlock inherits
            /// from the row.
            /// </summary>
            private static TextBlock AddCell(Grid grid, int column, string path)
            {
                var cell = new TextBlock();
                grid.Children.Add(cell);
                Grid.SetColumn(cell, column);
                // If the path does not exist on the row object, the binding does not resolve and
                // the cell shows no text.
                cell.Bind(TextBlock.TextProperty, new Binding(path));
                return cell;
            }
        }
    }
}
