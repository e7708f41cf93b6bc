/*
 * Builds, in code, the visual row shown for each event in the list of events abroad. The template
 * ignores its inputs and calls CriarLinhaDeEvento, which lays out a Grid of text cells and two
 * action buttons. The cells and the buttons' visibility bind to the row's own item. Enabling and
 * commands bind through DoModeloDaTela to the screen model held by the enclosing ItemsControl.
 * Each button passes the row item itself as its command parameter, so the screen model receives
 * the event to correct or delete.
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

public partial class ExteriorView : UserControl
{
    // Modelo de cada linha da lista de eventos no exterior.
    public static readonly FuncDataTemplate<object> ModeloDeEvento =
        new((_, _) => CriarLinhaDeEvento());

    private static Control CriarLinhaDeEvento()
    {
        // Five fixed pixel columns keep the data cells aligned from row to row. The star column
        // gives the note all remaining width, and the two Auto columns size to the buttons. The
        // bottom margin of 2 adds space between rows.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            Margin = new Thickness(0, 0, 0, 2)
        };

        grade.Children.Add(CriarCelula(0, "DataFmt", "ext-ev-data", false));
        grade.Children.Add(CriarCelula(1, "TipoFmt", "ext-ev-tipo", false));
        // Quantity and both money cells pass true, so numbers right-align inside their fixed-width
        // columns.
        grade.Children.Add(CriarCelula(2, "QuantidadeFmt", "ext-ev-unidades", true));
        grade.Children.Add(CriarCelula(3, "ValorMoedaFmt", "ext-ev-moeda", true));
        grade.Children.Add(CriarCelula(4, "ValorBrlFmt", "ext-ev-brl", true));

        // Wrapping lets a long note grow the row's height in the star column instead of pushing
        // the buttons out of view.
        var observacao = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        observacao.Classes.Add("muted");
        observacao.Bind(TextBlock.TextProperty, new Binding("Observacao"));
        Grid.SetColumn(observacao, 5);
        AutomationProperties.SetAutomationId(observacao, "ext-ev-obs");
        grade.Children.Add(observacao);

        var corrigir = new Button
        {
            Content = "Corrigir",
            Margin = new Thickness(0, 0, 6, 0)
        };
        corrigir.Classes.Add("outline");
        Grid.SetColumn(corrigir, 6);
        // Visibility comes from the row item, so a row whose PodeMexer is false shows no Corrigir
        // button. Enabling comes from the screen model, so while it is busy this button is
        // disabled in every row at once.
        corrigir.Bind(Visual.IsVisibleProperty, new Binding("PodeMexer"));
        corrigir.Bind(InputElement.IsEnabledProperty, DoModeloDaTela("NaoOcupado"));
        corrigir.Bind(Button.CommandProperty, DoModeloDaTela("CorrigirEventoCommand"));
        // A Binding with no path yields the row's own DataContext, so the command receives this
        // event.
        corrigir.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(corrigir, "Corrigir este evento no formulário acima");
        AutomationProperties.SetAutomationId(corrigir, "ext-ev-corrigir");
        AutomationProperties.SetName(corrigir, "Corrigir este evento");
        grade.Children.Add(corrigir);

        var excluir = new BotaoComPergunta
        {
            Rotulo = "Excluir",
            ClasseDoBotao = "danger",
            BotaoId = "ext-ev-excluir",
            NomeAcessivel = "Excluir este evento",
            Dica = "Excluir este evento da aplicação",
            Pergunta = "Excluir este evento da aplicação?",
            RotuloDoSim = "Sim, excluir"
        };
        Grid.SetColumn(excluir, 7);
        excluir.Bind(Visual.IsVisibleProperty, new Binding("PodeMexer"));
        excluir.Bind(InputElement.IsEnabledProperty, DoModeloDaTela("NaoOcupado"));
        excluir.Bind(BotaoComPergunta.CommandProperty, DoModeloDaTela("ExcluirEventoCommand"));
        excluir.Bind(BotaoComPergunta.CommandParameterProperty, new Binding());
        grade.Children.Add(excluir);

        return grade;
    }

    /// <summary>
    /// Creates one data cell bound to the row item's property named by caminho, placed in column
    /// coluna and tagged with automacaoId for UI automation.
    /// </summary>
    private static TextBlock CriarCelula(int coluna, string caminho, string automacaoId, bool aDireita)
    {
        var texto = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        if (aDireita)
            texto.TextAlignment = TextAlignment.Right;
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        Grid.SetColumn(texto, coluna);
        AutomationProperties.SetAutomationId(texto, automacaoId);
        return texto;
    }

    // Liga à propriedade do modelo da tela (contexto da lista que contém a linha).
    private static Binding DoModeloDaTela(string propriedade) =>
        new($"DataContext.{propriedade}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
}
