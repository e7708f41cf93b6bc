/*
 * Builds item templates and item panels in code for a partial UserControl, each factory returning
 * a fresh template whose controls bind to the rendered item. The text template binds to the item
 * itself, the month pill to Texto and EmAlerta, and the option row to Selecionado, Habilitado,
 * Nome and Descricao, so items need those property names for the bindings to resolve. The panel
 * factories supply a wrapping panel and a virtualizing stack panel.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class OpenFinanceDetalheView : UserControl
{
    private static IDataTemplate CriarTemplateTextoSimples() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var texto = new TextBlock();
            // A Binding with no path targets the whole data context, so the item itself is shown
            // as text.
            texto.Bind(TextBlock.TextProperty, new Binding());
            texto.Classes.Add("muted");
            return texto;
        });

    private static ITemplate<Panel?> CriarPainelEmLinhas() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static IDataTemplate CriarTemplateHistoricoMes() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var pilula = new Border
            {
                Margin = new Thickness(0, 0, 6, 4)
            };
            pilula.Classes.Add("pilula");

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            texto.Classes.Add("footnote");
            // The "warning" class is present only while EmAlerta evaluates to true and is removed
            // when it turns false.
            texto.BindClass("warning", new Binding("EmAlerta"), null);
            // Every pill gets this same id, so the id alone does not tell one month from another.
            AutomationProperties.SetAutomationId(texto, "of-historico-mes");

            pilula.Child = texto;
            return pilula;
        });

    private static ITemplate<Panel?> CriarPainelVirtualizado() =>
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());

    private static IDataTemplate CriarTemplateOpcao() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var linha = new WrapPanel();
            linha.Classes.Add("linha");

            var selecao = new CheckBox();
            // IsChecked binds two-way by default, so ticking the box writes back to Selecionado.
            selecao.Bind(CheckBox.IsCheckedProperty, new Binding("Selecionado"));
            selecao.Bind(InputElement.IsEnabledProperty, new Binding("Habilitado"));
            selecao.Bind(ContentControl.ContentProperty, new Binding("Nome"));
            // Nome serves as both the visible label and the accessible name.
            selecao.Bind(AutomationProperties.NameProperty, new Binding("Nome"));
            linha.Children.Add(selecao);

            // MaxWidth caps the width the text is measured against, so long descriptions wrap at
            // 700 instead of widening the row.
            var descricao = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 700
            };
            descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            descricao.Classes.Add("muted");
            linha.Children.Add(descricao);

            return linha;
        });
}
