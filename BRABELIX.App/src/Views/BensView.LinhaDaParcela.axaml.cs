/*
 * Builds, in code instead of markup, the template for one installment row of an asset.
 * ModeloDaParcela wraps CriarLinhaParcela in a data template, so each ParcelaVmLinha item gets its
 * own two-row grid. Text and visibility bind to the row item. Commands and the enabled state bind
 * to the enclosing ItemsControl's data context, and each button passes its row item as the command
 * parameter. The second row holds an editor for a different paid amount.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class BensView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored and the same control tree is built each time, so every
    /// value reaches the row only through bindings.
    /// </summary>
    public static FuncDataTemplate<ParcelaVmLinha> ModeloDaParcela { get; } = new((_, _) => CriarLinhaParcela());

    // Linha de uma parcela do bem: número, vencimento, valor e situação,
    // as ações (remover a extra aberta, baixar, pago com outro valor,
    // anexar comprovante) e, embaixo, o editor do valor pago.
    private static Control CriarLinhaParcela()
    {
        // As ações e o "livre para editar" vêm da tela (o ItemsControl).
        static Binding DaTela(string caminho) => new("DataContext." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };

        // Makes a vertically centred cell in the given column, bound to a property of the row
        // item. The automation id lets UI automation find the cell.
        static TextBlock Texto(int coluna, string caminho, string id)
        {
            var texto = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texto, coluna);
            texto.Bind(TextBlock.TextProperty, new Binding(caminho));
            AutomationProperties.SetAutomationId(texto, id);
            return texto;
        }

        // Visibility reads a row property named by visivel, which may be negated with a leading
        // "!". Enablement and the command come from the screen, so every link is disabled while
        // the screen's NaoOcupado is false.
        static Button Link(string conteudo, string visivel, string comando, string id, string nome)
        {
            var botao = new Button
            {
                Content = conteudo,
                Padding = new Thickness(6, 0, 6, 0),
                MinHeight = 24,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            botao.Classes.Add("link");
            botao.Bind(InputElement.IsEnabledProperty, DaTela("NaoOcupado"));
            botao.Bind(Visual.IsVisibleProperty, new Binding(visivel));
            botao.Bind(Button.CommandProperty, DaTela(comando));
            // An empty binding passes the row's own DataContext, the ParcelaVmLinha, so one shared
            // command knows which installment it acts on.
            botao.Bind(Button.CommandParameterProperty, new Binding());
            AutomationProperties.SetAutomationId(botao, id);
            AutomationProperties.SetName(botao, nome);
            return botao;
        }

        // Four fixed-width columns hold number, due date, value and status. Four Auto columns hold
        // baixar, remover, the other-value link and the receipt area. Row 1 is reserved for the
        // editor.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("50,110,110,90,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            MinHeight = 24,
        };

        linha.Children.Add(Texto(0, "Numero", "bem-parc-num"));
        linha.Children.Add(Texto(1, "VencimentoFmt", "bem-parc-venc"));

        var valor = Texto(2, "ValorFmt", "bem-parc-valor");
        valor.TextAlignment = TextAlignment.Right;
        linha.Children.Add(valor);

        var situacao = Texto(3, "PagaFmt", "bem-parc-paga");
        situacao.Classes.Add("muted");
        situacao.TextAlignment = TextAlignment.Center;
        linha.Children.Add(situacao);

        var remover = Link("remover", "PodeRemover", "RemoverParcelaCommand",
            "bem-parc-remover", "Remover esta parcela extra aberta");
        Grid.SetColumn(remover, 5);
        ToolTip.SetTip(remover, "Remover esta parcela extra aberta (o compromisso dela sai da agenda; nada foi pago)");
        linha.Children.Add(remover);

        // "!Paga" shows this link only while the installment is unpaid.
        var baixar = Link("baixar", "!Paga", "BaixarParcelaCommand",
            "bem-parc-baixar", "Baixar esta parcela");
        // Baixar is added after remover but placed in column 4, so it appears to the left of
        // remover. Grid position comes from the column, not from child order.
        Grid.SetColumn(baixar, 4);
        ToolTip.SetTip(baixar, "Baixar esta parcela: decompõe amortização e juros pelo cálculo do BRABELIX e entra no custo do bem, datado de hoje");
        linha.Children.Add(baixar);

        var outroValor = Link("pago com outro valor", "PodePagarComOutroValor", "PagarComOutroValorCommand",
            "bem-parc-outro-valor", "Baixar esta parcela com o valor que foi pago");
        Grid.SetColumn(outroValor, 6);
        ToolTip.SetTip(outroValor, "A parcela foi paga com outro valor: a mais, em atraso, a diferença é encargo (juros e multa); adiantada, a menos, é desconto nos juros");
        linha.Children.Add(outroValor);

        var comprovante = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(comprovante, 7);
        var anexado = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        anexado.Classes.Add("muted");
        anexado.Bind(TextBlock.TextProperty, new Binding("ComprovanteFmt"));
        AutomationProperties.SetAutomationId(anexado, "bem-parc-comprovante");
        comprovante.Children.Add(anexado);
        // This link is placed inside the StackPanel, so it needs no Grid column of its own.
        comprovante.Children.Add(Link("anexar comprovante", "PodeAnexarComprovante", "AnexarComprovanteCommand",
            "bem-parc-anexar", "Anexar o comprovante desta parcela (PDF ou imagem)"));
        linha.Children.Add(comprovante);

        var editor = new ContentControl
        {
            Margin = new Thickness(0, 4, 0, 8),
            ContentTemplate = new FuncDataTemplate<BensViewModel>((_, _) => CriarPainelOutroValor()),
        };
        Grid.SetRow(editor, 1);
        // Spanning all eight columns gives the editor the full row width under the cells.
        Grid.SetColumnSpan(editor, 8);
        // The editor's content is the row's Tela. The template above only matches when that value
        // is a BensViewModel, so the panel works against the screen view model, not the
        // installment.
        editor.Bind(ContentControl.ContentProperty, new Binding("Tela"));
        editor.Bind(Visual.IsVisibleProperty, new Binding("EmOutroValor"));
        AutomationProperties.SetAutomationId(editor, "bem-parc-outro-valor-editor");
        linha.Children.Add(editor);

        return linha;
    }
}
