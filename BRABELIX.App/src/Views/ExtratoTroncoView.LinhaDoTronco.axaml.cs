/*
 * Builds, in code, the visual row for one entry of the trunk statement list. The row is a
 * four-column grid holding a checkbox with date and operation, a wrapping description, a
 * horizontal strip of value-cell pairs, and action buttons. Per-row values bind to the row's own
 * DataContext. Commands, the Ocioso flag and the unlink label come from the enclosing ListBox's
 * DataContext through DaLista, so the row only works inside a ListBox whose DataContext exposes
 * those members. Every command receives the row's Lancamento as its parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ExtratoTroncoView : UserControl
{
    // binding ao DataContext da ListBox que contém a linha
    private static Binding DaLista(string caminho) =>
        new($"DataContext.{caminho}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        };

    /// <summary>
    /// Returns a new, unbound control tree for each call, so each item in the list gets its own
    /// instance; all values arrive later through bindings once the row receives its DataContext.
    /// </summary>
    private Control ConstruirLinhaDoTronco()
    {
        // Columns: 96 px fixed header, description takes the leftover width, cells size to their
        // content, 100 px for actions.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,*,Auto,100"),
            Margin = new Thickness(4, 2, 4, 2)
        };

        // marcação + data/operação
        var cabeca = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cabeca, 0);
        linha.Children.Add(cabeca);

        var marcar = new CheckBox
        {
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(marcar, 0);
        // Spanning both header rows keeps the checkbox vertically centred beside the date and
        // operation lines.
        Grid.SetRowSpan(marcar, 2);
        // OneWay means the checkbox never writes Marcado itself; the toggle reaches the view model
        // only as AlternarMarcacaoCommand with this row's Lancamento.
        marcar.Bind(CheckBox.IsCheckedProperty, new Binding("Marcado") { Mode = BindingMode.OneWay });
        marcar.Bind(Visual.IsVisibleProperty, new Binding("PodeMarcar"));
        marcar.Bind(CheckBox.CommandProperty, DaLista("AlternarMarcacaoCommand"));
        marcar.Bind(CheckBox.CommandParameterProperty, new Binding("Lancamento"));
        AutomationProperties.SetAutomationId(marcar, "tronco-marcar");
        AutomationProperties.SetName(marcar, "Selecionar esta linha para uma ação em lote");
        cabeca.Children.Add(marcar);

        var data = new TextBlock();
        Grid.SetColumn(data, 1);
        Grid.SetRow(data, 0);
        data.Bind(TextBlock.TextProperty, new Binding("DataTexto"));
        AutomationProperties.SetAutomationId(data, "tronco-data");
        cabeca.Children.Add(data);

        var operacao = new TextBlock { Classes = { "muted" } };
        Grid.SetColumn(operacao, 1);
        Grid.SetRow(operacao, 1);
        operacao.Bind(TextBlock.TextProperty, new Binding("Operacao"));
        AutomationProperties.SetAutomationId(operacao, "tronco-operacao");
        cabeca.Children.Add(operacao);

        // Long descriptions wrap to at most two lines and then end in an ellipsis; the tooltip
        // bound on the Descricao binding below shows the full text.
        var descricao = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(descricao, 1);
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        descricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));
        AutomationProperties.SetAutomationId(descricao, "tronco-descricao");
        linha.Children.Add(descricao);

        // Each ParDeCelulas in Celulas is drawn by ConstruirParDeCelulas, and the pairs are laid
        // side by side by ConstruirPainelDasCelulas. Because column 2 is Auto, the strip grows
        // with the count: three pairs take 3 × 92 = 276 px.
        var celulas = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(ConstruirPainelDasCelulas),
            ItemTemplate = new FuncDataTemplate<ParDeCelulas>((_, _) => ConstruirParDeCelulas())
        };
        Grid.SetColumn(celulas, 2);
        celulas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celulas"));
        linha.Children.Add(celulas);

        // ações
        var acoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(acoes, 3);
        linha.Children.Add(acoes);

        // Shown only for rows where EhUniao is true, and enabled only while the list reports
        // Ocioso; its label text is taken from the list's TextoDesunir, not from the row.
        var desunir = new Button
        {
            Classes = { "link", "gesto", "acao" },
            Padding = new Thickness(4, 0, 4, 0)
        };
        desunir.Bind(ContentControl.ContentProperty, DaLista("TextoDesunir"));
        desunir.Bind(Visual.IsVisibleProperty, new Binding("EhUniao"));
        desunir.Bind(InputElement.IsEnabledProperty, DaLista("Ocioso"));
        desunir.Bind(Button.CommandProperty, DaLista("DesunirCommand"));
        desunir.Bind(Button.CommandParameterProperty, new Binding("Lancamento"));
        ToolTip.SetTip(desunir, "Desfazer a união: as duas linhas, uma em cada conta, voltam a ser lançamentos comuns");
        AutomationProperties.SetAutomationId(desunir, "tronco-desunir");
        AutomationProperties.SetName(desunir, "Desfazer a união desta transferência");
        acoes.Children.Add(desunir);

        var editar = new Button
        {
            Classes = { "link", "gesto", "acao" },
            Content = "✎",
            Padding = new Thickness(4, 0, 4, 0)
        };
        // Visibility follows the row's PodeEditar, so rows that cannot be edited show no pencil at
        // all rather than a disabled one.
        editar.Bind(Visual.IsVisibleProperty, new Binding("PodeEditar"));
        editar.Bind(Button.CommandProperty, DaLista("EditarCommand"));
        editar.Bind(Button.CommandParameterProperty, new Binding("Lancamento"));
        ToolTip.SetTip(editar, "Editar este lançamento");
        AutomationProperties.SetAutomationId(editar, "tronco-editar");
        AutomationProperties.SetName(editar, "Editar lançamento");
        acoes.Children.Add(editar);

        var excluir = new Button();
        // Like desunir, this button is disabled whenever the list is not Ocioso, and it is hidden
        // when the row's PodeExcluir is false.
        excluir.Bind(InputElement.IsEnabledProperty, DaLista("Ocioso"));
        excluir.Classes.Add("link");
        excluir.Classes.Add("gesto");
        excluir.Classes.Add("acao");
        excluir.Content = "excluir";
        excluir.Padding = new Thickness(4, 0, 4, 0);
        excluir.Bind(Visual.IsVisibleProperty, new Binding("PodeExcluir"));
        excluir.Bind(Button.CommandProperty, DaLista("ExcluirCommand"));
        excluir.Bind(Button.CommandParameterProperty, new Binding("Lancamento"));
        ToolTip.SetTip(excluir, "Excluir este lançamento");
        AutomationProperties.SetAutomationId(excluir, "tronco-excluir");
        AutomationProperties.SetName(excluir, "Excluir lançamento");
        acoes.Children.Add(excluir);

        return linha;
    }

    /// <summary>
    /// Factory for the cell strip's items panel, so the pairs run horizontally instead of in the
    /// default vertical stack.
    /// </summary>
    private static Panel ConstruirPainelDasCelulas() => new StackPanel { Orientation = Orientation.Horizontal };

    /// <summary>One pair of value cells, one above the other, in the fixed cell width.</summary>
    private static Control ConstruirParDeCelulas()
    {
        // The fixed 92 px width makes every pair the same size, so cells at the same position line
        // up vertically from one row to the next.
        var par = new StackPanel { Width = 92 };
        var cima = new TextBlock { TextAlignment = TextAlignment.Right };
        cima.Bind(TextBlock.TextProperty, new Binding("Cima"));
        var baixo = new TextBlock { TextAlignment = TextAlignment.Right, Classes = { "muted" } };
        baixo.Bind(TextBlock.TextProperty, new Binding("Baixo"));
        par.Children.Add(cima);
        par.Children.Add(baixo);
        // The same automation id is set on every pair, so they are found as a group rather than
        // one by one.
        AutomationProperties.SetAutomationId(par, "tronco-celula");
        return par;
    }
}
