/*
 * Builds two pieces of the rental screen in code: a contract row and a donor sentence, each
 * binding by property name to its DataContext. The row's date and texts read fields of the
 * contract it shows. Its delete button reaches up to the nearest ListBox ancestor for the
 * screen-level permission and command, and passes back the contract's Id.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AluguelView : UserControl
{
    public AluguelView()
    {
        // The view is built in code (AluguelView.Tela's InitializeComponent); another screen's set-up
        // calls and attach hook (AvaliaMenu, AtalhosTeclado, Tema, TelaExpediente) stood here and
        // stand nowhere in this program.
        InitializeComponent();
    }

    private static Control CriarLinhaDoContrato()
    {
        // Three columns: a fixed 90-wide date, a stretching text column, and a fixed 110-wide
        // button, so only the middle column absorbs width changes.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,*,110")
        };

        var data = new TextBlock();
        Grid.SetColumn(data, 0);
        data.Bind(TextBlock.TextProperty, new Binding("InicioFmt"));
        data.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(data, "aluguel-contrato-data");
        grade.Children.Add(data);

        // Description and detail stack with 2 units between them and both wrap, so long text makes
        // the row taller instead of being cut off by the star column.
        var textos = new StackPanel { Spacing = 2 };
        Grid.SetColumn(textos, 1);

        var descricao = new TextBlock();
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        descricao.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(descricao, "aluguel-contrato-descricao");
        textos.Children.Add(descricao);

        var detalhe = new TextBlock();
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        detalhe.Classes.Add("footnote");
        detalhe.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(detalhe, "aluguel-contrato-detalhe");
        textos.Children.Add(detalhe);

        grade.Children.Add(textos);

        var apagar = new BotaoComPergunta();
        Grid.SetColumn(apagar, 2);
        apagar.ClasseDoBotao = "link";
        apagar.Rotulo = "apagar contrato";
        apagar.Padding = new Thickness(4, 0, 4, 0);
        apagar.Dica = "Apagar este contrato de aluguel";
        // The row's own DataContext is the contract, so the enabled state and the command come
        // from the DataContext of the ListBox found by walking up the tree. Without such an
        // ancestor these bindings find no source.
        apagar.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.PodeEscrever")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        });
        apagar.Bind(BotaoComPergunta.CommandProperty, new Binding("DataContext.ApagarContratoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        });
        // The contract's Id is the command parameter, so the one shared command knows which
        // contract to delete.
        apagar.Bind(BotaoComPergunta.CommandParameterProperty, new Binding("Id"));
        apagar.BotaoId = "aluguel-apagar-contrato";
        apagar.NomeAcessivel = "Apagar este contrato de aluguel";
        apagar.Pergunta = "Apagar este contrato?";
        apagar.RotuloDoSim = "Sim, apagar";
        grade.Children.Add(apagar);

        return grade;
    }

    private static Control CriarFraseDoDoador()
    {
        // A single wrapping footnote bound to Frase on whatever DataContext it receives.
        var frase = new TextBlock();
        frase.Bind(TextBlock.TextProperty, new Binding("Frase"));
        frase.Classes.Add("footnote");
        frase.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(frase, "aluguel-doador-frase");
        return frase;
    }
}
