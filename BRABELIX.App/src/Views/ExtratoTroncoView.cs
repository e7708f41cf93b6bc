/*
 * Builds fresh controls for a table template: a horizontal row panel and a fixed-width,
 * right-aligned text cell. Neither method uses the service provider, and each returns its control
 * as object.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

partial class ExtratoTroncoView : UserControl
{
    private partial class TroncoTemplates
    {
        public static object BuildLinha(IServiceProvider serviceProvider)
        {
            var linha = new StackPanel();
            linha.Orientation = Orientation.Horizontal;
            return linha;
        }

        public static object BuildCelula(IServiceProvider serviceProvider)
        {
            var celula = new TextBlock();
            // A Binding with no path binds Text to the cell's whole DataContext.
            celula.Bind(TextBlock.TextProperty, new Binding());
            celula.Width = 92;
            celula.TextAlignment = TextAlignment.Right;
            // Every cell shares this automation id, so it marks the kind of cell, not a particular
            // cell.
            AutomationProperties.SetAutomationId(celula, "tronco-celula");
            return celula;
        }
    }
}
