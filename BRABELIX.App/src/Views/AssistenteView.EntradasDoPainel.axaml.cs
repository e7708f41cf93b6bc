using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Painel do assistente (doc 22 §5). Aparece entre o topo e o grid de dados,
/// para que a frase fique visível o tempo de se conferir e voltar a conferir
/// depois (§4.3). A janela o esconde quando o modo não é o assistido e expõe
/// os atalhos F9/F10; aqui ficam os campos (que nascem preenchidos pela
/// conversa, §5) e a leitura "em voz".
/// </summary>
public partial class AssistenteView : UserControl
{
    /// <summary>Modelo de cada entrada: conta, forma de chegada e data inicial.</summary>
    public static readonly FuncDataTemplate<object> ModeloDaEntrada =
        new FuncDataTemplate<object>((_, _) => CriarEntrada());

    /// <summary>Painel que dispõe as entradas lado a lado.</summary>
    public static readonly FuncTemplate<Panel?> PainelDasEntradas =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Builds one entry's controls in code for ModeloDaEntrada, so every binding path resolves
    /// against the item the template is applied to, not against this view.
    /// </summary>
    private static Control CriarEntrada()
    {
        var entrada = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 4),
        };

        var linha = new WrapPanel();
        linha.Classes.Add("linha");
        entrada.Children.Add(linha);

        // Conta
        var campoConta = new StackPanel { MinWidth = 220 };
        campoConta.Classes.Add("campo");
        linha.Children.Add(campoConta);

        var rotuloConta = new TextBlock { Text = "Conta" };
        rotuloConta.Classes.Add("rotulo");
        campoConta.Children.Add(rotuloConta);

        var nome = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        // Each control gets a fixed automation id, so the ids repeat across entries and identify a
        // field by role, not by account.
        AutomationProperties.SetAutomationId(nome, "assist-entrada-nome");
        campoConta.Children.Add(nome);

        var deQuem = new TextBlock();
        deQuem.Bind(TextBlock.TextProperty, new Binding("DeQuemTxt"));
        deQuem.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(deQuem, "assist-entrada-de-quem");
        campoConta.Children.Add(deQuem);

        // Forma de chegada
        var campoForma = new StackPanel();
        campoForma.Classes.Add("campo");
        linha.Children.Add(campoForma);

        var rotuloForma = new TextBlock { Text = "Como os lançamentos chegam" };
        rotuloForma.Classes.Add("rotulo");
        campoForma.Children.Add(rotuloForma);

        var forma = new ComboBox
        {
            MinWidth = 220,
            PlaceholderText = "escolha uma forma",
        };
        forma.Bind(ItemsControl.ItemsSourceProperty, new Binding("RotulosDeForma"));
        // The selection is tied by position, so FormaIndice must index into the list in Formas;
        // changing either alone selects a different form.
        forma.Bind(ComboBox.SelectedIndexProperty, new Binding("FormaEscolhida"));
        AutomationProperties.SetAutomationId(forma, "assist-entrada-forma");
        // The accessible name comes from the item, so the combo's spoken name can change with the
        // item instead of repeating the fixed visible label.
        forma.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
        campoForma.Children.Add(forma);

        // Data inicial
        var campoDesde = new StackPanel();
        campoDesde.Classes.Add("campo");
        // The whole date field, label included, shows only while PedeDesde is true, so the label
        // never appears without its box.
        campoDesde.Bind(Visual.IsVisibleProperty, new Binding("EhOpenFinance"));
        linha.Children.Add(campoDesde);

        var rotuloDesde = new TextBlock { Text = "Trazer desde" };
        rotuloDesde.Classes.Add("rotulo");
        campoDesde.Children.Add(rotuloDesde);

        var desde = new TextBox();
        desde.Bind(TextBox.TextProperty, new Binding("TrazerDesde"));
        desde.Watermark = "dd/mm/aaaa";
        desde.Width = 120;
        // The date mask is attached only to this box; the binding still carries Desde as plain
        // text in the dd/mm/aaaa pattern the watermark shows.
        MascaraDeData.SetLigada(desde, true);
        AutomationProperties.SetAutomationId(desde, "assist-entrada-desde");
        AutomationProperties.SetName(desde, "Desde quando o Open Finance traz os lançamentos desta conta");
        campoDesde.Children.Add(desde);

        // Leitura em voz
        var voz = new TextBlock();
        voz.Bind(TextBlock.TextProperty, new Binding("Voz"));
        voz.Bind(Visual.IsVisibleProperty, new Binding("TemVoz"));
        voz.Classes.Add("footnote");
        voz.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(voz, "assist-entrada-voz");
        // Polite makes screen readers announce a changed summary once current speech ends, without
        // interrupting; the summary is hidden whenever TemVoz is false.
        AutomationProperties.SetLiveSetting(voz, AutomationLiveSetting.Polite);
        entrada.Children.Add(voz);

        return entrada;
    }
}
