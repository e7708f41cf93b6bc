/*
 * Builds, in code, one row of the contract list: a bold description with a summary, a strip of
 * link buttons for the gestures, an inline confirmation card and a collapsible list of
 * instalments. Plain bindings such as Descricao, TemPergunta or Id read the row item, which is the
 * row's DataContext. Every command and the Livre flag instead come through DaLista, which climbs
 * to the nearest ItemsControl ancestor and reads that control's DataContext. A gesture button
 * sends the row's Id to its command. The row item then sets TemPergunta, which swaps the gesture
 * strip for the confirmation card; Confirmar and Cancelar in that card end the exchange.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Os empréstimos e financiamentos. Cada contrato é uma linha com a descrição, o resumo
/// e os gestos: voltar ao saldo calculado, registrar pagamento, amortização extra,
/// quitar ou encerrar e excluir. O gesto pedido abre a confirmação na própria linha,
/// com o formulário quando precisa de data, valor, conta, efeito ou observação.
/// </summary>
public partial class FinanciamentoView : UserControl
{
    /// <summary>
    /// A linha de um contrato. Os comandos vêm da tela (o ItemsControl de fora), o
    /// parâmetro é a própria linha.
    /// </summary>
    private Control MontarLinhaDoEmprestimo()
    {
        // The row Border owns both the highlight style and the grid, so a Destacado item only
        // tints its own row.
        var linha = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
        };
        // Toggles the "destaque" class on and off with Destacado, so the style added below applies
        // only while the item is highlighted.
        linha.BindClass("destaque", new Binding("Destacado"), null);
        AutomationProperties.SetAutomationId(linha, "emp-linha");
        // The style sits in this row's own Styles, so it reaches this Border and any descendant
        // Border with the same class. InfoSoftBrush is a dynamic resource, so the tint follows a
        // theme change without rebuilding the row.
        linha.Styles.Add(new Style(x => x.OfType<Border>().Class("destaque"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InfoSoftBrush")) },
        });

        // With columns "*,Auto" the texts take the leftover width and the gestures only their
        // content width. Row 0 holds texts and gestures, row 1 the confirmation and row 2 the
        // instalments, whatever order the children are added in.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };
        linha.Child = grade;

        // Descrição e resumo do contrato.
        var textos = new StackPanel();
        Grid.SetColumn(textos, 0);
        var descricao = new TextBlock { FontWeight = FontWeight.Bold };
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        AutomationProperties.SetAutomationId(descricao, "emp-descricao-linha");
        textos.Children.Add(descricao);
        var resumo = new TextBlock();
        resumo.Bind(TextBlock.TextProperty, new Binding("Resumo"));
        resumo.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(resumo, "emp-resumo");
        textos.Children.Add(resumo);
        grade.Children.Add(textos);

        // Os gestos, escondidos enquanto a linha pede confirmação.
        var gestos = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(gestos, 1);
        // The gesture strip and the confirmation card bind to opposite values of TemPergunta, so
        // exactly one of them shows at a time.
        gestos.Bind(Visual.IsVisibleProperty, new Binding("!TemPergunta"));

        // Every row built here carries the same automation ids, so a UI test has to find the row
        // first and then the id inside it.
        var voltarAoSaldo = BotaoDoContrato("Voltar ao saldo calculado", "VoltarAoSaldoCalculadoCommand",
            "Descarta o saldo informado pela instituição: o saldo devedor volta a ser calculado pelas parcelas pagas",
            "emp-voltar-saldo", "Voltar ao saldo devedor calculado pelas parcelas pagas");
        // Each optional gesture has its own visibility flag on the row item. Quitar and Excluir
        // get none, so they show whenever the strip does.
        voltarAoSaldo.Bind(Visual.IsVisibleProperty, new Binding("TemSaldoInformado"));
        gestos.Children.Add(voltarAoSaldo);

        var registrar = BotaoDoContrato("Registrar pagamento", "RegistrarPagamentoCommand",
            "Registra um pagamento feito: a data, o valor e a conta de onde saiu. O saldo devedor cai o valor inteiro",
            "emp-registrar", "Registrar um pagamento deste empréstimo");
        registrar.Bind(Visual.IsVisibleProperty, new Binding("PodeRegistrarPagamento"));
        gestos.Children.Add(registrar);

        var amortizar = BotaoDoContrato("Amortização extra", "AmortizarExtraCommand",
            "Um pagamento à instituição fora das parcelas: reduz o saldo devedor, e você escolhe se as parcelas ficam menores ou se o prazo cai",
            "emp-amortizar", "Amortização extra deste contrato");
        amortizar.Bind(Visual.IsVisibleProperty, new Binding("ComCronograma"));
        gestos.Children.Add(amortizar);

        gestos.Children.Add(BotaoDoContrato("Quitar / encerrar", "QuitarEmprestimoCommand",
            "Pede a data e o valor pagos (sugere hoje e o saldo devedor) e encerra o contrato, ou só encerra se não há saldo. Pede um segundo clique",
            "emp-quitar", "Quitar ou encerrar este empréstimo"));

        gestos.Children.Add(BotaoDoContrato("Excluir contrato", "ExcluirEmprestimoCommand",
            "Exclui um contrato criado errado, com as parcelas e os compromissos da agenda — pede um segundo clique",
            "emp-excluir", "Excluir este empréstimo criado errado"));
        grade.Children.Add(gestos);

        // As parcelas, abertas pelo botão "Ver as parcelas".
        var parcelas = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2, 0, 0) };
        // Row 2 spans both columns, so the instalment list can use the full width under the
        // gestures.
        Grid.SetRow(parcelas, 2);
        Grid.SetColumnSpan(parcelas, 2);
        parcelas.Bind(Visual.IsVisibleProperty, new Binding("TemParcelas"));
        // The toggle starts unchecked, so a new row shows only the button and keeps its
        // instalments collapsed.
        var verParcelas = new ToggleButton
        {
            Name = "VerParcelas",
            Content = "Ver as parcelas",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        verParcelas.Classes.Add("detalhe");
        AutomationProperties.SetAutomationId(verParcelas, "emp-ver-parcelas");
        AutomationProperties.SetName(verParcelas, "Mostrar ou esconder as parcelas deste empréstimo");
        parcelas.Children.Add(verParcelas);
        // The template ignores the item and namescope it is given. It builds a fresh visual for
        // each ParcelaDoEmprestimoVM, which reaches that visual as its DataContext.
        var listaDeParcelas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ParcelaDoEmprestimoVM>((_, _) => ModelosDaParcela.CriarLinhaDoPagamento()),
        };
        listaDeParcelas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parcelas"));
        // Binds straight to the toggle's IsChecked, so opening and closing the list is pure view
        // state and never touches the row item.
        listaDeParcelas.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = verParcelas });
        AutomationProperties.SetAutomationId(listaDeParcelas, "emp-parcelas");
        parcelas.Children.Add(listaDeParcelas);
        grade.Children.Add(parcelas);

        // A confirmação na própria linha.
        var confirmacao = new Border { Margin = new Thickness(0, 4, 0, 0) };
        // Placed in row 1, the card opens between the summary and the instalments rather than
        // under the list.
        Grid.SetRow(confirmacao, 1);
        Grid.SetColumnSpan(confirmacao, 2);
        confirmacao.Classes.Add("card");
        confirmacao.Bind(Visual.IsVisibleProperty, new Binding("TemPergunta"));
        AutomationProperties.SetAutomationId(confirmacao, "emp-confirmacao");
        var corpo = new StackPanel { Spacing = 6 };
        confirmacao.Child = corpo;

        var pergunta = new TextBlock { TextWrapping = TextWrapping.Wrap };
        pergunta.Bind(TextBlock.TextProperty, new Binding("Pergunta"));
        AutomationProperties.SetAutomationId(pergunta, "emp-pergunta");
        corpo.Children.Add(pergunta);

        var formulario = new WrapPanel();
        formulario.Classes.Add("linha");
        // TemFormulario hides the whole form, so a gesture that only asks for a second click shows
        // just the question and the buttons.
        formulario.Bind(Visual.IsVisibleProperty, new Binding("TemFormulario"));
        AutomationProperties.SetAutomationId(formulario, "emp-formulario");

        var data = new TextBox { Width = 150, Watermark = "dd/mm/aaaa" };
        data.Bind(TextBox.TextProperty, new Binding("Tela.PagamentoData"));
        // The date mask turns typed digits into dd/mm/aaaa, so Tela.PagamentoData receives text in
        // that shape.
        MascaraDeData.SetLigada(data, true);
        AutomationProperties.SetAutomationId(data, "emp-pag-data");
        AutomationProperties.SetName(data, "Data do pagamento");
        formulario.Children.Add(Campo("Data do pagamento", data));

        var valor = new TextBox { Width = 150, Watermark = "ex.: 3238,09" };
        valor.Bind(TextBox.TextProperty, new Binding("Tela.PagamentoValor"));
        MascaraDeDinheiro.SetLigada(valor, true);
        AutomationProperties.SetAutomationId(valor, "emp-pag-valor");
        AutomationProperties.SetName(valor, "Valor pago");
        formulario.Children.Add(Campo("Valor pago", valor));

        var conta = new ComboBox { Width = 220 };
        // These Tela.* paths resolve from the row item's Tela property, not through DaLista. The
        // form fields therefore read and write whatever object that property holds.
        conta.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tela.RotulosDeContaPagadora"));
        // The account is bound by position in Tela.RotulosDeContaPagadora. The index must match that
        // list's order, and -1 leaves the box with nothing selected.
        conta.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("Tela.PagamentoContaEscolhida"));
        AutomationProperties.SetAutomationId(conta, "emp-pag-conta");
        AutomationProperties.SetName(conta, "Conta de onde o pagamento saiu");
        formulario.Children.Add(Campo("Conta de onde saiu", conta));

        var efeito = new ComboBox { Width = 240 };
        efeito.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tela.EfeitosDaAmortizacao"));
        // The effect is also bound by index into Tela.EfeitosDaAmortizacao. It matters only in the
        // extra repayment, which is why EfeitoVisivel hides it elsewhere.
        efeito.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("Tela.AmortizacaoEfeitoEscolhido"));
        AutomationProperties.SetAutomationId(efeito, "emp-amort-efeito");
        AutomationProperties.SetName(efeito, "Efeito da amortização extra: reduzir o valor das parcelas ou o prazo");
        var campoDoEfeito = Campo("Efeito no contrato", efeito);
        // The effect and the observation fields each have their own flag, so one form layout
        // serves payment, extra repayment and payoff.
        campoDoEfeito.Bind(Visual.IsVisibleProperty, new Binding("TemEfeitoDaAmortizacao"));
        formulario.Children.Add(campoDoEfeito);

        var observacao = new TextBox { Width = 260, Watermark = "ex.: boleto de janeiro" };
        observacao.Bind(TextBox.TextProperty, new Binding("Tela.PagamentoObservacao"));
        AutomationProperties.SetAutomationId(observacao, "emp-pag-obs");
        AutomationProperties.SetName(observacao, "Observação do pagamento, opcional");
        var campoDaObservacao = Campo("Observação (opcional)", observacao);
        campoDaObservacao.Bind(Visual.IsVisibleProperty, new Binding("TemObservacao"));
        formulario.Children.Add(campoDaObservacao);
        corpo.Children.Add(formulario);

        var botoes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var confirmar = new Button();
        confirmar.Classes.Add("primary");
        confirmar.Bind(ContentControl.ContentProperty, new Binding("RotuloDoSim"));
        // The confirmation button gets no Livre binding; its label comes from RotuloDoSim, so the
        // same button reads differently for each gesture.
        confirmar.Bind(Button.CommandProperty, DaLista("ConfirmarEmprestimoCommand"));
        // The Id tells the list-level command which contract is being confirmed, because one
        // command serves every row.
        confirmar.Bind(Button.CommandParameterProperty, new Binding("Id"));
        AutomationProperties.SetAutomationId(confirmar, "emp-confirmar");
        AutomationProperties.SetName(confirmar, "Confirmar o gesto pedido nesta linha");
        botoes.Children.Add(confirmar);
        var cancelar = new Button { Content = "Cancelar" };
        cancelar.Classes.Add("secondary");
        // Cancelar sends no parameter, so its command cannot tell from the click which row was
        // cancelled.
        cancelar.Bind(Button.CommandProperty, DaLista("CancelarEmprestimoCommand"));
        AutomationProperties.SetAutomationId(cancelar, "emp-cancelar");
        AutomationProperties.SetName(cancelar, "Cancelar sem alterar nada");
        botoes.Children.Add(cancelar);
        corpo.Children.Add(botoes);
        grade.Children.Add(confirmacao);

        return linha;
    }

    /// <summary>
    /// Um gesto da linha: link habilitado quando a tela está livre, com o comando da
    /// tela e a linha como parâmetro.
    /// </summary>
    private static Button BotaoDoContrato(string texto, string comando, string dica, string id, string nome)
    {
        // Padding keeps the link-styled buttons compact so all five fit in the Auto column.
        var botao = new Button { Content = texto, Padding = new Thickness(6, 0, 6, 0) };
        botao.Classes.Add("link");
        // Livre is read from the list's DataContext, so every row's gesture buttons turn off and
        // on together. DaLista prefixes the path with "DataContext." and finds the nearest
        // ItemsControl ancestor. If this row were ever nested inside another, closer ItemsControl,
        // every command lookup would resolve there instead.
        botao.Bind(InputElement.IsEnabledProperty, DaLista("Livre"));
        botao.Bind(Button.CommandProperty, DaLista(comando));
        // The parameter comes from the row item while the command comes from the list. This
        // pairing lets one command on the list act on the contract the clicked row stands for.
        botao.Bind(Button.CommandParameterProperty, new Binding("Id"));
        // The hint text is set as a plain string tip. Its wording explains the gesture's effect on
        // the balance and whether a second click is needed.
        ToolTip.SetTip(botao, dica);
        AutomationProperties.SetAutomationId(botao, id);
        AutomationProperties.SetName(botao, nome);
        return botao;
    }

    /// <summary>Uma propriedade da tela, lida do ItemsControl que contém a linha.</summary>
    private static Binding DaLista(string caminho) => new($"DataContext.{caminho}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };
}
