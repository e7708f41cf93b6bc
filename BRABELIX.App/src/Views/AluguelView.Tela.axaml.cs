/*
 * Builds the whole rental screen in code, without XAML, and binds every dynamic value to the
 * DataContext through string property paths. InitializeComponent assembles the header, the four
 * number cards, the section toggles, the contract form, the borrower's form and the result lists.
 * The small static helpers below create each kind of control with its bindings and automation ids
 * already set. Because the paths are plain strings, renaming a view-model property is not caught
 * when compiling, so the matching path here must be changed by hand.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AluguelView : UserControl
{
    /// <summary>
    /// Every child of the DockPanel docks to the top, so the order of the Children list is the
    /// vertical order on screen. The buyer's form shows only when TemContratoDoTomador and
    /// FormularioDoTomadorAberto are both true.
    /// </summary>
    private void InitializeComponent()
    {
        var cabecalho = new CabecalhoDaTela
        {
            Titulo = "Aluguel de ações",
            TituloId = "aluguel-titulo",
            Margin = new Thickness(0, 0, 0, 4),
            Acoes = Campo("Mostrar a conta",
                Escolha("ContasDaLista", "ContaDaLista", 200,
                    "aluguel-lista-conta", "Conta que a lista e os números mostram")),
            [DockPanel.DockProperty] = Dock.Top,
        };

        var contratos = Cartao("ContratosFmt", "na conta escolhida", "aluguel-kpi-contratos");
        contratos.Rotulo = "CONTRATOS";

        var descoberto = Cartao("EmAbertoFmt", "o resultado nasce na recompra", "aluguel-kpi-em-aberto");
        descoberto.Rotulo = "DESCOBERTO";

        var resultado = Cartao("ResultadoDoAnoFmt", "na recompra, antes do imposto", "aluguel-kpi-resultado");
        resultado.Bind(CartaoDeNumero.RotuloProperty, new Binding("RotuloDoAno"));

        var doador = Cartao("LiquidoDoDoadorFmt", "líquido do informe, tributação exclusiva", "aluguel-kpi-doador");
        doador.Bind(CartaoDeNumero.RotuloProperty, new Binding("RotuloDoDoador"));

        var numeros = new WrapPanel
        {
            Classes = { "numeros" },
            Children = { contratos, descoberto, resultado, doador },
            [DockPanel.DockProperty] = Dock.Top,
        };

        var explicacao = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            [!TextBlock.TextProperty] = new Binding("Explicacao"),
            [AutomationProperties.AutomationIdProperty] = "aluguel-explicacao",
            [DockPanel.DockProperty] = Dock.Top,
        };

        var secoes = new WrapPanel
        {
            Classes = { "linha" },
            Margin = new Thickness(0, 0, 0, 12),
            [DockPanel.DockProperty] = Dock.Top,
            Children =
            {
                new ToggleButton
                {
                    Classes = { "secao", "novo" },
                    Content = "Novo contrato",
                    [!ToggleButton.IsCheckedProperty] = new Binding("FormularioAberto"),
                    [ToolTip.TipProperty] = "Abrir o formulário para registrar um contrato de aluguel",
                    [AutomationProperties.AutomationIdProperty] = "aluguel-abrir-novo",
                    [AutomationProperties.NameProperty] = "Abrir o formulário para registrar um contrato de aluguel",
                },
                new ToggleButton
                {
                    Classes = { "secao" },
                    Content = "Venda ou recompra",
                    [!ToggleButton.IsCheckedProperty] = new Binding("FormularioDoTomadorAberto"),
                    [!Visual.IsVisibleProperty] = new Binding("TemContratoDoTomador"),
                    [ToolTip.TipProperty] = "Abrir o formulário da venda a descoberto ou da recompra do tomador",
                    [AutomationProperties.AutomationIdProperty] = "aluguel-abrir-tomador",
                    [AutomationProperties.NameProperty] = "Abrir o formulário da venda a descoberto ou da recompra do tomador",
                },
            },
        };

        var linhaDoDoador = Linha(
            Campo("Remuneração bruta do informe",
                CaixaDeTexto("BrutaTexto", 110, "Exemplo: 200,00",
                    "aluguel-bruta", "Remuneração bruta do doador, pelo informe")),
            Campo("IR retido pela B3",
                CaixaDeTexto("IrFonteTexto", 110, "Exemplo: 45,00",
                    "aluguel-ir-fonte", "Imposto retido na fonte sobre a remuneração, pelo informe")));
        linhaDoDoador.Bind(Visual.IsVisibleProperty, new Binding("EhDoador"));

        var linhaDoTomador = Linha(
            Campo("Taxa paga (opcional)",
                CaixaDeTexto("TaxaTexto", 110, "Exemplo: 60,00",
                    "aluguel-taxa", "Taxa do aluguel paga pelo tomador, em reais")),
            Campo("Emolumentos (opcional)",
                CaixaDeTexto("CustosTexto", 110, "Exemplo: 2,00",
                    "aluguel-custos", "Emolumentos do aluguel pagos pelo tomador")));
        linhaDoTomador.Bind(Visual.IsVisibleProperty, new Binding("EhTomador"));

        var formulario = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 12),
            [!Visual.IsVisibleProperty] = new Binding("FormularioAberto"),
            [AutomationProperties.AutomationIdProperty] = "aluguel-formulario",
            [DockPanel.DockProperty] = Dock.Top,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Titulo("Registrar um contrato de aluguel"),
                    Linha(
                        Campo("Conta da corretora",
                            Escolha("Contas", "ContaEscolhida", 200,
                                "aluguel-conta", "Conta da corretora do aluguel")),
                        Campo("Ação",
                            CaixaDeTexto("TickerTexto", 110, "Exemplo: PETR4",
                                "aluguel-acao", "Código da ação do aluguel")),
                        Campo("Lado no aluguel",
                            Escolha("Lados", "LadoEscolhido", 220,
                                "aluguel-lado", "Doador, que emprestou, ou tomador, que pegou emprestado"))),
                    Nota("VozDoLado", "aluguel-lado-voz", avisaLeitor: true),
                    Linha(
                        Campo("Quantidade",
                            CaixaDeTexto("QuantidadeTexto", 100, "Exemplo: 1.000",
                                "aluguel-quantidade", "Quantidade de ações do aluguel")),
                        Campo("Início",
                            CaixaDeTexto("InicioTexto", 110, "dd/mm/aaaa",
                                "aluguel-inicio", "Data do início do aluguel", data: true)),
                        Campo("Devolução (opcional)",
                            CaixaDeTexto("FimTexto", 110, "dd/mm/aaaa",
                                "aluguel-fim", "Data da devolução das ações", data: true))),
                    linhaDoDoador,
                    linhaDoTomador,
                    Linha(Botao("Registrar o contrato", "primary", "RegistrarContratoCommand", "aluguel-registrar")),
                    Nota("ResultadoDoContrato", "aluguel-resultado", avisaLeitor: true),
                    Motivo("aluguel-motivo"),
                },
            },
        };

        var aluguelDoTomador = Escolha("ContratosDoTomador", "ContratoDoTomador", 240,
            "aluguel-op-contrato", "Aluguel em que você é o tomador");
        aluguelDoTomador.MaxWidth = 520;

        var formularioDoTomador = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 12),
            [AutomationProperties.AutomationIdProperty] = "aluguel-formulario-tomador",
            [DockPanel.DockProperty] = Dock.Top,
            [!Visual.IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("TemContratoDoTomador"),
                    new Binding("FormularioDoTomadorAberto"),
                },
            },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Titulo("Registrar a venda a descoberto ou a recompra"),
                    Linha(
                        Campo("Aluguel do tomador", aluguelDoTomador),
                        Campo("Venda ou recompra",
                            Escolha("TiposDoTomador", "TipoDoTomador", 180,
                                "aluguel-op-tipo", "Venda a descoberto ou recompra"))),
                    Linha(
                        Campo("Data do pregão",
                            CaixaDeTexto("DataDaOperacaoTexto", 110, "dd/mm/aaaa",
                                "aluguel-op-data", "Data do pregão da operação", data: true)),
                        Campo("Quantidade",
                            CaixaDeTexto("QuantidadeDaOperacaoTexto", 100, "Exemplo: 500",
                                "aluguel-op-quantidade", "Quantidade de ações da operação")),
                        Campo("Preço",
                            CaixaDeTexto("PrecoDaOperacaoTexto", 110, "Exemplo: 30,00",
                                "aluguel-op-preco", "Preço por ação da operação"))),
                    Linha(
                        Campo("Custos (opcional)",
                            CaixaDeTexto("CustosDaOperacaoTexto", 110, "Exemplo: 5,00",
                                "aluguel-op-custos", "Corretagem, emolumentos e taxas da operação")),
                        Campo("IRRF da nota (opcional)",
                            CaixaDeTexto("IrrfDaOperacaoTexto", 110, "Exemplo: 0,75",
                                "aluguel-op-irrf", "Imposto retido na fonte que a nota informa"))),
                    Linha(Botao("Registrar a operação do tomador", "secondary",
                        "RegistrarOperacaoCommand", "aluguel-op-registrar")),
                    Nota("ResultadoDaOperacao", "aluguel-op-resultado", avisaLeitor: true),
                    Motivo("aluguel-op-motivo"),
                },
            },
        };

        var avisos = Nota("Avisos", "aluguel-avisos", avisaLeitor: true);
        avisos.Bind(Visual.IsVisibleProperty, new Binding("TemAvisos"));

        var listas = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 12),
            [DockPanel.DockProperty] = Dock.Top,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Titulo("Contratos, operações e resultados"),
                    avisos,
                    Nota("ResultadoDaLista", "aluguel-lista-resultado", avisaLeitor: true),
                    new EstadoVazio
                    {
                        FraseId = "vazio-aluguel",
                        Rotulo = "Registrar o primeiro contrato",
                        AbreId = "aluguel-abrir-novo",
                        FocoId = "aluguel-acao",
                        [!EstadoVazio.FraseProperty] = new Binding("MensagemVazio"),
                        [!Visual.IsVisibleProperty] = new Binding("Vazio"),
                    },
                    Titulo("Contratos registrados", "!Vazio"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("90,*,110"),
                        Margin = new Thickness(12, 0, 12, 4),
                        [!Visual.IsVisibleProperty] = new Binding("!Vazio"),
                        Children =
                        {
                            Coluna("Início", 0),
                            Coluna("Contrato", 1),
                            Coluna("Apagar", 2),
                        },
                    },
                    Tabela("Contratos", "!Vazio", 480,
                        "aluguel-lista-contratos", "Contratos de aluguel registrados",
                        new FuncDataTemplate<AluguelNaListaVM>((_, _) => CriarLinhaDoContrato())),
                    Titulo("Doador: para a declaração", "TemDoador"),
                    Tabela("Doador", "TemDoador", 240,
                        "aluguel-lista-doador", "Remunerações do doador no ano",
                        new FuncDataTemplate<RemuneracaoDoDoadorVM>((_, _) => CriarFraseDoDoador())),
                    Titulo("Resultados do tomador no ano", "TemResultados"),
                    Tabela("Resultados", "TemResultados", 320,
                        "aluguel-lista-resultados", "Resultados do tomador apurados no ano",
                        new FuncDataTemplate<ResultadoDoTomadorVM>((_, _) => CriarLinhaDeResultado())),
                    Titulo("Operações do tomador", "TemOperacoes"),
                    Tabela("Operacoes", "TemOperacoes", 320,
                        "aluguel-lista-operacoes", "Vendas a descoberto e recompras registradas",
                        new FuncDataTemplate<OperacaoDoTomadorVM>((_, _) => CriarLinhaDeOperacao())),
                },
            },
        };

        Content = new ScrollViewer
        {
            Content = new DockPanel
            {
                Margin = new Thickness(24),
                MaxWidth = 1400,
                Children =
                {
                    cabecalho,
                    numeros,
                    explicacao,
                    secoes,
                    formulario,
                    formularioDoTomador,
                    listas,
                },
            },
        };
    }

    /// <summary>
    /// Binds only the card's value. Each caller sets the label afterwards, either as fixed text or
    /// through its own binding.
    /// </summary>
    private static CartaoDeNumero Cartao(string valor, string detalhe, string valorId)
    {
        var cartao = new CartaoDeNumero
        {
            Detalhe = detalhe,
            ValorId = valorId,
        };
        cartao.Bind(CartaoDeNumero.ValorProperty, new Binding(valor));
        return cartao;
    }

    /// <summary>
    /// Visibility is bound only when a path is given. A leading "!", as in "!Vazio", negates a
    /// boolean path, so the same helper can show a title while a list is either filled or empty.
    /// </summary>
    private static TextBlock Titulo(string texto, string? visivel = null)
    {
        var titulo = new TextBlock
        {
            Text = texto,
            Classes = { "section-title" },
        };
        if (visivel is not null)
            titulo.Bind(Visual.IsVisibleProperty, new Binding(visivel));
        return titulo;
    }

    private static TextBlock Coluna(string texto, int coluna) => new TextBlock
    {
        Text = texto,
        Classes = { "coluna" },
        [Grid.ColumnProperty] = coluna,
    };

    /// <summary>
    /// Places the caption above the control. The caption is a separate TextBlock, so screen readers
    /// take the field's name from the NameProperty that Escolha or CaixaDeTexto set on the control.
    /// </summary>
    private static StackPanel Campo(string rotulo, Control controle) => new StackPanel
    {
        Classes = { "campo" },
        Children =
        {
            new TextBlock
            {
                Classes = { "rotulo" },
                Text = rotulo,
            },
            controle,
        },
    };

    /// <summary>
    /// A WrapPanel lets the fields flow onto the next line when the window is narrow, instead of
    /// being clipped.
    /// </summary>
    private static WrapPanel Linha(params Control[] campos)
    {
        var linha = new WrapPanel { Classes = { "linha" } };
        linha.Children.AddRange(campos);
        return linha;
    }

    private static ComboBox Escolha(string itens, string escolhido, double larguraMinima, string id, string nome) => new ComboBox
    {
        MinWidth = larguraMinima,
        [!ItemsControl.ItemsSourceProperty] = new Binding(itens),
        [!SelectingItemsControl.SelectedItemProperty] = new Binding(escolhido),
        [AutomationProperties.AutomationIdProperty] = id,
        [AutomationProperties.NameProperty] = nome,
    };

    private static TextBox CaixaDeTexto(string caminho, double larguraMinima, string dica, string id, string nome, bool data = false)
    {
        var caixa = new TextBox();
        // The MascaraDeData attached property is switched on only for date fields, which callers
        // mark with data: true.
        if (data)
            MascaraDeData.SetLigada(caixa, true);
        caixa.Bind(TextBox.TextProperty, new Binding(caminho));
        caixa.MinWidth = larguraMinima;
        caixa.Watermark = dica;
        AutomationProperties.SetAutomationId(caixa, id);
        AutomationProperties.SetName(caixa, nome);
        return caixa;
    }

    /// <summary>
    /// Every button made here is bound to PodeEscrever. A button cannot be enabled while editing is
    /// blocked, even if its command could run.
    /// </summary>
    private static Button Botao(string texto, string classe, string comando, string id) => new Button
    {
        Content = texto,
        Classes = { classe },
        [!InputElement.IsEnabledProperty] = new Binding("PodeEscrever"),
        [!Button.CommandProperty] = new Binding(comando),
        [AutomationProperties.AutomationIdProperty] = id,
    };

    private static TextBlock Nota(string caminho, string id, bool avisaLeitor)
    {
        var nota = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(caminho),
        };
        AutomationProperties.SetAutomationId(nota, id);
        // With the Polite live setting, screen readers announce changes to this text without
        // interrupting. It is used for results and warnings that appear after a command runs.
        if (avisaLeitor)
            AutomationProperties.SetLiveSetting(nota, AutomationLiveSetting.Polite);
        return nota;
    }

    private static TextBlock Motivo(string id)
    {
        var motivo = Nota("MotivoDaEscrita", id, avisaLeitor: false);
        // Shown only while PodeEscrever is false. That is the same condition that disables every
        // button made by Botao, so the reason appears exactly when the buttons are blocked.
        motivo.Bind(Visual.IsVisibleProperty, new Binding("!PodeEscrever"));
        return motivo;
    }

    /// <summary>
    /// MaxHeight caps each list so a long table scrolls inside itself rather than stretching the
    /// page's outer ScrollViewer.
    /// </summary>
    private static ListBox Tabela(string itens, string visivel, double alturaMaxima, string id, string nome, IDataTemplate modelo)
    {
        var tabela = new ListBox
        {
            Classes = { "tabela" },
            Background = Brushes.Transparent,
            MaxHeight = alturaMaxima,
            [!ItemsControl.ItemsSourceProperty] = new Binding(itens),
            [!Visual.IsVisibleProperty] = new Binding(visivel),
            [AutomationProperties.AutomationIdProperty] = id,
            [AutomationProperties.NameProperty] = nome,
        };
        // Each row's accessible name comes from the item's NomeAcessivel. The fallback is used
        // when that path cannot be resolved on the row's item.
        tabela.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(AutomationProperties.NameProperty, new Binding("NomeAcessivel") { FallbackValue = "" }),
            },
        });
        // The template passed in decides how each item becomes a row. InitializeComponent supplies
        // one per list, matched to that list's item view-model type.
        tabela.ItemTemplate = modelo;
        return tabela;
    }
}
