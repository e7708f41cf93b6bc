/*
 * Builds in code the visual row for each due item in the cockpit list. The row is a bordered grid
 * with four columns: an institution logo, a date, a stacked description and optional detail, and a
 * right-aligned value. Every displayed value comes from a binding by property name against the
 * row's data context.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views;

public partial class CockpitView : UserControl
{
    public TopBarra? Barra => Topo;

    /// <summary>
    /// The template ignores both of its arguments, so every item gets a fresh control tree. The
    /// binding paths are plain strings, so renaming those properties on the item type breaks them
    /// without a compile error.
    /// </summary>
    public static FuncDataTemplate<object> ModeloVencimento { get; } =
        new FuncDataTemplate<object>((_, _) => CriarLinhaVencimento());

    private static Control CriarLinhaVencimento()
    {
        var linha = new Border();
        linha.Classes.Add("linha-tabela");
        AutomationProperties.SetAutomationId(linha, "cockpit-vencimento");
        linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        // Only the third column is star-sized. The text block absorbs the spare width, which keeps
        // the value pinned to the right edge.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
        };
        linha.Child = grade;

        var logo = new LogoDaInstituicao();
        Grid.SetColumn(logo, 0);
        logo.Bind(LogoDaInstituicao.MarcaProperty, new Binding("Marca"));
        logo.Tamanho = 20;
        logo.Margin = new Thickness(0, 0, 8, 0);
        logo.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(logo, "cockpit-vencimento-logo");
        grade.Children.Add(logo);

        var data = new TextBlock();
        Grid.SetColumn(data, 1);
        data.Bind(TextBlock.TextProperty, new Binding("DataFmt"));
        data.Classes.Add("muted");
        // A fixed width keeps the dates lined up from row to row, whatever their text length.
        data.Width = 48;
        AutomationProperties.SetAutomationId(data, "cockpit-vencimento-data");
        grade.Children.Add(data);

        var textos = new StackPanel();
        Grid.SetColumn(textos, 2);
        grade.Children.Add(textos);

        var descricao = new TextBlock();
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        // Long descriptions are cut with an ellipsis. The tooltip bound to the same text shows the
        // full value.
        descricao.TextTrimming = TextTrimming.CharacterEllipsis;
        descricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));
        AutomationProperties.SetAutomationId(descricao, "cockpit-vencimento-descricao");
        textos.Children.Add(descricao);

        var quando = new TextBlock();
        quando.Bind(TextBlock.TextProperty, new Binding("DetalheFmt"));
        quando.Classes.Add("footnote");
        quando.TextTrimming = TextTrimming.CharacterEllipsis;
        // The detail line collapses when TemDetalhe is false, leaving the description alone in the
        // column.
        quando.Bind(Visual.IsVisibleProperty, new Binding("TemDetalhe"));
        quando.Bind(ToolTip.TipProperty, new Binding("DetalheFmt"));
        AutomationProperties.SetAutomationId(quando, "cockpit-vencimento-quando");
        textos.Children.Add(quando);

        var valor = new TextBlock();
        Grid.SetColumn(valor, 3);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        // The "neg" style class is applied only while Negativo is true.
        valor.BindClass("neg", new Binding("Negativo"), null);
        valor.TextAlignment = TextAlignment.Right;
        valor.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetAutomationId(valor, "cockpit-vencimento-valor");
        grade.Children.Add(valor);

        return linha;
    }
}
