/*
 * Builds in code the card where a commitment is settled from the statement view: it is either
 * marked as paid with a date and amount, or linked to a line already in the statement. The card
 * shows or hides by BaixaAberta on its own data context. Its inner panel instead takes the Baixa
 * object from the data context of the nearest enclosing ItemsControl, so every field, command and
 * message below binds to that object. The candidate combo box draws its items with the template
 * built at the end. The card is returned unattached for the caller to place.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;

namespace BRABELIX.App.Views;

public partial class ExtratoTroncoView : UserControl
{
    /// <summary>O cartão da baixa de um compromisso: marcá-lo como pago com data e valor, ou ligá-lo a uma linha que já está no extrato.</summary>
    private static Border CriarCartaoDaBaixa()
    {
        var cartao = new Border
        {
            Margin = new Thickness(4, 2, 4, 8),
            Padding = new Thickness(12, 8, 12, 8),
        };
        cartao.Classes.Add("card");
        // This binding resolves against the card's own data context, which is the item it is
        // placed in, because only the panel below changes its context.
        cartao.Bind(Visual.IsVisibleProperty, new Binding("BaixaAberta"));
        // The max width comes from a resource looked up from the card's place in the tree, so it
        // follows that resource once the card is attached.
        cartao.Bind(Layoutable.MaxWidthProperty, cartao.GetResourceObservable("LarguraDoEditorDaLinha"));
        cartao.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetAutomationId(cartao, "tronco-baixa-compromisso");

        var painel = new StackPanel { Spacing = 2 };
        cartao.Child = painel;
        // FindAncestor climbs to the nearest ItemsControl, so until the card sits under one this
        // binding has no source and the fields stay empty. The panel is the card's only child, so
        // every control below inherits this context.
        painel.Bind(StyledElement.DataContextProperty, new Binding("DataContext.Baixa")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });

        var titulo = new TextBlock();
        painel.Children.Add(titulo);
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.Classes.Add("section-title");
        titulo.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(titulo, "tronco-baixa-titulo");

        var linha = new WrapPanel();
        painel.Children.Add(linha);
        linha.Classes.Add("linha");

        var campoData = new StackPanel();
        linha.Children.Add(campoData);
        campoData.Classes.Add("campo");
        campoData.Children.Add(CriarRotulo("Pago em"));
        var data = new TextBox();
        campoData.Children.Add(data);
        // TextBox.Text binds two-way by default, so DataPagamento receives the text as typed, and
        // turning it into a date is left to the bound side.
        data.Bind(TextBox.TextProperty, new Binding("DataPagamento"));
        data.Watermark = "dd/mm/aaaa";
        data.Width = 100;
        MascaraDeData.SetLigada(data, true);
        AutomationProperties.SetAutomationId(data, "tronco-baixa-data");
        AutomationProperties.SetName(data, "Dia em que o compromisso foi pago");

        var campoValor = new StackPanel();
        linha.Children.Add(campoValor);
        campoValor.Classes.Add("campo");
        campoValor.Children.Add(CriarRotulo("Valor pago"));
        var valor = new TextBox();
        campoValor.Children.Add(valor);
        valor.Bind(TextBox.TextProperty, new Binding("ValorPago"));
        valor.Watermark = "ex.: 150,00";
        valor.Width = 110;
        MascaraDeDinheiro.SetLigada(valor, true);
        AutomationProperties.SetAutomationId(valor, "tronco-baixa-valor");
        AutomationProperties.SetName(valor, "Valor pago, sempre positivo");

        var pagar = new Button { Content = "Marcar como pago" };
        linha.Children.Add(pagar);
        pagar.Classes.Add("primary");
        pagar.VerticalAlignment = VerticalAlignment.Bottom;
        pagar.Bind(Button.CommandProperty, new Binding("MarcarComoPagoCommand"));
        // Both action buttons are gated on Livre, but the close button is not, so the card can
        // still be closed when Livre is false.
        pagar.Bind(InputElement.IsEnabledProperty, new Binding("Livre"));
        ToolTip.SetTip(pagar, "O pagamento ainda não está no extrato: o lançamento nasce nesta conta, com a data e o valor ao lado, e o compromisso sai da Agenda");
        AutomationProperties.SetAutomationId(pagar, "tronco-baixa-pago");
        AutomationProperties.SetName(pagar, "Marcar o compromisso como pago, com a data e o valor");

        var campoLinha = new StackPanel();
        linha.Children.Add(campoLinha);
        campoLinha.Classes.Add("campo");
        // This field and the link button show on TemLinhasCandidatas, while the footnote below
        // shows on SemLinhasCandidatas. They are separate properties, so keeping them opposite is
        // up to the bound object.
        campoLinha.Bind(Visual.IsVisibleProperty, new Binding("TemLinhasCandidatas"));
        campoLinha.Children.Add(CriarRotulo("Ou o lançamento que já está no extrato"));
        var linhas = new ComboBox();
        campoLinha.Children.Add(linhas);
        linhas.Bind(ItemsControl.ItemsSourceProperty, new Binding("LinhasCandidatas"));
        // SelectedItem binds two-way by default, so the user's pick is written back to
        // LinhaEscolhida.
        linhas.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("LinhaEscolhida"));
        linhas.MinWidth = 300;
        ToolTip.SetTip(linhas, "As linhas desta conta que vieram do extrato, até 7 dias do vencimento: a de valor mais perto primeiro");
        AutomationProperties.SetAutomationId(linhas, "tronco-baixa-linha");
        AutomationProperties.SetName(linhas, "O lançamento do extrato que pagou este compromisso");
        // Without this template the box would show each item's ToString.
        linhas.ItemTemplate = CriarModeloDaLinhaCandidata();

        var ligar = new Button { Content = "Ligar a este lançamento" };
        linha.Children.Add(ligar);
        ligar.Classes.Add("secondary");
        ligar.VerticalAlignment = VerticalAlignment.Bottom;
        ligar.Bind(Button.CommandProperty, new Binding("LigarALinhaCommand"));
        ligar.Bind(InputElement.IsEnabledProperty, new Binding("Livre"));
        ligar.Bind(Visual.IsVisibleProperty, new Binding("TemLinhasCandidatas"));
        ToolTip.SetTip(ligar, "O pagamento já entrou pelo Open Finance ou pelo arquivo do extrato: o compromisso é pago por esta linha, sem lançamento novo");
        AutomationProperties.SetAutomationId(ligar, "tronco-baixa-ligar");
        AutomationProperties.SetName(ligar, "Ligar o compromisso ao lançamento do extrato escolhido");

        // The close button keeps its default enabled state, so it stays usable whatever Livre
        // says.
        var fechar = new Button { Content = "Fechar a baixa" };
        linha.Children.Add(fechar);
        fechar.Classes.Add("secondary");
        fechar.VerticalAlignment = VerticalAlignment.Bottom;
        fechar.Bind(Button.CommandProperty, new Binding("FecharCommand"));
        AutomationProperties.SetAutomationId(fechar, "tronco-baixa-fechar");
        AutomationProperties.SetName(fechar, "Fechar a baixa do compromisso");

        var semLinhas = new TextBlock
        {
            Text = "Nenhuma linha do extrato desta conta, até 7 dias do vencimento, pode ser este pagamento: marque como pago.",
        };
        painel.Children.Add(semLinhas);
        semLinhas.Classes.Add("footnote");
        semLinhas.TextWrapping = TextWrapping.Wrap;
        semLinhas.Bind(Visual.IsVisibleProperty, new Binding("SemLinhasCandidatas"));
        AutomationProperties.SetAutomationId(semLinhas, "tronco-baixa-sem-linhas");

        var voz = new TextBlock();
        painel.Children.Add(voz);
        voz.Bind(TextBlock.TextProperty, new Binding("Voz"));
        voz.Classes.Add("footnote");
        voz.TextWrapping = TextWrapping.Wrap;
        // This fixed cap applies to the message on its own, apart from the card's resource-driven
        // max width.
        voz.MaxWidth = 1040;
        voz.HorizontalAlignment = HorizontalAlignment.Left;
        voz.Bind(Visual.IsVisibleProperty, new Binding("TemVoz"));
        AutomationProperties.SetAutomationId(voz, "tronco-baixa-voz");
        // The polite live setting lets screen readers announce each new Voz text without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(voz, AutomationLiveSetting.Polite);

        return cartao;
    }

    /// <summary>
    /// Every label gets the "rotulo" class, so its look comes from the styles and not from this
    /// code.
    /// </summary>
    private static TextBlock CriarRotulo(string texto)
    {
        var rotulo = new TextBlock { Text = texto };
        rotulo.Classes.Add("rotulo");
        return rotulo;
    }

    /// <summary>A candidate statement line: its date, description and amount.</summary>
    private static IDataTemplate CriarModeloDaLinhaCandidata() =>
        new FuncDataTemplate<LinhaDoTronco>((_, _) =>
        {
            // When an item is narrower than its text, the text is cut with an ellipsis rather than
            // wrapped onto more lines.
            var texto = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            // The shown text is just the value of NomeAcessivel, so how the line reads in the list
            // is set by LinhaDoTronco, not here.
            texto.Bind(TextBlock.TextProperty, new Binding(nameof(LinhaDoTronco.NomeAcessivel)));
            return texto;
        });
}
