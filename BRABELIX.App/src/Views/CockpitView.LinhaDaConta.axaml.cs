using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CockpitView : UserControl
{
    /// <summary>
    /// Built in code rather than XAML; each row binds by path "Nome", "SaldoFmt" and
    /// "Negativo", so those names must match the row view model's properties (CockpitConta).
    /// </summary>
    public static readonly FuncDataTemplate<object> LinhaContaTemplate =
        new((_, _) => BuildLinhaConta());

    // Linha da tabela de contas: nome à esquerda, saldo à direita.
    private static Control BuildLinhaConta()
    {
        var nome = new TextBlock();
        Grid.SetColumn(nome, 0);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        nome.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip repeats the full name because the ellipsis trimming can cut it.
        nome.Bind(ToolTip.TipProperty, new Binding("Nome"));

        var saldo = new TextBlock();
        Grid.SetColumn(saldo, 1);
        saldo.Bind(TextBlock.TextProperty, new Binding("SaldoFmt"));
        saldo.Margin = new Thickness(12, 0, 0, 0);
        saldo.TextAlignment = TextAlignment.Right;
        // The "neg" class is toggled by Negativo, so styles targeting it mark negative
        // balances.
        saldo.BindClass("neg", new Binding("Negativo"), null);
        AutomationProperties.SetAutomationId(saldo, "cockpit-conta-saldo");

        // The name column takes the remaining width and the balance column sizes to its text, so
        // long names shrink first.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(nome);
        grid.Children.Add(saldo);

        var border = new Border { Child = grid };
        border.Classes.Add("linha-tabela");
        return border;
    }
}
