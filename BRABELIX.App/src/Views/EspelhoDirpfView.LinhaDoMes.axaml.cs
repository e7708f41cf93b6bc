/*
 * Builds in code the visual for one month's row in this view: a bordered vertical stack holding an
 * optional header, a three-column grid and an optional footnote. The grid puts the month text in
 * its first column, a horizontal list of cell buttons made by CriarBotaoDaCelula in its second,
 * and two link buttons in its third. Most bindings resolve against the row item. The copy command
 * is instead taken from the enclosing UserControl's DataContext, and the open button hands clicks
 * to the shared AoResolver handler.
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

public partial class EspelhoDirpfView : UserControl {
    /// <summary>
    /// Builds one month's row; every binding is by name against the row's DataContext, so the row
    /// item must expose Cabecalho, MesTxt, Celulas, Nota and the Tem flags.
    /// </summary>
    private Control CriarLinhaDoMes() {
        // Only the bottom edge gets a 1-pixel border, so stacked rows are separated by a single
        // line.
        Border linha = new Border {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
        };
        // The brush follows the resource lookup from the row's place in the tree, so it updates
        // when the resource changes; if "FioBrush" cannot be found, the border brush stays unset.
        linha.Bind(Border.BorderBrushProperty, linha.GetResourceObservable("FioBrush"));

        StackPanel pilha = new StackPanel { Spacing = 2 };
        linha.Child = pilha;

        TextBlock cabecalho = new TextBlock {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 2),
        };
        cabecalho[!TextBlock.TextProperty] = new Binding("Cabecalho");
        cabecalho[!Visual.IsVisibleProperty] = new Binding("TemCabecalho");
        pilha.Children.Add(cabecalho);

        // Fixed pixel widths of 58, 476 and 200 give 734 in all, so the columns line up from one
        // month's row to the next.
        Grid grade = new Grid { ColumnDefinitions = new ColumnDefinitions("58,476,200") };
        pilha.Children.Add(grade);

        TextBlock mes = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(mes, 0);
        mes[!TextBlock.TextProperty] = new Binding("MesTxt");
        AutomationProperties.SetAutomationId(mes, "espelho-rv-mes");
        grade.Children.Add(mes);

        ItemsControl celulas = new ItemsControl {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<CelulaDoPrograma>((celula, _) => CriarBotaoDaCelula()),
        };
        Grid.SetColumn(celulas, 1);
        celulas[!ItemsControl.ItemsSourceProperty] = new Binding("Celulas");
        grade.Children.Add(celulas);

        StackPanel acoes = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        Grid.SetColumn(acoes, 2);
        grade.Children.Add(acoes);

        Button copiar = new Button { Content = "Copiar a linha" };
        copiar.Classes.Add("link");
        copiar[!Visual.IsVisibleProperty] = new Binding("TemLinhaParaCopiar");
        // The command lives on the view's DataContext, not on the row item, so the binding walks
        // up to the nearest UserControl ancestor, while the parameter still comes from the row.
        copiar[!Button.CommandProperty] = new Binding("DataContext.CopiarParaOProgramaCommand") {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };
        copiar[!Button.CommandParameterProperty] = new Binding("ParaCopiarALinha");
        ToolTip.SetTip(copiar, "Copiar os valores do mês, separados por tabulação");
        AutomationProperties.SetAutomationId(copiar, "espelho-rv-copiar-linha");
        AutomationProperties.SetName(copiar, "Copiar os valores deste mês");
        acoes.Children.Add(copiar);

        Button abrir = new Button { Content = "Abrir o mês" };
        abrir.Classes.Add("link");
        abrir[!Visual.IsVisibleProperty] = new Binding("TemRota");
        // The month's Rota rides in Tag so the shared AoResolver handler can tell which
        // month was clicked without capturing the row item.
        abrir[!Control.TagProperty] = new Binding("Rota");
        abrir.Click += AoResolver;
        ToolTip.SetTip(abrir, "Abrir este mês na apuração de renda variável");
        AutomationProperties.SetAutomationId(abrir, "espelho-rv-abrir-mes");
        AutomationProperties.SetName(abrir, "Abrir este mês na apuração de renda variável");
        acoes.Children.Add(abrir);

        // The 58-pixel left margin equals the month column's width, so the footnote starts under
        // the cells.
        TextBlock nota = new TextBlock { Margin = new Thickness(58, 0, 0, 0) };
        nota[!TextBlock.TextProperty] = new Binding("Nota");
        nota.Classes.Add("footnote");
        nota[!Visual.IsVisibleProperty] = new Binding("TemNota");
        AutomationProperties.SetAutomationId(nota, "espelho-rv-nota-mes");
        pilha.Children.Add(nota);

        return linha;
    }
}
