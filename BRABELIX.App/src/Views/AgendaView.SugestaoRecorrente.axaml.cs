/*
 * Builds, in code, the visual tree for one recurring-appointment suggestion in the Agenda list.
 * ModeloDaSugestao calls CriarSugestaoRecorrente for each item, and each call makes a fresh tree.
 * The text, the repetition choices and the create tooltip bind to the suggestion's own properties.
 * The two buttons instead reach the list's view model through DaAgenda, which finds the nearest
 * ItemsControl ancestor and binds to its DataContext. The busy flag on that view model therefore
 * disables both buttons together.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Code-behind da aba Agenda.
/// </summary>
public partial class AgendaView : UserControl
{
    /// <summary>
    /// Monta o item de uma sugestão de compromisso recorrente. O item mostra a
    /// descrição, o detalhe e as opções de repetição. Tem também os botões de
    /// criar o compromisso e de descartar a sugestão.
    /// </summary>
    public static FuncDataTemplate<RecorrenteSugeridoVM> ModeloDaSugestao { get; } = new((_, _) => CriarSugestaoRecorrente());

    /// <summary>
    /// The template lambda ignores both of its arguments, so nothing here reads the item directly;
    /// every value arrives through bindings once the item container sets the DataContext.
    /// </summary>
    internal static Control CriarSugestaoRecorrente()
    {
        var painel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 6) };

        var descricao = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Bindings with no explicit source resolve against the DataContext, which is this row's
        // RecorrenteSugeridoVM.
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        // Automation ids are the same in every row, so a lookup by id alone matches several
        // controls when the list holds more than one suggestion.
        AutomationProperties.SetAutomationId(descricao, "ag-rec-descricao");
        painel.Children.Add(descricao);

        var detalhe = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        detalhe.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(detalhe, "ag-rec-detalhe");
        painel.Children.Add(detalhe);

        // The four radio buttons have no GroupName and share this panel as their parent, which in
        // Avalonia makes them mutually exclusive; each IsChecked binds to its own flag on the
        // suggestion.
        var repetir = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        AutomationProperties.SetAutomationId(repetir, "ag-rec-repetir");
        painel.Children.Add(repetir);

        repetir.Children.Add(new TextBlock { Text = "Repetir:", VerticalAlignment = VerticalAlignment.Center });

        var porMeses = new RadioButton { Content = "por", VerticalAlignment = VerticalAlignment.Center };
        porMeses.Bind(RadioButton.IsCheckedProperty, new Binding("PorMeses"));
        AutomationProperties.SetAutomationId(porMeses, "ag-rec-por-meses");
        AutomationProperties.SetName(porMeses, "Repetir por um número de meses");
        repetir.Children.Add(porMeses);

        // The month count binds to MesesTxt as raw text; this control does no parsing or range
        // checking.
        var meses = new TextBox { Width = 56, VerticalAlignment = VerticalAlignment.Center };
        meses.Bind(TextBox.TextProperty, new Binding("MesesTxt"));
        AutomationProperties.SetAutomationId(meses, "ag-rec-meses");
        AutomationProperties.SetName(meses, "Repetir por quantos meses");
        repetir.Children.Add(meses);

        repetir.Children.Add(new TextBlock { Text = "meses", VerticalAlignment = VerticalAlignment.Center });

        var ateDezembro = new RadioButton { Content = "até o fim do ano", VerticalAlignment = VerticalAlignment.Center };
        ateDezembro.Bind(RadioButton.IsCheckedProperty, new Binding("AteDezembro"));
        AutomationProperties.SetAutomationId(ateDezembro, "ag-rec-ate-dezembro");
        AutomationProperties.SetName(ateDezembro, "Repetir até o fim do ano");
        repetir.Children.Add(ateDezembro);

        var ateData = new RadioButton { Content = "até", VerticalAlignment = VerticalAlignment.Center };
        ateData.Bind(RadioButton.IsCheckedProperty, new Binding("AteData"));
        AutomationProperties.SetAutomationId(ateData, "ag-rec-ate-data");
        AutomationProperties.SetName(ateData, "Repetir até uma data");
        repetir.Children.Add(ateData);

        // The watermark shows the expected day/month/year layout, and the attached MascaraDeData
        // flag is switched on for this box only.
        var dataFim = new TextBox { Watermark = "dd/mm/aaaa", Width = 110, VerticalAlignment = VerticalAlignment.Center };
        dataFim.Bind(TextBox.TextProperty, new Binding("AteDataTxt"));
        MascaraDeData.SetLigada(dataFim, true);
        AutomationProperties.SetAutomationId(dataFim, "ag-rec-ate-data-texto");
        AutomationProperties.SetName(dataFim, "Repetir até esta data");
        repetir.Children.Add(dataFim);

        var semFim = new RadioButton { Content = "sem fim", VerticalAlignment = VerticalAlignment.Center };
        semFim.Bind(RadioButton.IsCheckedProperty, new Binding("SemFim"));
        // Visibility follows PodeSemFim, so the open-ended option can be hidden for a given
        // suggestion while its IsChecked binding stays in place.
        semFim.Bind(Visual.IsVisibleProperty, new Binding("PodeSemFim"));
        AutomationProperties.SetAutomationId(semFim, "ag-rec-sem-fim");
        AutomationProperties.SetName(semFim, "Repetir sem fim");
        repetir.Children.Add(semFim);

        // The buttons go in a separate WrapPanel below the repetition row, styled through the
        // "linha" class.
        var linha = new WrapPanel();
        linha.Classes.Add("linha");
        painel.Children.Add(linha);

        var criar = new Button { Content = "Criar compromisso" };
        criar.Classes.Add("secondary");
        // The command receives the suggestion itself, so the AgendaViewModel knows which one to
        // create or dismiss.
        criar.Bind(Button.CommandParameterProperty, new Binding());
        // The enabled state and the command come from the list's view model through DaAgenda, not
        // from the suggestion; while NaoOcupado is false, both buttons are disabled.
        criar.Bind(InputElement.IsEnabledProperty, DaAgenda("NaoOcupado"));
        criar.Bind(Button.CommandProperty, DaAgenda("CriarRecorrenteCommand"));
        // The create tooltip is bound per suggestion, whereas the discard tooltip below is a fixed
        // string.
        criar.Bind(ToolTip.TipProperty, new Binding("DicaDoCriar"));
        AutomationProperties.SetAutomationId(criar, "ag-rec-criar");
        AutomationProperties.SetName(criar, "Criar o compromisso mensal desta saída");
        linha.Children.Add(criar);

        var descartar = new Button { Content = "Descartar sugestão" };
        descartar.Classes.Add("muted");
        descartar.Bind(Button.CommandParameterProperty, new Binding());
        descartar.Bind(InputElement.IsEnabledProperty, DaAgenda("NaoOcupado"));
        descartar.Bind(Button.CommandProperty, DaAgenda("DescartarSugestaoCommand"));
        ToolTip.SetTip(descartar, "Esta saída não é recorrente: a sugestão não volta");
        AutomationProperties.SetAutomationId(descartar, "ag-rec-descartar");
        AutomationProperties.SetName(descartar, "Descartar esta sugestão (ela não volta)");
        linha.Children.Add(descartar);

        // Only the outer panel is returned, and the item container shows it as the row's content.
        return painel;
    }

    /// <summary>
    /// Liga a uma propriedade do <c>AgendaViewModel</c> da lista que contém o item.
    /// </summary>
    private static Binding DaAgenda(string caminho) => new("DataContext." + caminho)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };
}
