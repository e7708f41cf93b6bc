/*
 * Builds the AgendaView question card in code with Avalonia controls, not markup. The static
 * ModeloDaPergunta template calls CriarCartaoDaPergunta for each PerguntaDaLigacaoVM. That card's
 * ItemsControl then builds one row per CandidatoDaLigacaoVM through CriarLinhaDaCandidata. Every
 * binding is by property name against the inherited DataContext, so a renamed view-model property
 * is not caught at compile time. Automation ids give UI tests stable handles for each part.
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

public partial class AgendaView : UserControl
{
    // A pergunta conversacional: as linhas candidatas do extrato ou um pedido de decisão.
    public static FuncDataTemplate<PerguntaDaLigacaoVM> ModeloDaPergunta { get; } = new((_, _) => CriarCartaoDaPergunta());

    /// <summary>
    /// The template ignores its parameters, so each call builds a new, unshared tree, and the
    /// presenter's DataContext supplies the question view model.
    /// </summary>
    private static Control CriarCartaoDaPergunta()
    {
        var cartao = new Border();
        cartao.Classes.Add("card");
        cartao.Padding = new Thickness(12, 8, 12, 8);

        var conteudo = new StackPanel { Spacing = 6 };
        cartao.Child = conteudo;

        var titulo = new TextBlock();
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.Classes.Add("section-title");
        titulo.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(titulo, "ag-pergunta-titulo");
        conteudo.Children.Add(titulo);

        var explicacao = new TextBlock();
        explicacao.Bind(TextBlock.TextProperty, new Binding("Explicacao"));
        explicacao.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(explicacao, "ag-pergunta-explicacao");
        conteudo.Children.Add(explicacao);

        var linhas = new ItemsControl();
        linhas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Candidatos"));
        AutomationProperties.SetAutomationId(linhas, "ag-pergunta-linhas");
        // Inside each row the DataContext becomes the candidate, so commands that belong to the
        // question must be reached through an ancestor.
        linhas.ItemTemplate = new FuncDataTemplate<CandidatoDaLigacaoVM>((_, _) => CriarLinhaDaCandidata());
        conteudo.Children.Add(linhas);

        // The wrap panel lets the two long-labelled buttons move to a second line when the card is
        // narrow instead of being clipped.
        var acoes = new WrapPanel();
        acoes.Classes.Add("linha");

        var naoEsta = new Button();
        naoEsta.Classes.Add("secondary");
        naoEsta.Content = "Não está no extrato: registrar o pagamento";
        naoEsta.Bind(Button.CommandProperty, new Binding("NaoEstaCommand"));
        naoEsta.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetAutomationId(naoEsta, "ag-pergunta-nao-esta");
        // The accessible name gives screen readers a fuller sentence than the short visible label.
        AutomationProperties.SetName(naoEsta, "O pagamento não está no extrato: registrar o pagamento do compromisso");
        acoes.Children.Add(naoEsta);

        var fechar = new Button();
        fechar.Classes.Add("muted");
        fechar.Content = "Agora não";
        fechar.Bind(Button.CommandProperty, new Binding("FecharCommand"));
        AutomationProperties.SetAutomationId(fechar, "ag-pergunta-fechar");
        AutomationProperties.SetName(fechar, "Fechar a pergunta sem gravar nada");
        acoes.Children.Add(fechar);

        conteudo.Children.Add(acoes);

        return cartao;
    }

    private static Control CriarLinhaDaCandidata()
    {
        // The star column gives the wrapped label all the leftover width, and the Auto column
        // sizes itself to the button.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var descricao = new TextBlock();
        Grid.SetColumn(descricao, 0);
        descricao.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        descricao.VerticalAlignment = VerticalAlignment.Center;
        descricao.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(descricao, "ag-pergunta-linha");
        linha.Children.Add(descricao);

        var ligar = new Button();
        Grid.SetColumn(ligar, 1);
        ligar.Classes.Add("secondary");
        ligar.Content = "Ligar a esta linha";
        ligar.Margin = new Thickness(8, 0, 0, 0);
        // The row's own DataContext is the candidate, so the command is read from the nearest
        // ItemsControl's DataContext, which is the question bound by the card.
        ligar.Bind(Button.CommandProperty, new Binding("DataContext.LigarCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // O parâmetro da resposta = o id do lançamento da linha.
        ligar.Bind(Button.CommandParameterProperty, new Binding("Id"));
        // Enablement climbs further, to the nearest UserControl ancestor, so NaoOcupado comes from
        // that control's DataContext, not from the question.
        ligar.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.NaoOcupado")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        AutomationProperties.SetAutomationId(ligar, "ag-pergunta-ligar");
        // Every row shares the same visible text and automation id, so the bound per-candidate
        // name is what tells the buttons apart to assistive technology.
        ligar.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
        linha.Children.Add(ligar);

        return linha;
    }

    private static Control CriarNota()
    {
        // Binds Rotulo the same way candidate rows do, styled as a wrapped footnote.
        var nota = new TextBlock();
        nota.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        nota.Classes.Add("footnote");
        nota.TextWrapping = TextWrapping.Wrap;
        return nota;
    }

    private static Panel CriarPainelDosItens()
    {
        // A virtualizing panel only realizes containers for items in view, which keeps long item
        // lists cheap.
        return new VirtualizingStackPanel();
    }
}
