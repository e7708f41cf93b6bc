/*
 * Builds, in code, the control for one asset row: a six-column grid of text cells bound by path to
 * the row's inherited data context, above a wrapping footnote with the situation text.
 * CriarLinhaAtivo assembles the row, and CriarCelula places each bound TextBlock in its column. A
 * toggle and the footnote share the MostrarDetalhes binding, so clicking the toggle shows or hides
 * the footnote.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;

namespace BRABELIX.App.Views;

public partial class ImplantacaoView : UserControl
{
    private static Control CriarLinhaAtivo()
    {
        var linha = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Spacing = 2
        };

        // One width per column index 0 to 5 used below; a new cell needs a new width here.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,120,150,190,110,112")
        };
        linha.Children.Add(grade);

        var conta = CriarCelula(0, "Conta");
        conta.FontWeight = FontWeight.SemiBold;
        grade.Children.Add(conta);

        var saldoContabil = CriarCelula(1, "SaldoContabil");
        // Columns 1 to 4 are right-aligned, while the account name in column 0 keeps the default
        // left alignment.
        saldoContabil.HorizontalAlignment = HorizontalAlignment.Right;
        grade.Children.Add(saldoContabil);

        var saldoInformado = CriarCelula(2, "SaldoInformado");
        saldoInformado.HorizontalAlignment = HorizontalAlignment.Right;
        grade.Children.Add(saldoInformado);

        var origem = CriarCelula(3, "Origem");
        origem.HorizontalAlignment = HorizontalAlignment.Right;
        grade.Children.Add(origem);

        var diferenca = CriarCelula(4, "Diferenca");
        diferenca.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(diferenca, "impl-ativo-diferenca");
        grade.Children.Add(diferenca);

        var detalhes = new ToggleButton
        {
            Content = "Detalhes",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detalhes, 5);
        detalhes.Classes.Add("detalhe");
        // TwoWay writes the click back to MostrarDetalhes; without it the footnote visibility
        // bound below would not follow the toggle.
        detalhes.Bind(ToggleButton.IsCheckedProperty, new Binding("MostrarDetalhes") { Mode = BindingMode.TwoWay });
        // Assistive tools get the situation text as help even while the footnote is hidden.
        detalhes.Bind(AutomationProperties.HelpTextProperty, new Binding("Situacao"));
        AutomationProperties.SetAutomationId(detalhes, "impl-ativo-detalhes");
        AutomationProperties.SetName(detalhes, "Mostrar a situação inteira deste ativo");
        grade.Children.Add(detalhes);

        var situacao = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        situacao.Bind(TextBlock.TextProperty, new Binding("Situacao"));
        situacao.Classes.Add("footnote");
        situacao.Bind(Visual.IsVisibleProperty, new Binding("MostrarDetalhes"));
        AutomationProperties.SetAutomationId(situacao, "impl-ativo-situacao");
        linha.Children.Add(situacao);

        return linha;
    }

    /// <summary>
    /// The path names a property on the row's data context, for example "Conta" for column 0.
    /// </summary>
    private static TextBlock CriarCelula(int coluna, string caminho)
    {
        var celula = new TextBlock();
        Grid.SetColumn(celula, coluna);
        celula.Bind(TextBlock.TextProperty, new Binding(caminho));
        return celula;
    }
}
