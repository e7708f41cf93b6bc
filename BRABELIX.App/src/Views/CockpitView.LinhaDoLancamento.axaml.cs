/*
 * Builds in code the visual row for one entry of the monthly cockpit list and exposes it as a
 * static data template, so every list item gets its own new control tree from CriarLinha. Item
 * fields such as the date, texts, value, Id and flags bind to the row's own data context. Write
 * permission and commands come from the DataContext of the enclosing ItemsControl through
 * DoCockpit. The edit and delete buttons send the item's Id to those shared commands. A second
 * grid row holds the delete confirmation, shown while the item's Perguntando is true.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Cockpit do mês. Cada linha tem um clique de edição e um de exclusão (com
/// confirmação); a descrição e a conta cabem numa linha e vêm truncadas com
/// reticências quando não cabem — o texto inteiro fica no aviso de ajuda (ToolTip).
/// </summary>
public partial class CockpitView : UserControl
{
    /// <summary>Modelo de uma linha de lançamento do cockpit.</summary>
    public static readonly FuncDataTemplate<object> ModeloLinha = new((_, _) => CriarLinha());

    /// <summary>
    /// The binding source is the ancestor ItemsControl itself, not its context, so the path gets a
    /// "DataContext." prefix: "PodeEscrever" resolves as DataContext.PodeEscrever on that control.
    /// The row must sit inside an ItemsControl for these bindings to find a source.
    /// </summary>
    private static Binding DoCockpit(string caminho) =>
        new Binding("DataContext." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };

    /// <summary>
    /// Returns the outer Border as the row's root. The grid inside holds every child control.
    /// </summary>
    private static Control CriarLinha()
    {
        var borda = new Border();
        borda.Classes.Add("linha-tabela");

        // The four columns are the date, the texts, the value and the action buttons. Only the
        // star column absorbs the leftover width, so truncation happens in the texts. The second
        // row is reserved for the confirmation.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Background = Brushes.Transparent
        };
        grade.Classes.Add("ultimo");
        borda.Child = grade;

        // The fixed width of 70 keeps the date column aligned from row to row.
        var data = new TextBlock { Width = 70, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(data, 0);
        data.Bind(TextBlock.TextProperty, new Binding("DataFmt"));
        data.Classes.Add("muted");
        grade.Children.Add(data);

        // The right margin keeps truncated text from touching the value column.
        var textos = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(textos, 1);
        grade.Children.Add(textos);

        var descricao = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        // The tooltip binds to the same property, so the full description can still be read when
        // the ellipsis cuts it.
        descricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));
        textos.Children.Add(descricao);

        var conta = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        conta.Bind(TextBlock.TextProperty, new Binding("Conta"));
        conta.Classes.Add("footnote");
        conta.Bind(ToolTip.TipProperty, new Binding("Conta"));
        AutomationProperties.SetAutomationId(conta, "cockpit-conta");
        textos.Children.Add(conta);

        var valor = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Top,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        // BindClass adds the "neg" class while Negativo is true and removes it otherwise, leaving
        // the look to the styles.
        valor.BindClass("neg", new Binding("Negativo"), null);
        // Screen readers get NomeAcessivel rather than the formatted value text.
        valor.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
        AutomationProperties.SetAutomationId(valor, "cockpit-valor");
        grade.Children.Add(valor);

        var gestos = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(gestos, 3);
        grade.Children.Add(gestos);

        var editar = new Button { Content = "✎", Padding = new Thickness(4, 0, 4, 0) };
        editar.Classes.Add("link");
        editar.Classes.Add("gesto");
        // Visibility depends on the entry itself (PodeEditar). Enablement depends on the cockpit
        // as a whole (PodeEscrever), so a visible button can still be disabled.
        editar.Bind(Visual.IsVisibleProperty, new Binding("PodeEditar"));
        editar.Bind(InputElement.IsEnabledProperty, DoCockpit("PodeEscrever"));
        editar.Bind(Button.CommandProperty, DoCockpit("EditarCommand"));
        // One shared command serves every row, so the Id parameter is what tells it which entry to
        // act on.
        editar.Bind(Button.CommandParameterProperty, new Binding("Id"));
        ToolTip.SetTip(editar, "Editar este lançamento");
        AutomationProperties.SetAutomationId(editar, "cockpit-editar");
        AutomationProperties.SetName(editar, "Editar este lançamento");
        gestos.Children.Add(editar);

        var excluir = new Button { Content = "excluir", Padding = new Thickness(4, 0, 4, 0) };
        excluir.Classes.Add("link");
        excluir.Classes.Add("gesto");
        excluir.Bind(Visual.IsVisibleProperty, new Binding("PodeEditar"));
        excluir.Bind(InputElement.IsEnabledProperty, DoCockpit("PodeEscrever"));
        // This button only passes the Id to ExcluirCommand. The confirmation row appears through
        // the item's Perguntando binding, not from this button directly.
        excluir.Bind(Button.CommandProperty, DoCockpit("ExcluirCommand"));
        excluir.Bind(Button.CommandParameterProperty, new Binding("Id"));
        ToolTip.SetTip(excluir, "Excluir este lançamento");
        AutomationProperties.SetAutomationId(excluir, "cockpit-excluir");
        AutomationProperties.SetName(excluir, "Excluir este lançamento");
        gestos.Children.Add(excluir);

        var confirmacao = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 2)
        };
        // Placed in the second grid row and spanning all four columns, the prompt sits full-width
        // beneath the entry.
        Grid.SetRow(confirmacao, 1);
        Grid.SetColumnSpan(confirmacao, 4);
        confirmacao.Bind(Visual.IsVisibleProperty, new Binding("Perguntando"));
        grade.Children.Add(confirmacao);

        var pergunta = new TextBlock
        {
            Text = "Excluir este lançamento?",
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(pergunta, "cockpit-excluir-pergunta");
        confirmacao.Children.Add(pergunta);

        var sim = new Button { Content = "Sim, excluir o lançamento" };
        sim.Classes.Add("danger");
        // Confirming is disabled whenever the cockpit reports it cannot write.
        sim.Bind(InputElement.IsEnabledProperty, DoCockpit("PodeEscrever"));
        sim.Bind(Button.CommandProperty, DoCockpit("ConfirmarExcluirCommand"));
        sim.Bind(Button.CommandParameterProperty, new Binding("Id"));
        AutomationProperties.SetAutomationId(sim, "cockpit-excluir-sim");
        AutomationProperties.SetName(sim, "Confirmar: excluir este lançamento");
        confirmacao.Children.Add(sim);

        var cancelar = new Button { Content = "Cancelar" };
        cancelar.Classes.Add("secondary");
        // Cancel sends no parameter and has no enablement binding, so it stays clickable even when
        // PodeEscrever is false.
        cancelar.Bind(Button.CommandProperty, DoCockpit("CancelarExcluirCommand"));
        AutomationProperties.SetAutomationId(cancelar, "cockpit-excluir-cancelar");
        AutomationProperties.SetName(cancelar, "Cancelar sem excluir");
        confirmacao.Children.Add(cancelar);

        return borda;
    }
}
