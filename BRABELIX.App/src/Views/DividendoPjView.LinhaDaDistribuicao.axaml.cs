/*
 * Builds in code the item template for one row of the distribution list. The static template makes
 * a fresh Grid per row. The text cells bind to formatted properties of the row item. The edit and
 * delete buttons use DoModeloDaTela to reach the DataContext of the enclosing ItemsControl for
 * their command and busy state, and pass the row's Id as the parameter. Each cell gets an
 * automation id.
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

public partial class DividendoPjView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored, so the control tree never depends on the item. Every
    /// binding resolves against whatever row model becomes the DataContext, which lets recycled
    /// rows rebind cleanly.
    /// </summary>
    public static FuncDataTemplate<DistribuicaoLinhaVM> ModeloDaDistribuicao { get; } = new((_, _) => CriarLinhaDeDistribuicao());

    /// <summary>
    /// Monta uma linha de distribuição da lista: data, valor, IRRF, tipo, origem, declarante e as
    /// ações de editar e excluir.
    /// </summary>
    private static Control CriarLinhaDeDistribuicao()
    {
        // The seven columns are date 70, value star (takes the leftover width), IRRF 90, type 60,
        // origin 170, declarant 120 and actions Auto. The Grid.SetColumn indices 0 to 6 below must
        // stay in step with this list.
        var linha = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*,90,60,170,120,Auto") };
        // The row's accessible name and the date tooltip share Rotulo, so screen
        // readers and hover show the same summary.
        linha.Bind(AutomationProperties.NameProperty, new Binding("Rotulo"));

        var data = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        linha.Children.Add(data);
        Grid.SetColumn(data, 0);
        data.Bind(TextBlock.TextProperty, new Binding("CompetenciaFmt"));
        data.Bind(ToolTip.TipProperty, new Binding("Rotulo"));
        AutomationProperties.SetAutomationId(data, "dpj-linha");

        var valor = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        linha.Children.Add(valor);
        Grid.SetColumn(valor, 1);
        // The value and IRRF columns are right-aligned so that the amounts line up down the list.
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        AutomationProperties.SetAutomationId(valor, "dpj-linha-valor");

        var irrf = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        linha.Children.Add(irrf);
        Grid.SetColumn(irrf, 2);
        irrf.Bind(TextBlock.TextProperty, new Binding("IrrfFmt"));
        AutomationProperties.SetAutomationId(irrf, "dpj-linha-irrf");

        var tipo = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(12, 0, 0, 0),
        };
        linha.Children.Add(tipo);
        Grid.SetColumn(tipo, 3);
        tipo.Bind(TextBlock.TextProperty, new Binding("TipoFmt"));
        AutomationProperties.SetAutomationId(tipo, "dpj-linha-tipo");

        var origem = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(12, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        linha.Children.Add(origem);
        Grid.SetColumn(origem, 4);
        // The origin is trimmed with an ellipsis at 170 pixels, so the tooltip repeats the full
        // text. It is always styled as muted.
        origem.Bind(TextBlock.TextProperty, new Binding("OrigemFmt"));
        origem.Classes.Add("muted");
        origem.Bind(ToolTip.TipProperty, new Binding("OrigemFmt"));
        AutomationProperties.SetAutomationId(origem, "dpj-linha-origem");

        var declarante = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(12, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        linha.Children.Add(declarante);
        Grid.SetColumn(declarante, 5);
        declarante.Bind(TextBlock.TextProperty, new Binding("DeclaranteFmt"));
        // Unlike the origin, the declarant is muted only while SemDeclarante is true, because
        // BindClass toggles the class with that binding.
        declarante.BindClass("muted", new Binding("SemDeclarante"), null);
        declarante.Bind(ToolTip.TipProperty, new Binding("DeclaranteFmt"));
        AutomationProperties.SetAutomationId(declarante, "dpj-linha-declarante");

        var acoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(12, 0, 0, 0),
        };
        linha.Children.Add(acoes);
        Grid.SetColumn(acoes, 6);

        var editar = new Button
        {
            Content = "Editar",
            Padding = new Avalonia.Thickness(6, 0, 6, 0),
        };
        acoes.Children.Add(editar);
        editar.Classes.Add("link");
        // The row item is not the source here. NaoOcupado comes from the first ItemsControl
        // ancestor's DataContext, so every row's actions turn off together while the screen is
        // busy.
        editar.Bind(InputElement.IsEnabledProperty, DoModeloDaTela("NaoOcupado"));
        editar.Bind(Button.CommandProperty, DoModeloDaTela("EditarDistribuicaoCommand"));
        // The Id travels as the command parameter, so one screen-level command serves all rows.
        editar.Bind(Button.CommandParameterProperty, new Binding("Id"));
        AutomationProperties.SetAutomationId(editar, "dpj-editar");
        AutomationProperties.SetName(editar, "Editar esta distribuição");
        ToolTip.SetTip(editar, "Editar esta distribuição");

        // The plain Editar button has no question text or yes label. This delete control is given
        // both.
        var excluir = new BotaoComPergunta
        {
            ClasseDoBotao = "link",
            Rotulo = "Excluir",
            Padding = new Avalonia.Thickness(6, 0, 6, 0),
        };
        acoes.Children.Add(excluir);
        excluir.Bind(InputElement.IsEnabledProperty, DoModeloDaTela("NaoOcupado"));
        excluir.Bind(BotaoComPergunta.CommandProperty, DoModeloDaTela("ExcluirDistribuicaoCommand"));
        excluir.Bind(BotaoComPergunta.CommandParameterProperty, new Binding("Id"));
        // On this control, the automation id, accessible name and tooltip are set through its own
        // properties instead of AutomationProperties and ToolTip.
        excluir.BotaoId = "dpj-excluir";
        excluir.NomeAcessivel = "Excluir esta distribuição";
        excluir.Dica = "Excluir esta distribuição";
        excluir.Pergunta = "Excluir esta distribuição?";
        excluir.RotuloDoSim = "Sim, excluir";

        // The grid gets no DataContext here. It inherits the row item from the list that hosts the
        // template.
        return linha;
    }

    /// <summary>
    /// Liga a uma propriedade do <see cref="DividendoPjViewModel"/>, contexto da lista que contém a linha.
    /// </summary>
    private static Binding DoModeloDaTela(string propriedade) => new($"DataContext.{propriedade}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };
}
