/*
 * Builds a link-styled copy button for a row. Its label, enabled state, accessible name and
 * command parameter bind to the row's own DataContext, while its command is taken from the
 * DataContext of the nearest enclosing UserControl.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using BRABELIX.Import;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class EspelhoDirpfView : UserControl
{
    /// <summary>Constrói o botão de copiar com bindings (Content / IsEnabled / Command / CommandParameter / nome de acessibilidade).</summary>
    private static Button CriarBotaoCopiar()
    {
        // The row item does not hold the command, so FindAncestor climbs to the UserControl and
        // reads CopiarOrigemCmd from its DataContext, passing the row's Id as the parameter. A
        // fixed width of 118 with right alignment and 8 of right padding keeps labels lined up at
        // the column edge.
        var b = new Button
        {
            Classes = { "link" },
            [!Button.ContentProperty] = new Avalonia.Data.Binding("CopiarLabel"),
            [!Button.IsEnabledProperty] = new Avalonia.Data.Binding("TemOrigem"),
            [!Button.CommandProperty] = new Avalonia.Data.Binding("DataContext.CopiarOrigemCmd")
            {
                RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            },
            [!Button.CommandParameterProperty] = new Avalonia.Data.Binding("Id"),
            [!AutomationProperties.NameProperty] = new Avalonia.Data.Binding("LabelCopia"),
            Width = 118, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Right, Padding = new Avalonia.Thickness(0,0,8,0),
        };
        // The id is a constant, so every button built here carries the same automation id.
        AutomationProperties.SetAutomationId(b, "espelho-rv-fii-celula");
        // The tooltip text is fixed, not bound, so it is the same on every row.
        ToolTip.SetTip(b, "Copiar o valor para colar no programa da Receita");
        return b;
    }
}
