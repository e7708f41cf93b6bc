/*
 * Builds in code the visual row for one file in the OFX import queue, and keeps no state of its
 * own: each shown value, style class, visibility and command comes from a binding by name. These
 * bindings resolve against whatever DataContext the row gets, so one row layout serves every queue
 * item. Conditional style classes on the border, the status dot and the status text let styles
 * mark the current file, imported files and ignored files.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>
/// Importação em lote de extratos OFX: cada arquivo da fila é analisado ou ignorado,
/// um de cada vez.
/// </summary>
public partial class ImportOfxView : UserControl
{
    /// <summary>
    /// Linha da fila: sinal de estado, arquivo, mês, conta que recebe os lançamentos e as
    /// ações do arquivo da vez.
    /// </summary>
    private static Border CriarLinhaDaFila()
    {
        // The outer border carries the "vez" class while EhAVez is true, and its accessible name
        // comes from NomeAcessivel, so the row reads as one unit.
        var linha = new Border();
        linha.Classes.Add("linha-da-fila");
        linha.BindClass("vez", new Binding("EhAVez"), null);
        linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        // There are three fixed columns (20, 170 and 250) and two star columns. For a width of
        // 940, the fixed ones take 440, and the remaining 500 split 3:2, so the file name gets 300
        // and the account gets 200.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("20,3*,170,2*,250") };
        linha.Child = grade;

        var sinal = new Ellipse();
        Grid.SetColumn(sinal, 0);
        sinal.Classes.Add("sinal");
        // The classes importado, ignorado and vez are toggled independently, so more than one can
        // be set at once; the styles decide how they combine.
        sinal.BindClass("importado", new Binding("Importado"), null);
        sinal.BindClass("ignorado", new Binding("Ignorado"), null);
        sinal.BindClass("vez", new Binding("EhAVez"), null);
        sinal.VerticalAlignment = VerticalAlignment.Center;
        // The state is exposed as tooltip and accessible name text, not only as the dot's colour.
        sinal.Bind(ToolTip.TipProperty, new Binding("Estado"));
        AutomationProperties.SetAutomationId(sinal, "ofx-fila-estado");
        sinal.Bind(AutomationProperties.NameProperty, new Binding("Estado"));
        grade.Children.Add(sinal);

        var arquivo = new TextBlock();
        Grid.SetColumn(arquivo, 1);
        arquivo.Bind(TextBlock.TextProperty, new Binding("NomeArquivo"));
        // Long names are cut with an ellipsis to fit column 1; the tooltip shows the full Caminho
        // instead.
        arquivo.TextTrimming = TextTrimming.CharacterEllipsis;
        arquivo.VerticalAlignment = VerticalAlignment.Center;
        arquivo.Bind(ToolTip.TipProperty, new Binding("Caminho"));
        AutomationProperties.SetAutomationId(arquivo, "ofx-fila-arquivo");
        grade.Children.Add(arquivo);

        var mes = new TextBlock();
        Grid.SetColumn(mes, 2);
        mes.Bind(TextBlock.TextProperty, new Binding("Mes"));
        mes.Margin = new Thickness(8, 0, 8, 0);
        mes.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(mes, "ofx-fila-mes");
        grade.Children.Add(mes);

        // Both the editable ComboBox and the read-only TextBlock below sit in column 3. Which one
        // shows depends only on the separate EscolheConta and ContaFixa flags.
        var conta = new ComboBox();
        Grid.SetColumn(conta, 3);
        conta.Bind(ItemsControl.ItemsSourceProperty, new Binding("Contas"));
        conta.Bind(ComboBox.SelectedItemProperty, new Binding("Conta"));
        conta.Bind(Visual.IsVisibleProperty, new Binding("EscolheConta"));
        conta.HorizontalAlignment = HorizontalAlignment.Stretch;
        conta.PlaceholderText = "escolha a conta";
        ToolTip.SetTip(conta, "A conta que recebe os lançamentos deste arquivo. A escolha fica lembrada.");
        AutomationProperties.SetAutomationId(conta, "ofx-fila-conta");
        AutomationProperties.SetName(conta, "Conta que recebe os lançamentos deste arquivo");
        grade.Children.Add(conta);

        var contaFixa = new TextBlock();
        Grid.SetColumn(contaFixa, 3);
        contaFixa.Bind(TextBlock.TextProperty, new Binding("ContaNome"));
        contaFixa.Bind(Visual.IsVisibleProperty, new Binding("ContaFixa"));
        contaFixa.TextTrimming = TextTrimming.CharacterEllipsis;
        contaFixa.VerticalAlignment = VerticalAlignment.Center;
        contaFixa.Bind(ToolTip.TipProperty, new Binding("ContaNome"));
        grade.Children.Add(contaFixa);

        var acoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(acoes, 4);
        grade.Children.Add(acoes);

        // The Analisar and Ignorar buttons share the PodeAgir visibility binding, so they appear
        // and disappear together. Their commands come from the row's item.
        var analisar = new Button();
        analisar.Classes.Add("primary");
        analisar.Content = "Analisar o arquivo";
        analisar.Bind(Button.CommandProperty, new Binding("AnalisarCommand"));
        analisar.Bind(Visual.IsVisibleProperty, new Binding("PodeAgir"));
        AutomationProperties.SetAutomationId(analisar, "ofx-fila-analisar");
        AutomationProperties.SetName(analisar, "Analisar este arquivo");
        acoes.Children.Add(analisar);

        var ignorar = new Button();
        ignorar.Classes.Add("outline");
        ignorar.Content = "Ignorar o arquivo";
        ignorar.Bind(Button.CommandProperty, new Binding("IgnorarCommand"));
        ignorar.Bind(Visual.IsVisibleProperty, new Binding("PodeAgir"));
        AutomationProperties.SetAutomationId(ignorar, "ofx-fila-ignorar");
        AutomationProperties.SetName(ignorar, "Ignorar este arquivo e passar ao próximo");
        acoes.Children.Add(ignorar);

        // MaxWidth 240 keeps the wrapped text inside the 250 column after the panel's left margin
        // of 8, which leaves 242.
        var situacao = new TextBlock();
        situacao.Bind(TextBlock.TextProperty, new Binding("Situacao"));
        situacao.Bind(Visual.IsVisibleProperty, new Binding("TemSituacao"));
        situacao.TextWrapping = TextWrapping.Wrap;
        situacao.MaxWidth = 240;
        situacao.VerticalAlignment = VerticalAlignment.Center;
        // Ignored files get the muted class, so their status text looks dimmer than active
        // results.
        situacao.BindClass("muted", new Binding("Ignorado"), null);
        AutomationProperties.SetAutomationId(situacao, "ofx-fila-situacao");
        acoes.Children.Add(situacao);

        return linha;
    }
}
