/*
 * Builds, in code, the visual tree of one connection card for the Open Finance panel. The card
 * holds a header with the institution's details and action buttons, a state box with the status
 * sentence and next step, and warning lines. Below those come a table of the accounts and
 * investments found, the sections list and a toggle for ignored lines. Bindings without a source
 * read from the card's DataContext, the connection item. The actions go through DoPainel to
 * commands on the DataContext of the nearest enclosing UserControl, receiving the item's ItemId or
 * the item itself as parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>O cartão da área dos dados novos — as conexões deste aparelho, um cartão por instituição.</summary>
public partial class OpenFinanceView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the markup of the paired .axaml file; CriarCartaoDaConexao is
    /// static and touches no instance state, so each call returns a new, independent control tree.
    /// </summary>
    public OpenFinanceView() => InitializeComponent();

    /// <summary>Liga a um membro do painel: o DataContext do UserControl que contém o cartão.</summary>
    private static Binding DoPainel(string caminho) => new("DataContext." + caminho)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
    };

    /// <summary>Uma linha de aviso na cor de alerta, anunciada ao leitor de tela quando muda.</summary>
    private static TextBlock TextoDeAviso(string texto, IBinding visivel, string id) => new()
    {
        [!TextBlock.TextProperty] = new Binding(texto),
        [!Visual.IsVisibleProperty] = visivel,
        TextWrapping = TextWrapping.Wrap,
        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningDeepBrush"),
        [AutomationProperties.AutomationIdProperty] = id,
        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
    };

    /// <summary>O cartão de uma conexão: cabeçalho com as ações, o estado, os avisos, o que foi encontrado e as seções.</summary>
    private static Control CriarCartaoDaConexao()
    {
        // Column 0 is star-sized so the institution's details take the remaining width, while
        // column 1 is Auto so the action buttons always get their natural width. Actions on the
        // panel bind through DoPainel, which prefixes "DataContext." to the member. For example,
        // DoPainel("ReautorizarCommand") becomes the path "DataContext.ReautorizarCommand",
        // resolved on the nearest ancestor UserControl. If another UserControl wrapped the card
        // closer than the panel, that one would be found instead.
        var cabecalho = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new WrapPanel
                {
                    // The wrap panel lets the name, status pill and dates flow onto extra lines on
                    // narrow widths instead of being clipped. The authorization text shows only
                    // when TemAutorizadoAte is true, while the connection date has no visibility
                    // binding and is always shown.
                    [Grid.ColumnProperty] = 0,
                    Classes = { "linha" },
                    Children =
                    {
                        new TextBlock
                        {
                            // These bindings have no explicit source, so they resolve against the
                            // card's DataContext; the header only fills in when that DataContext
                            // is a connection item exposing these members.
                            [!TextBlock.TextProperty] = new Binding("NomeDaInstituicao"),
                            FontWeight = FontWeight.SemiBold,
                            FontSize = 15,
                            VerticalAlignment = VerticalAlignment.Center,
                            [AutomationProperties.AutomationIdProperty] = "of-banco-titulo",
                        },
                        new Border
                        {
                            Classes = { "pilula" },
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Situacao"),
                                Classes = { "footnote" },
                                [AutomationProperties.AutomationIdProperty] = "of-banco-status",
                            },
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("AutorizadoAte"),
                            [!Visual.IsVisibleProperty] = new Binding("TemAutorizadoAte"),
                            Classes = { "muted" },
                            VerticalAlignment = VerticalAlignment.Center,
                            [AutomationProperties.AutomationIdProperty] = "of-banco-autorizado",
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ConectadaEm"),
                            Classes = { "muted" },
                            VerticalAlignment = VerticalAlignment.Center,
                            [AutomationProperties.AutomationIdProperty] = "of-item-conectada-em",
                        },
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Top,
                    Children =
                    {
                        new Button
                        {
                            // The expand toggle binds straight to the item's own
                            // AlternarExpandidoCommand. The other three actions go to panel
                            // commands, passing the item's ItemId as CommandParameter so one
                            // shared panel command knows which connection to act on. All three are
                            // disabled together whenever the panel's PodeAgirNasConexoes is false.
                            // Reauthorize is also hidden unless the item's PrecisaReautorizar is
                            // true. The request limits quoted in the refresh tooltip are display
                            // text only; nothing here counts requests. Disconnect uses
                            // BotaoComPergunta, given the question text and the label of its yes
                            // option.
                            [!ContentControl.ContentProperty] = new Binding("RotuloDoExpandir"),
                            Classes = { "link" },
                            [!Button.CommandProperty] = new Binding("AlternarExpandidoCommand"),
                            VerticalAlignment = VerticalAlignment.Center,
                            [AutomationProperties.AutomationIdProperty] = "of-item-expandir",
                            [AutomationProperties.NameProperty] = "Recolher ou expandir este cartão",
                        },
                        new Button
                        {
                            Content = "Renovar a autorização",
                            Classes = { "secondary" },
                            [!Visual.IsVisibleProperty] = new Binding("PrecisaReautorizar"),
                            [!Button.CommandProperty] = DoPainel("ReautorizarCommand"),
                            [!Button.CommandParameterProperty] = new Binding("ItemId"),
                            [!InputElement.IsEnabledProperty] = DoPainel("PodeAgirNasConexoes"),
                            [ToolTip.TipProperty] = "Abre a página da instituição para renovar a autorização desta conexão — a mesma conexão, com os dados de antes",
                            [AutomationProperties.AutomationIdProperty] = "of-item-reautorizar",
                            [AutomationProperties.NameProperty] = "Reautorizar esta conexão",
                        },
                        new Button
                        {
                            Content = "Pedir à instituição agora",
                            Classes = { "secondary" },
                            [!Button.CommandProperty] = DoPainel("AtualizarAgoraCommand"),
                            [!Button.CommandParameterProperty] = new Binding("ItemId"),
                            [!InputElement.IsEnabledProperty] = DoPainel("PodeAgirNasConexoes"),
                            [ToolTip.TipProperty] = "Pede à instituição os dados novos desta conexão; antes, diz quantos pedidos já foram feitos (o servidor aceita 1 por hora e 4 em 24 horas)",
                            [AutomationProperties.AutomationIdProperty] = "of-item-atualizar",
                            [AutomationProperties.NameProperty] = "Pedir à instituição os dados novos desta conexão",
                        },
                        new BotaoComPergunta
                        {
                            Rotulo = "Desconectar a instituição",
                            ClasseDoBotao = "link",
                            [!BotaoComPergunta.CommandProperty] = DoPainel("DesconectarCommand"),
                            [!BotaoComPergunta.CommandParameterProperty] = new Binding("ItemId"),
                            [!InputElement.IsEnabledProperty] = DoPainel("PodeAgirNasConexoes"),
                            BotaoId = "of-item-desconectar",
                            NomeAcessivel = "Desfazer esta conexão",
                            Dica = "Desfazer esta conexão com a instituição",
                            Pergunta = "Desconectar esta instituição? O que já foi importado fica.",
                            RotuloDoSim = "Sim, desconectar",
                        },
                    },
                },
            },
        };

        // The boxed state area holds the status sentence, the next step, an early warning and the
        // note on automatically linked items. AvisoAntes has no companion flag, unlike the
        // warnings further down. Its visibility comes from the same string through
        // StringConverters.IsNotNullOrEmpty, so null or an empty string hides it and any other
        // text shows it.
        var estado = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(10, 6, 10, 6),
            [AutomationProperties.AutomationIdProperty] = "of-item-estado",
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Frase"),
                        TextWrapping = TextWrapping.Wrap,
                        FontWeight = FontWeight.SemiBold,
                        [AutomationProperties.AutomationIdProperty] = "of-item-frase",
                        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                    },
                    new WrapPanel
                    {
                        Classes = { "linha" },
                        Children =
                        {
                            new TextBlock
                            {
                                // The label is static and always visible; what follows depends on
                                // ProximoPassoEhBotao. The negated binding "!ProximoPassoEhBotao"
                                // shows the text version when the flag is false, the button when
                                // it is true, so exactly one of the two shows. The button passes
                                // the whole item to the panel's SeguirProximoPassoCommand, since
                                // an empty Binding binds to the DataContext itself. Its accessible
                                // name comes from NomeAcessivelDoProximoPasso rather than from the
                                // visible caption.
                                Text = "Próximo passo:",
                                Classes = { "rotulo" },
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ProximoPasso"),
                                [!Visual.IsVisibleProperty] = new Binding("!ProximoPassoEhBotao"),
                                TextWrapping = TextWrapping.Wrap,
                                VerticalAlignment = VerticalAlignment.Center,
                                [AutomationProperties.AutomationIdProperty] = "of-item-proximo-passo",
                            },
                            new Button
                            {
                                [!ContentControl.ContentProperty] = new Binding("ProximoPasso"),
                                Classes = { "primary" },
                                [!Visual.IsVisibleProperty] = new Binding("ProximoPassoEhBotao"),
                                [!Button.CommandParameterProperty] = new Binding(),
                                [!Button.CommandProperty] = DoPainel("SeguirProximoPassoCommand"),
                                [!InputElement.IsEnabledProperty] = DoPainel("PodeAgirNasConexoes"),
                                [AutomationProperties.AutomationIdProperty] = "of-item-proximo-passo-botao",
                                [!AutomationProperties.NameProperty] = new Binding("NomeAcessivelDoProximoPasso"),
                            },
                        },
                    },
                    TextoDeAviso("AvisoAntes",
                        new Binding("AvisoAntes") { Converter = StringConverters.IsNotNullOrEmpty },
                        "of-item-aviso-antes"),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LigadasSozinhas"),
                        [!Visual.IsVisibleProperty] = new Binding("TemLigadasSozinhas"),
                        TextWrapping = TextWrapping.Wrap,
                        Classes = { "footnote" },
                        [AutomationProperties.AutomationIdProperty] = "of-item-ligadas-sozinhas",
                        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                    },
                },
            },
        };

        // The found-items block is shown only when TemEncontradas is true. Its buttons are enabled
        // by the panel's NaoEstaOcupado, not by PodeAgirNasConexoes as the header actions are.
        // Both the show-hidden and confirm buttons pass the whole item as parameter rather than
        // its ItemId. The explanatory NotaRecolhida gets a short Chamada and a longer Texto.
        var encontradas = new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("TemEncontradas"),
            [AutomationProperties.AutomationIdProperty] = "of-encontradas",
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        // The title, first column caption, hidden-rows label, confirm label and
                        // summary are all bound to the item, so their wording and counts are set
                        // in the view model, not here.
                        [!TextBlock.TextProperty] = new Binding("TituloDasEncontradas"),
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        [AutomationProperties.AutomationIdProperty] = "of-encontradas-titulo",
                    },
                    new NotaRecolhida
                    {
                        Chamada = "Nada é gravado antes do botão.",
                        NotaId = "of-encontradas-nota",
                        Texto = "Nada é gravado antes do botão. Depois dele, as contas são criadas ou ligadas, os lançamentos entram desde a data escolhida e o que pede atenção vai para Lançamentos › Para revisar.",
                    },
                    new Button
                    {
                        Classes = { "link" },
                        [!ContentControl.ContentProperty] = new Binding("RotuloDasOcultas"),
                        [!Visual.IsVisibleProperty] = new Binding("TemOcultas"),
                        Padding = new Thickness(0),
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [!Button.CommandProperty] = DoPainel("MostrarOcultasCommand"),
                        [!Button.CommandParameterProperty] = new Binding(),
                        [!InputElement.IsEnabledProperty] = DoPainel("NaoEstaOcupado"),
                        [AutomationProperties.AutomationIdProperty] = "of-tabela-mostrar-ocultas",
                        [AutomationProperties.NameProperty] = "Mostrar as linhas ocultas da tabela",
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,170,150,440"),
                        Margin = new Thickness(0, 6, 0, 2),
                        [AutomationProperties.AutomationIdProperty] = "of-tabela-cabecalho",
                        Children =
                        {
                            new TextBlock
                            {
                                // The first column is star-sized and takes what the three fixed
                                // columns of 170, 150 and 440 pixels leave. Only the account
                                // caption is bound; the other captions are literal. The balance
                                // caption is right-aligned with a 12-pixel right margin. Rows come
                                // from two ItemsControls below, fed by ContasEncontradas and
                                // InvestimentosEncontrados, so accounts always come before
                                // investments. The header lines up with those rows only if
                                // CriarLinhaTabela and CriarLinhaDeInvestimento use the same
                                // column widths.
                                [Grid.ColumnProperty] = 0,
                                Classes = { "rotulo" },
                                [!TextBlock.TextProperty] = new Binding("CabecalhoDaConta"),
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "rotulo" },
                                Text = "Moeda",
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "rotulo" },
                                Text = "Saldo na instituição",
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Margin = new Thickness(0, 0, 12, 0),
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 3,
                                Classes = { "rotulo" },
                                Text = "Entra em",
                            },
                        },
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ContasEncontradas"),
                        [AutomationProperties.AutomationIdProperty] = "of-tabela",
                        ItemTemplate = new FuncDataTemplate<ContaEncontradaVM>((_, _) => CriarLinhaTabela()),
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("InvestimentosEncontrados"),
                        [AutomationProperties.AutomationIdProperty] = "of-tabela-investimentos",
                        ItemTemplate = new FuncDataTemplate<InvestimentoEncontradoVM>((_, _) => CriarLinhaDeInvestimento()),
                    },
                    new DockPanel
                    {
                        Margin = new Thickness(0, 10, 0, 0),
                        Children =
                        {
                            new Button
                            {
                                // The button is docked right and listed before the summary text
                                // because DockPanel, by default, makes its last child fill the
                                // remaining space. Reversing the two would dock the summary and
                                // stretch the button.
                                [DockPanel.DockProperty] = Dock.Right,
                                [!ContentControl.ContentProperty] = new Binding("RotuloDoConfirmar"),
                                Classes = { "primary" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Button.CommandProperty] = DoPainel("ConfirmarEncontradasCommand"),
                                [!Button.CommandParameterProperty] = new Binding(),
                                [!InputElement.IsEnabledProperty] = DoPainel("NaoEstaOcupado"),
                                [AutomationProperties.AutomationIdProperty] = "of-encontradas-confirmar",
                                [AutomationProperties.NameProperty] = "Criar ou ligar as contas, registrar ou ligar os investimentos encontrados e trazer os lançamentos",
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ResumoDasEncontradas"),
                                FontWeight = FontWeight.SemiBold,
                                TextWrapping = TextWrapping.Wrap,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 12, 0),
                                [AutomationProperties.AutomationIdProperty] = "of-tabela-resumo",
                                [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                            },
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("VozDasEncontradas"),
                        [!Visual.IsVisibleProperty] = new Binding("TemVozDasEncontradas"),
                        TextWrapping = TextWrapping.Wrap,
                        [AutomationProperties.AutomationIdProperty] = "of-encontradas-voz",
                        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                    },
                },
            },
        };

        // The outer card is hidden when the item's Visivel is false, and a 10-pixel bottom margin
        // separates it from the next card. The three middle warning lines use TextoDeAviso. It
        // binds the text to the given path and colors it with WarningDeepBrush as a dynamic
        // resource, so theme changes apply. It also wraps the text and marks it a polite live
        // region, each line being shown by its own Tem* flag. The ignored-lines toggle at the end
        // calls the item's AlternarIgnoradasCommand directly, with no panel command and no
        // enabling condition.
        return new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 10),
            [!Visual.IsVisibleProperty] = new Binding("Visivel"),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    cabecalho,
                    estado,
                    TextoDeAviso("AvisoDeConexaoDireta", new Binding("TemAvisoDeConexaoDireta"), "of-item-direta"),
                    TextoDeAviso("Aviso", new Binding("TemAviso"), "of-item-aviso"),
                    TextoDeAviso("AvisoDoPluggy", new Binding("TemAvisoDoPluggy"), "of-item-pluggy"),
                    encontradas,
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Secoes"),
                        [!Visual.IsVisibleProperty] = new Binding("TemSecoes"),
                        ItemTemplate = new FuncDataTemplate<SecaoDoPainelVM>((_, _) => (Control)XamlClosure_61.Build_8(null!)),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("AvisoDoBanco"),
                        [!Visual.IsVisibleProperty] = new Binding("TemAvisoDoBanco"),
                        TextWrapping = TextWrapping.Wrap,
                        Classes = { "footnote" },
                        Margin = new Thickness(0, 8, 0, 0),
                        [AutomationProperties.AutomationIdProperty] = "of-banco-aviso",
                        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                    },
                    new Button
                    {
                        [!ContentControl.ContentProperty] = new Binding("RotuloDasIgnoradas"),
                        Classes = { "link" },
                        [!Visual.IsVisibleProperty] = new Binding("TemIgnoradas"),
                        [!Button.CommandProperty] = new Binding("AlternarIgnoradasCommand"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(0),
                        FontSize = 12,
                        Margin = new Thickness(0, 6, 0, 0),
                        [AutomationProperties.AutomationIdProperty] = "of-item-ignoradas",
                        [AutomationProperties.NameProperty] = "Mostrar ou esconder as linhas ignoradas desta conexão",
                    },
                },
            },
        };
    }
}
