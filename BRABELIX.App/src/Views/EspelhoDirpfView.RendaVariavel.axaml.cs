/*
 * Builds in code, rather than in XAML, the visual tree for one variable-income row of this view,
 * and binds each element by path to the row's data context. A row stacks an optional semibold
 * title over a three-column grid holding a label, a list of cell buttons and an "Abrir o mês"
 * link. Each cell button runs a copy command that lives on the enclosing UserControl's
 * DataContext. The month link carries the row's Pendencia in its Tag and sends its Click to
 * AoResolver.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views;

public partial class EspelhoDirpfView : UserControl
{
    // Célula da renda variável: mostra o valor e, ao clicar, copia-o para colar no programa da Receita.
    private Button CriarBotaoDaCelula()
    {
        var botao = new Button
        {
            Width = 68,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(0, 0, 2, 0),
        };
        botao.Classes.Add("link");
        botao.Bind(ContentControl.ContentProperty, new Binding("Texto"));
        // When TemValor is false the button is disabled, so its command never runs.
        botao.Bind(IsEnabledProperty, new Binding("TemValor"));
        ToolTip.SetTip(botao, "Copiar o valor para colar no programa da Receita");
        // The button's own DataContext is a CelulaDoPrograma, so the command is looked up on the
        // nearest ancestor UserControl's DataContext instead; without the RelativeSource the path
        // would be resolved against the cell.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.CopiarParaOProgramaCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // The parameter is the raw ParaCopiar, not the formatted Texto shown on the button.
        botao.Bind(Button.CommandParameterProperty, new Binding("ParaCopiar"));
        AutomationProperties.SetAutomationId(botao, "espelho-rv-celula");
        botao.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
        return botao;
    }

    // Linha da renda variável: título opcional, rótulo, as células do programa e o atalho para abrir o mês.
    private Border CriarLinhaDaRendaVariavel()
    {
        var linha = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
        };
        // Binding to the resource observable rather than reading FioBrush once lets the bottom
        // rule follow later changes to that resource.
        linha.Bind(Border.BorderBrushProperty, linha.GetResourceObservable("FioBrush"));

        var titulo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 2),
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.Bind(IsVisibleProperty, new Binding("MostrarTitulo"));

        var rotulo = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rotulo, 0);
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));

        var celulas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CelulaDoPrograma>((_, _) => CriarBotaoDaCelula()),
        };
        Grid.SetColumn(celulas, 1);
        celulas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celulas"));

        var abrirMes = new Button { Content = "Abrir o mês" };
        Grid.SetColumn(abrirMes, 2);
        abrirMes.Classes.Add("link");
        abrirMes.Bind(IsVisibleProperty, new Binding("TemMes"));
        // Tag holds the row's Pendencia so the Click handler can read it from the sender rather
        // than from a per-row closure.
        abrirMes.Bind(TagProperty, new Binding("Pendencia"));
        abrirMes.Click += AoResolver;
        ToolTip.SetTip(abrirMes, "Abrir este mês na apuração de renda variável");
        AutomationProperties.SetAutomationId(abrirMes, "espelho-rv-fii-abrir-mes");
        AutomationProperties.SetName(abrirMes, "Abrir este mês na apuração de renda variável");

        // Each row builds its own Grid, so fixed widths of 110, 118 and 200 are what keep the
        // columns lined up from row to row.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("110,118,200") };
        grade.Children.Add(rotulo);
        grade.Children.Add(celulas);
        grade.Children.Add(abrirMes);

        var pilha = new StackPanel { Spacing = 2 };
        pilha.Children.Add(titulo);
        pilha.Children.Add(grade);

        linha.Child = pilha;
        return linha;
    }
}
