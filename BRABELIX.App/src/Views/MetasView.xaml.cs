/*
 * Builds the row template for rescuing money from a goal: each row is a grid showing the goal's
 * name and its formatted allocated amount, plus an input for how much leaves it. Every cell binds
 * by property name to whatever item the row displays, and each gets a fixed automation id so tests
 * can find it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace BRABELIX.App.Views;

/// <summary>Metas (Etapa H) — §2 + v12; o difícil e o melhor desenhado.</summary>
public partial class MetasView : UserControl
{
    /// <summary>Linha de resgate de uma meta: nome, quanto está alocado e quanto sai dela.</summary>
    public static readonly FuncDataTemplate<object> ModeloDaLinhaDeResgate = new((_, _) =>
    {
        // The name takes the remaining width, the allocated amount sizes to its text, an empty
        // 8-unit column separates them, and the input is fixed at 160.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,8,160"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var nome = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(nome, 0);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        AutomationProperties.SetAutomationId(nome, "meta-resgate-nome");
        linha.Children.Add(nome);

        var alocado = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(alocado, 1);
        alocado.Bind(TextBlock.TextProperty, new Binding("AlocadoFmt"));
        alocado.Classes.Add("muted");
        AutomationProperties.SetAutomationId(alocado, "meta-resgate-alocado");
        linha.Children.Add(alocado);

        var resposta = new TextBox { Watermark = "quanto sai daqui" };
        // Column 2 is skipped because it is only the spacer.
        Grid.SetColumn(resposta, 3);
        // Avalonia binds TextBox.Text two-way by default, so what the user types is written back
        // to Resposta.
        resposta.Bind(TextBox.TextProperty, new Binding("Resposta"));
        AutomationProperties.SetAutomationId(resposta, "meta-resgate-resposta");
        // The box has no visible label, so the same words as the watermark serve as its accessible
        // name.
        AutomationProperties.SetName(resposta, "quanto sai daqui");
        linha.Children.Add(resposta);

        return linha;
    });
}
