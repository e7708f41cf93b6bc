/*
 * Builds in code the row template for each item in a list of notices to handle: a grid holding a
 * check box, a type badge, wrapping text, a formatted time and two link buttons. Item values bind
 * to the row's own data context, the item, while the commands and the write flag come from the
 * enclosing UserControl's DataContext through its ATratar property. Each button sends the item
 * itself as its command parameter, so one shared command knows which row acted.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class ARevisarView : UserControl
{
    // Linha de um aviso a tratar: marcação, tipo, texto, quando e as ações.
    public static FuncDataTemplate<object> ModeloLinhaATratar { get; } =
        new((_, _) => CriarLinhaATratar());

    /// <summary>
    /// The row's DataContext is the item, so this walks up to the nearest UserControl ancestor and
    /// reads from there; for example "VerCommand" resolves as DataContext.ATratar.VerCommand.
    /// </summary>
    private static Binding DoViewModel(string caminho) =>
        new("DataContext.ATratar." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        };

    private static Control CriarLinhaATratar()
    {
        // Widths: 40 for the check box, 170 for the badge, the star column gives the text all
        // remaining width, 110 for the time, and the two Auto columns fit the buttons.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,170,*,110,Auto,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };
        // Gives the whole row one accessible name taken from the item, so it is announced as a
        // unit.
        linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        var marcado = new CheckBox();
        Grid.SetColumn(marcado, 0);
        // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to the
        // item's Marcado.
        marcado.Bind(CheckBox.IsCheckedProperty, new Binding("Marcado"));
        AutomationProperties.SetAutomationId(marcado, "a-tratar-item-marcado");
        AutomationProperties.SetName(marcado, "Marcar este aviso como olhado");
        linha.Children.Add(marcado);

        var tipo = new TextBlock();
        tipo.Bind(TextBlock.TextProperty, new Binding("TipoRotulo"));
        tipo.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(tipo, "a-tratar-item-tipo");
        // The Border carries the "badge" style around the label and is left-aligned so it hugs the
        // text instead of filling the 170 column.
        var selo = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = tipo,
        };
        Grid.SetColumn(selo, 1);
        selo.Classes.Add("badge");
        linha.Children.Add(selo);

        // Wrapping in the star column lets long text grow the row's height rather than being cut
        // off.
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        Grid.SetColumn(texto, 2);
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        AutomationProperties.SetAutomationId(texto, "a-tratar-item-texto");
        linha.Children.Add(texto);

        var quando = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(quando, 3);
        quando.Bind(TextBlock.TextProperty, new Binding("QuandoFmt"));
        quando.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(quando, "a-tratar-item-quando");
        linha.Children.Add(quando);

        var abrir = new Button
        {
            Content = "Abrir a tela",
            Margin = new Thickness(6, 0, 6, 0),
        };
        Grid.SetColumn(abrir, 4);
        abrir.Classes.Add("link");
        // Hidden when the item has no route; a hidden control takes no space, so its Auto column
        // collapses.
        abrir.Bind(Visual.IsVisibleProperty, new Binding("TemRota"));
        abrir.Bind(Button.CommandProperty, DoViewModel("VerCommand"));
        // An empty Binding yields the current DataContext, here the item itself.
        abrir.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetAutomationId(abrir, "a-tratar-ver");
        AutomationProperties.SetName(abrir, "Abrir a tela deste aviso");
        linha.Children.Add(abrir);

        var desunir = new Button
        {
            Content = "Desunir as duas linhas",
            Margin = new Thickness(6, 0, 6, 0),
        };
        Grid.SetColumn(desunir, 5);
        desunir.Classes.Add("link");
        desunir.Bind(Visual.IsVisibleProperty, new Binding("EhTransferencia"));
        // Visible only for transfers, and clickable only while the view model's PodeEscrever is
        // true.
        desunir.Bind(InputElement.IsEnabledProperty, DoViewModel("PodeEscrever"));
        desunir.Bind(Button.CommandProperty, DoViewModel("DesunirCommand"));
        desunir.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(desunir, "Desfaz a união automática: as duas linhas, uma em cada conta, voltam a ser lançamentos comuns");
        AutomationProperties.SetAutomationId(desunir, "a-tratar-desunir");
        AutomationProperties.SetName(desunir, "Desfazer a união desta transferência");
        linha.Children.Add(desunir);

        return linha;
    }
}
