/*
 * Builds, in code, the item templates and the items panel that the calendar screen uses to show
 * its list of questions and its month cards. Each template ignores the item and the parameters it
 * is given, and makes a new set of controls each time it is called. The item then becomes the
 * DataContext of those controls, so bindings without a source read its properties. The buttons
 * take their commands from the DataContext of an ancestor list, and the item's Id or Numero is
 * passed as the parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CalendarioView : UserControl
{
    public static readonly IDataTemplate LinhaDaPerguntaTemplate =
        new FuncDataTemplate<object>((_, _) => CriarLinhaDaPergunta());

    /// <summary>
    /// Lays the month cards out in four equal columns, so twelve months fill three rows.
    /// </summary>
    public static readonly ITemplate<Panel?> PainelDosMesesTemplate =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 4 });

    public static readonly IDataTemplate CartaoDoMesTemplate =
        new FuncDataTemplate<object>((_, _) => CriarCartaoDoMes());

    /// <summary>
    /// The binding path starts at the nearest ancestor of the given type, so a path such as
    /// "DataContext.X" reads X from that ancestor's data.
    /// </summary>
    private static Binding DoAncestral(System.Type tipo, string caminho) =>
        new Binding(caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = tipo }
        };

    private static Control CriarLinhaDaPergunta()
    {
        // With "*,Auto", the button is as wide as its content and the text wraps in the width that
        // is left.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var texto = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(texto, 0);
        texto.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        AutomationProperties.SetAutomationId(texto, "cal-pergunta-linha");
        grade.Children.Add(texto);

        var ligar = new Button
        {
            Content = "Ligar a esta linha",
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(ligar, 1);
        ligar.Classes.Add("secondary");
        // The nearest ItemsControl ancestor is the list itself, whose DataContext is the screen's
        // view model; the row's own DataContext is the item, which has no LigarCommand.
        ligar.Bind(Button.CommandProperty, DoAncestral(typeof(ItemsControl), "DataContext.LigarCommand"));
        // The Id of the row's item lets the shared command tell which row was clicked.
        ligar.Bind(Button.CommandParameterProperty, new Binding("Id"));
        // Whether the button is enabled depends on PodeEscrever on the DataContext of the nearest
        // UserControl ancestor, not on the item.
        ligar.Bind(InputElement.IsEnabledProperty, DoAncestral(typeof(UserControl), "DataContext.PodeEscrever"));
        AutomationProperties.SetAutomationId(ligar, "cal-pergunta-ligar");
        ligar.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
        grade.Children.Add(ligar);

        return grade;
    }

    private static Control CriarCartaoDoMes()
    {
        var cartao = new Border
        {
            Margin = new Thickness(3),
            Padding = new Thickness(10),
            MinHeight = 70,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        // A dynamic resource makes the border follow any later change to the "Stroke" resource.
        cartao.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Stroke"));

        var pilha = new StackPanel { Spacing = 2 };
        cartao.Child = pilha;

        var nome = new TextBlock();
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        nome.Classes.Add("h3");
        AutomationProperties.SetAutomationId(nome, "cal-mes-nome");
        pilha.Children.Add(nome);

        var saldo = new TextBlock();
        saldo.Bind(TextBlock.TextProperty, new Binding("SaldoFimFmt"));
        saldo.Classes.Add("footnote");
        // The "neg" class is added while SaldoNegativo is true and removed when it is false.
        saldo.BindClass("neg", new Binding("SaldoNegativo"), null);
        AutomationProperties.SetAutomationId(saldo, "cal-mes-saldo");
        pilha.Children.Add(saldo);

        var abrir = new Button
        {
            Content = "abrir o mês",
            Padding = new Thickness(0)
        };
        abrir.Classes.Add("link");
        // The button is hidden for a month whose TemAlgo is false.
        abrir.Bind(Visual.IsVisibleProperty, new Binding("TemAlgo"));
        abrir.Bind(Button.CommandProperty, DoAncestral(typeof(ItemsControl), "DataContext.AbrirMesCommand"));
        abrir.Bind(Button.CommandParameterProperty, new Binding("Numero"));
        AutomationProperties.SetAutomationId(abrir, "cal-abrir-mes");
        AutomationProperties.SetName(abrir, "Abrir este mês na grade de dias");
        pilha.Children.Add(abrir);

        return cartao;
    }
}
