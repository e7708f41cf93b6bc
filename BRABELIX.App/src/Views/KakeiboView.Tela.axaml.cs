/*
 * Builds the kakeibo and budget screen entirely in code, as a scrolling vertical stack: a header
 * with a period selector, status texts, an empty-month notice, four cards and a collapsible note.
 * Every displayed value, visibility flag and command comes from a binding by property name against
 * the DataContext, so the view keeps no state of its own and depends on the view model exposing
 * those names. Small static helpers build the repeated pieces, such as cards, title rows, bound
 * texts and labelled fields. Each card's visibility follows a single boolean, either MostraKakeibo
 * or MostraRenda, and most controls get a fixed automation id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Kakeibo e orçamento de uma competência: o gasto pelos quatro grupos, o plano em percentuais
/// da renda, o planejado contra o realizado e as quatro perguntas do kakeibo.
/// <para>
/// Os percentuais são parâmetro, não regra: a tela mostra o desvio e não impede nenhum gasto.
/// </para>
/// </summary>
public partial class KakeiboView : UserControl
{
    /// <summary>
    /// Children are added in display order, top to bottom. The header uses a negated binding
    /// ("!EmOMes"), so it disappears while EmOMes is true. The stack is capped at 1400 wide and
    /// wrapped in a ScrollViewer so the four cards can overflow vertically.
    /// </summary>
    private void InitializeComponent()
    {
        var conteudo = new StackPanel { Margin = new Thickness(24), Spacing = 12, MaxWidth = 1400 };

        conteudo.Children.Add(new CabecalhoDaTela
        {
            Titulo = "Kakeibo e orçamento",
            [!Visual.IsVisibleProperty] = new Binding("!EmOMes"),
            Acoes = new SeletorDePeriodo
            {
                [!SeletorDePeriodo.CompetenciaProperty] = new Binding("Competencia"),
                [!SeletorDePeriodo.CommandProperty] = new Binding("RecarregarCommand"),
                SeletorId = "kak-competencia",
                VerId = "kak-recarregar",
            },
        });

        conteudo.Children.Add(TextoLigado("DoisOlharesTxt", "kakeibo-dois-olhares", "footnote", new Binding("MostraKakeibo")));

        var motivo = TextoLigado("MotivoDaEscrita", "kakeibo-motivo-escrita", "footnote", SeHouverTexto("MotivoDaEscrita"));
        AutomationProperties.SetName(motivo, "Por que os botões de gravar estão travados");
        conteudo.Children.Add(motivo);

        var resultado = TextoLigado("Resultado", "kak-resultado", "error", SeHouverTexto("Resultado"));
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
        conteudo.Children.Add(resultado);

        conteudo.Children.Add(new EstadoVazio
        {
            [!EstadoVazio.FraseProperty] = new Binding("MesVazioFmt"),
            FraseId = "kak-mes-vazio",
            [!Visual.IsVisibleProperty] = new Binding("MesVazio"),
            Rotulo = "Importar extratos",
            Rota = "tela.import-ofx",
        });

        conteudo.Children.Add(CartaoDoGasto());
        conteudo.Children.Add(CartaoDoPlano());
        conteudo.Children.Add(CartaoPlanejadoERealizado());
        conteudo.Children.Add(CartaoDasQuatroPerguntas());

        conteudo.Children.Add(new NotaRecolhida
        {
            [!Visual.IsVisibleProperty] = new Binding("MostraRenda"),
            Chamada = "Os percentuais são um ponto de partida, não uma regra.",
            Texto = "Os percentuais são parâmetro, não regra: cada perfil traz a sua origem escrita (um deles é uma regra de bolso sem estudo publicado; outro, uma adaptação). A tela mostra o desvio e não impede nenhum gasto. Aporte, parcela, imposto e dinheiro trocando de conta não entram no gasto de consumo, e o investimento sai antes, porque aporte aumenta o seu patrimônio: não é despesa.",
            NotaId = "kak-fronteira",
        });

        Content = new ScrollViewer { Content = conteudo };
    }

    /// <summary>
    /// Spending card: the total sits on the title row, then one row per group, then a footnote
    /// about amounts outside consumption.
    /// </summary>
    private Border CartaoDoGasto()
    {
        var corpo = new StackPanel { Spacing = 6 };
        corpo.Children.Add(LinhaDeTitulo("Quanto gastei — pelos quatro grupos", new TextBlock
        {
            Classes = { "h3" },
            [!TextBlock.TextProperty] = new Binding("TotalFmt"),
            [AutomationProperties.AutomationIdProperty] = "kak-total",
        }));
        // The template ignores both lambda arguments and builds a fresh row through CriarLinha for
        // each item. The row's bindings resolve against that LinhaKakeibo item, which the
        // ItemsControl sets as the row's DataContext.
        corpo.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Grupos"),
            ItemTemplate = new FuncDataTemplate<LinhaKakeibo>((_, _) => CriarLinha()),
        });
        // Shown only while ForaDoConsumoFmt is neither null nor empty.
        corpo.Children.Add(TextoLigado("ForaDoConsumoFmt", "kak-fora-do-consumo", "footnote", SeHouverTexto("ForaDoConsumoFmt")));

        // The whole card, including the total, is hidden whenever MostraKakeibo is false.
        return Cartao(corpo, "MostraKakeibo");
    }

    /// <summary>
    /// Plan card: a summary of the plan in force, plus an edit area that the toggle on the title
    /// row opens and closes.
    /// </summary>
    private static Border CartaoDoPlano()
    {
        var corpo = new StackPanel { Spacing = 6 };
        // ToggleButton.IsChecked binds two-way by default, so clicking writes PlanoAberto, and the
        // edit panel's visibility reads that same property.
        corpo.Children.Add(LinhaDeTitulo("O seu plano — em % da renda", new ToggleButton
        {
            Classes = { "detalhe" },
            Content = "Editar o plano",
            [!ToggleButton.IsCheckedProperty] = new Binding("PlanoAberto"),
            [AutomationProperties.AutomationIdProperty] = "kak-plano-abrir",
            [AutomationProperties.NameProperty] = "Editar o plano em percentuais da renda",
        }));
        // A null class leaves the text without a style class, unlike the footnotes around it.
        corpo.Children.Add(TextoLigado("PlanoEmVigorFmt", "kak-plano-em-vigor", null, new Binding("TemPlanoEmVigor")));
        corpo.Children.Add(TextoLigado("SemPlanoFmt", "kak-sem-plano", "footnote", new Binding("SemPlano")));

        var edicao = new StackPanel { Spacing = 6, [!Visual.IsVisibleProperty] = new Binding("PlanoAberto") };

        // The middle column is an 8-pixel spacer, so the combo goes in column 0 and the button in
        // column 2.
        var perfil = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,8,Auto") };
        // Choosing a profile and applying it are separate steps: the combo only sets
        // PerfilEscolhido, and the button beside it invokes AplicarPerfilCommand.
        perfil.Children.Add(Campo("Perfil sugerido (opcional)", new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Perfis"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("PerfilEscolhido"),
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left,
            [AutomationProperties.AutomationIdProperty] = "kak-perfil",
            [AutomationProperties.NameProperty] = "Perfil sugerido (opcional)",
        }, 0));
        // Bottom alignment lines the button up with the combo box rather than with the combo's
        // label above it.
        perfil.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            Content = "Preencher com o perfil",
            VerticalAlignment = VerticalAlignment.Bottom,
            [!Button.CommandProperty] = new Binding("AplicarPerfilCommand"),
            [AutomationProperties.AutomationIdProperty] = "kak-aplicar-perfil",
        });
        edicao.Children.Add(perfil);

        edicao.Children.Add(TextoLigado("PerfilFmt", "kak-perfil-fonte", "footnote", SeHouverTexto("PerfilFmt")));

        // The four percentage fields sit in columns 0, 2, 4 and 6 at equal star widths, with
        // 8-pixel gaps between them.
        var percentuais = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*") };
        percentuais.Children.Add(CampoDePercentual("Essencial (%)", "PctEssencial", "kak-pct-essencial", "Essencial %", 0));
        percentuais.Children.Add(CampoDePercentual("Lazer (%)", "PctLazer", "kak-pct-lazer", "Lazer %", 2));
        percentuais.Children.Add(CampoDePercentual("Compromisso (%)", "PctCompromisso", "kak-pct-compromisso", "Compromisso %", 4));
        percentuais.Children.Add(CampoDePercentual("Investimento (%)", "PctInvestimento", "kak-pct-investimento", "Investimento %", 6));
        edicao.Children.Add(percentuais);

        // The sum text takes the remaining width, and the save group on the right is sized to its
        // content.
        var rodape = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        rodape.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 0,
            [!TextBlock.TextProperty] = new Binding("SomaFmt"),
            VerticalAlignment = VerticalAlignment.Center,
            [AutomationProperties.AutomationIdProperty] = "kak-soma",
        });

        var gravar = new StackPanel { [Grid.ColumnProperty] = 1, Orientation = Orientation.Horizontal, Spacing = 8 };
        // The month is kept as raw text in ValeAPartirDe; the watermark shows the expected
        // month/year form, but nothing here parses or checks it.
        gravar.Children.Add(Campo("Vale a partir de (mês/ano)", new TextBox
        {
            Width = 110,
            Watermark = "ex.: 09/2026",
            [!TextBox.TextProperty] = new Binding("ValeAPartirDe"),
            [ToolTip.TipProperty] = "O mês em que este plano começa a valer. Os meses antes dele seguem com o plano anterior.",
            [AutomationProperties.AutomationIdProperty] = "kak-vale-a-partir",
            [AutomationProperties.NameProperty] = "Mês e ano em que o plano começa a valer",
        }, 0));
        // Enabled only while PodeEscrever is true; the MotivoDaEscrita text near the top explains
        // the lock when it applies.
        gravar.Children.Add(new Button
        {
            [!InputElement.IsEnabledProperty] = new Binding("PodeEscrever"),
            Content = "Gravar o plano",
            Classes = { "primary" },
            VerticalAlignment = VerticalAlignment.Bottom,
            [!Button.CommandProperty] = new Binding("SalvarPlanoCommand"),
            [AutomationProperties.AutomationIdProperty] = "kak-salvar",
        });
        rodape.Children.Add(gravar);
        edicao.Children.Add(rodape);

        corpo.Children.Add(edicao);
        // Shown under MostraRenda, not MostraKakeibo, because the plan is expressed as a share of
        // income.
        return Cartao(corpo, "MostraRenda");
    }

    private Border CartaoPlanejadoERealizado()
    {
        var corpo = new StackPanel { Spacing = 4 };
        corpo.Children.Add(LinhaDeTitulo("Planejado e realizado", new TextBlock
        {
            Classes = { "h3" },
            [!TextBlock.TextProperty] = new Binding("RendaFmt"),
            [AutomationProperties.AutomationIdProperty] = "kak-renda",
        }));
        corpo.Children.Add(TextoLigado("SemRendaFmt", "kak-sem-renda", "footnote", new Binding("SemRenda")));

        // The header columns use fixed pixel widths. The rows below are separate grids, so the
        // columns line up only if those rows use the same widths.
        var cabecalho = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("130,90,100,90,100,90"),
            Margin = new Thickness(0, 3, 0, 3),
            [AutomationProperties.AutomationIdProperty] = "kak-fatias-cabecalho",
        };
        // The label column is left-aligned; the five numeric headers after it are right-aligned,
        // and an "em R$" column follows both planned and realized.
        cabecalho.Children.Add(new TextBlock { [Grid.ColumnProperty] = 0, Text = "Fatia", Classes = { "coluna" } });
        cabecalho.Children.Add(ColunaNumerica("planejado", 1));
        cabecalho.Children.Add(ColunaNumerica("em R$", 2));
        cabecalho.Children.Add(ColunaNumerica("realizado", 3));
        cabecalho.Children.Add(ColunaNumerica("em R$", 4));
        cabecalho.Children.Add(ColunaNumerica("desvio", 5));
        corpo.Children.Add(cabecalho);

        corpo.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Fatias"),
            ItemTemplate = new FuncDataTemplate<LinhaFatia>((_, _) => CriarLinhaFatia()),
        });

        // This right-aligned, semi-bold total stays hidden until RealizadoTotalFmt has text.
        corpo.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("RealizadoTotalFmt"),
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!Visual.IsVisibleProperty] = SeHouverTexto("RealizadoTotalFmt"),
            [AutomationProperties.AutomationIdProperty] = "kak-realizado-total",
        });
        // The bridge note follows the TemPonte boolean, while the out-of-budget note appears
        // whenever its own text is non-empty.
        corpo.Children.Add(TextoLigado("PonteFmt", "kak-ponte", "footnote", new Binding("TemPonte")));
        corpo.Children.Add(TextoLigado("ForaDoOrcamentoFmt", "kak-fora-do-orcamento", "footnote", SeHouverTexto("ForaDoOrcamentoFmt")));

        // The extra top margin sets the guard-rail text apart from the footnotes above it.
        var guardRail = TextoLigado("GuardRail", "kak-guard-rail", null, new Binding("TemGuardRail"));
        guardRail.Margin = new Thickness(0, 6, 0, 0);
        corpo.Children.Add(guardRail);

        return Cartao(corpo, "MostraRenda");
    }

    /// <summary>
    /// Answers three of the questions side by side, and gives the fourth as a wrapping paragraph
    /// below them.
    /// </summary>
    private static Border CartaoDasQuatroPerguntas()
    {
        var corpo = new StackPanel { Spacing = 4 };
        corpo.Children.Add(new TextBlock { Text = "As quatro perguntas do kakeibo", Classes = { "h3" } });

        var perguntas = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        perguntas.Children.Add(Pergunta("Quanto tenho?", "QuantoTenhoFmt", "kak-quanto-tenho", 0));
        perguntas.Children.Add(Pergunta("Quanto quero poupar?", "QuantoQueroPouparFmt", "kak-quanto-poupar", 1));
        perguntas.Children.Add(Pergunta("Quanto gastei?", "QuantoGasteiFmt", "kak-quanto-gastei", 2));
        corpo.Children.Add(perguntas);

        corpo.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("QuartaPerguntaFmt"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            [AutomationProperties.AutomationIdProperty] = "kak-quarta-pergunta",
        });

        return Cartao(corpo, "MostraKakeibo");
    }

    /// <summary>
    /// Every card is a Border with the "card" class, whose visibility binds to the boolean property
    /// named by visivel.
    /// </summary>
    private static Border Cartao(Control corpo, string visivel) => new()
    {
        Classes = { "card" },
        [!Visual.IsVisibleProperty] = new Binding(visivel),
        Child = corpo,
    };

    // Título à esquerda, o valor ou a ação à direita.
    private static Grid LinhaDeTitulo(string titulo, Control direita)
    {
        // The title takes the leftover width, and the right-hand control is sized to its content.
        var linha = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        linha.Children.Add(new TextBlock { [Grid.ColumnProperty] = 0, Text = titulo, Classes = { "h3" } });
        // Sets the column directly on the caller's control, so that control should not already be
        // placed in another grid.
        direita[Grid.ColumnProperty] = 1;
        linha.Children.Add(direita);
        return linha;
    }

    /// <summary>
    /// Visibility is taken as a ready-made binding, so each caller can pass either a plain boolean
    /// path or a SeHouverTexto binding. A null classe adds no style class.
    /// </summary>
    private static TextBlock TextoLigado(string caminho, string automationId, string? classe, Binding visivel)
    {
        var texto = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(caminho),
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = visivel,
            [AutomationProperties.AutomationIdProperty] = automationId,
        };
        if (classe is not null)
            texto.Classes.Add(classe);
        return texto;
    }

    /// <summary>
    /// Turns a string into visibility: a null or empty value yields false, and any text yields
    /// true. For example, an empty Resultado hides the error line.
    /// </summary>
    private static Binding SeHouverTexto(string caminho) =>
        new(caminho) { Converter = StringConverters.IsNotNullOrEmpty };

    /// <summary>
    /// Places a caption above the control. The column takes effect only inside a Grid; in the
    /// horizontal save row, the column passed in is ignored.
    /// </summary>
    private static StackPanel Campo(string rotulo, Control controle, int coluna)
    {
        var campo = new StackPanel { [Grid.ColumnProperty] = coluna, Classes = { "campo" } };
        campo.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = rotulo });
        campo.Children.Add(controle);
        return campo;
    }

    /// <summary>
    /// A plain TextBox bound to the percentage property; nothing here limits the input to numbers.
    /// </summary>
    private static StackPanel CampoDePercentual(string rotulo, string caminho, string automationId, string nome, int coluna) =>
        Campo(rotulo, new TextBox
        {
            [!TextBox.TextProperty] = new Binding(caminho),
            [AutomationProperties.AutomationIdProperty] = automationId,
            [AutomationProperties.NameProperty] = nome,
        }, coluna);

    /// <summary>
    /// Numeric headers are right-aligned so they line up with right-aligned figures.
    /// </summary>
    private static TextBlock ColunaNumerica(string texto, int coluna) => new()
    {
        [Grid.ColumnProperty] = coluna,
        Text = texto,
        Classes = { "coluna" },
        HorizontalAlignment = HorizontalAlignment.Right,
    };

    /// <summary>
    /// Stacks a fixed question, styled as a footnote, above its bound answer in the given grid
    /// column.
    /// </summary>
    private static StackPanel Pergunta(string pergunta, string caminho, string automationId, int coluna)
    {
        var bloco = new StackPanel { [Grid.ColumnProperty] = coluna };
        bloco.Children.Add(new TextBlock { Text = pergunta, Classes = { "footnote" } });
        bloco.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(caminho),
            [AutomationProperties.AutomationIdProperty] = automationId,
        });
        return bloco;
    }
}
