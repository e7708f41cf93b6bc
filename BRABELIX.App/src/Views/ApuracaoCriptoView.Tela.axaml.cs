/*
 * Builds the monthly crypto assessment screen in code instead of markup. InitializeComponent
 * stacks a header, a period bar, an empty state, a three-card summary, a limit gauge, a per-CPF
 * block and a calculation memory card inside a scroll viewer. Every value, every section's
 * visibility and every command come from bindings by property name against the DataContext, which
 * is never set here. The view only works once it receives an object exposing those names. Small
 * static helpers give fields, warnings, table headers, memory rows and write buttons the same
 * layout, automation ids and enable rules.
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
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ApuracaoCriptoView : UserControl
{
    /// <summary>
    /// The tree is built by the hand-written method below, so the bindings are in place before any
    /// DataContext arrives and resolve when it does.
    /// </summary>
    public ApuracaoCriptoView() => InitializeComponent();

    /// <summary>
    /// The order of the Add calls is the top-to-bottom order on screen. MaxWidth keeps the page
    /// from stretching on wide windows, and the ScrollViewer lets it scroll when it is taller than
    /// the window.
    /// </summary>
    private void InitializeComponent()
    {
        var pagina = new StackPanel
        {
            Margin = new Thickness(24),
            MaxWidth = 1180,
            Spacing = 14
        };

        var cabecalho = new CabecalhoDaTela { Titulo = "Apuração de cripto" };
        cabecalho.Bind(CabecalhoDaTela.SubtituloProperty, new Binding("SubtituloTxt"));
        pagina.Children.Add(cabecalho);

        pagina.Children.Add(CriarFaixaDoPeriodo());
        pagina.Children.Add(CriarEstadoVazio());
        pagina.Children.Add(CriarResumo());
        pagina.Children.Add(CriarTermometro());
        pagina.Children.Add(CriarConsolidadoPorCpf());
        pagina.Children.Add(CriarMemoriaDeCalculo());

        Content = new ScrollViewer { Content = pagina };
    }

    /// <summary>
    /// Groups the inputs that choose what to assess: taxpayer, year, month, month arrows and the
    /// assess button, with a suggestion line above and two warnings below.
    /// </summary>
    private static Border CriarFaixaDoPeriodo()
    {
        var conteudo = new StackPanel { Spacing = 8 };

        conteudo.Children.Add(new TextBlock { Text = "APURAR O MÊS", Classes = { "titulo-ficha" } });

        var sugestao = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
        sugestao.Bind(TextBlock.TextProperty, new Binding("SugestaoDePessoa"));
        // Visibility follows TemSugestaoDePessoa rather than whether the suggestion text is empty.
        sugestao.Bind(Visual.IsVisibleProperty, new Binding("TemSugestaoDePessoa"));
        AutomationProperties.SetAutomationId(sugestao, "cripto-sugestao-pessoa");
        conteudo.Children.Add(sugestao);

        var linha = new WrapPanel { Classes = { "linha" } };

        var pessoa = new ComboBox { MinWidth = 200 };
        pessoa.Bind(ItemsControl.ItemsSourceProperty, new Binding("RotulosDePessoa"));
        // Binding SelectedIndex means the view model receives a position in RotulosDePessoa, not
        // the label text.
        pessoa.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("PessoaEscolhida"));
        AutomationProperties.SetAutomationId(pessoa, "cripto-pessoa");
        AutomationProperties.SetName(pessoa, "Contribuinte da apuração de cripto (o CPF de quem vendeu)");
        linha.Children.Add(CriarCampo("Contribuinte", pessoa));

        var ano = new TextBox { Watermark = "ex.: 2026", Width = 90 };
        // Year and month are plain text boxes, so whatever is typed goes to the view model as
        // text.
        ano.Bind(TextBox.TextProperty, new Binding("Ano"));
        AutomationProperties.SetAutomationId(ano, "cripto-ano");
        AutomationProperties.SetName(ano, "Ano");
        linha.Children.Add(CriarCampo("Ano", ano));

        var mes = new TextBox { Watermark = "ex.: 3", Width = 70 };
        mes.Bind(TextBox.TextProperty, new Binding("Mes"));
        AutomationProperties.SetAutomationId(mes, "cripto-mes");
        AutomationProperties.SetName(mes, "Mês");
        linha.Children.Add(CriarCampo("Mês", mes));

        var setas = new SetasDoMes();
        // The arrows bind to the same Ano and Mes as the text boxes, so both controls work on one
        // shared period.
        setas.Bind(SetasDoMes.AnoProperty, new Binding("Ano"));
        setas.Bind(SetasDoMes.MesProperty, new Binding("Mes"));
        setas.SeletorId = "cripto-competencia";
        linha.Children.Add(setas);

        // IsDefault lets Enter trigger ApurarCommand without clicking.
        var apurar = new Button
        {
            Classes = { "primary" },
            Content = "Apurar o mês",
            IsDefault = true,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        apurar.Bind(Button.CommandProperty, new Binding("ApurarCommand"));
        AutomationProperties.SetAutomationId(apurar, "cripto-apurar");
        linha.Children.Add(apurar);

        conteudo.Children.Add(linha);

        // Each warning stays hidden until its bound string has content; see CriarAviso.
        conteudo.Children.Add(CriarAviso("AvisoSemCustodia", "aviso-sem-custodia"));
        conteudo.Children.Add(CriarAviso("AvisoSemDono", "aviso-cripto-sem-dono"));

        return new Border { Classes = { "faixa-periodo" }, Child = conteudo };
    }

    /// <summary>
    /// Puts the label above the editor; the campo class supplies the spacing through styles.
    /// </summary>
    private static StackPanel CriarCampo(string rotulo, Control editor)
    {
        var campo = new StackPanel { Classes = { "campo" } };
        campo.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = rotulo });
        campo.Children.Add(editor);
        return campo;
    }

    /// <summary>
    /// One property drives both the text and the visibility. Null or "" hides the block, and any
    /// text shows it. The Polite live setting lets screen readers announce a new warning without
    /// interrupting.
    /// </summary>
    private static TextBlock CriarAviso(string propriedade, string id)
    {
        var aviso = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        aviso.Bind(TextBlock.TextProperty, new Binding(propriedade));
        aviso.Bind(Visual.IsVisibleProperty, new Binding(propriedade) { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(aviso, id);
        AutomationProperties.SetLiveSetting(aviso, AutomationLiveSetting.Polite);
        return aviso;
    }

    /// <summary>
    /// Shown only while SemAlienacao is true; its sentence comes from MensagemVazio.
    /// </summary>
    private static EstadoVazio CriarEstadoVazio()
    {
        var vazio = new EstadoVazio();
        vazio.Bind(EstadoVazio.FraseProperty, new Binding("MensagemVazio"));
        vazio.FraseId = "vazio-cripto";
        vazio.Bind(Visual.IsVisibleProperty, new Binding("SemAlienacao"));
        return vazio;
    }

    /// <summary>
    /// Three equal columns of KPI cards, all hidden until TemApuracao is true.
    /// </summary>
    private static UniformGrid CriarResumo()
    {
        var resumo = new UniformGrid { Columns = 3 };
        resumo.Bind(Visual.IsVisibleProperty, new Binding("TemApuracao"));
        AutomationProperties.SetAutomationId(resumo, "cripto-resumo");

        var ganho = new CartaoDeNumero { Rotulo = "GANHO DO MÊS" };
        ganho.Bind(CartaoDeNumero.ValorProperty, new Binding("GanhoTotalFmt"));
        ganho.ValorId = "cripto-kpi-ganho";
        resumo.Children.Add(ganho);

        var imposto = new CartaoDeNumero { Rotulo = "IMPOSTO APURADO" };
        imposto.Bind(CartaoDeNumero.ValorProperty, new Binding("ImpostoTotalFmt"));
        imposto.ValorId = "cripto-kpi-imposto";
        resumo.Children.Add(imposto);

        var darf = new CartaoDeNumero();
        // The destaque class sets the DARF card apart from the other two. It is the only card with
        // a detail line, which shows the due date text.
        darf.Classes.Set("destaque", true);
        darf.Rotulo = "DARF 4600 DO MÊS";
        darf.Bind(CartaoDeNumero.ValorProperty, new Binding("DarfFmt"));
        darf.Bind(CartaoDeNumero.DetalheProperty, new Binding("VencimentoTxt"));
        darf.ValorId = "cripto-kpi-darf";
        resumo.Children.Add(darf);

        return resumo;
    }

    /// <summary>
    /// Gauge of monthly sales against the exemption limit, shown only when TemTermometro is true.
    /// </summary>
    private static Border CriarTermometro()
    {
        var conteudo = new StackPanel { Spacing = 6 };

        conteudo.Children.Add(new TextBlock
        {
            Text = "LIMITE DA ISENÇÃO NA CUSTÓDIA NACIONAL (R$ 35.000 EM VENDAS NO MÊS)",
            Classes = { "titulo-ficha" }
        });

        var trilho = new TrilhoProporcional();
        // Both bars get the same FracaoDoLimite. Which one appears, and in which brush, depends on
        // DentroDoLimite and PassouDoLimite.
        trilho.Children.Add(CriarBarra("SuccessBrush", "DentroDoLimite"));
        trilho.Children.Add(CriarBarra("WarningBrush", "PassouDoLimite"));

        // With a height of 14 and a corner radius of 7, the track is a pill. ClipToBounds trims
        // the bar inside it to the same rounded ends.
        var fundo = new Border
        {
            Height = 14,
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true,
            Child = trilho
        };
        // A resource observable instead of a fixed brush lets the track follow theme resource
        // changes.
        fundo.Bind(Border.BackgroundProperty, fundo.GetResourceObservable("Neutral200Brush"));
        conteudo.Children.Add(fundo);

        var texto = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
        texto.Bind(TextBlock.TextProperty, new Binding("TermometroTxt"));
        AutomationProperties.SetAutomationId(texto, "cripto-termometro-texto");
        conteudo.Children.Add(texto);

        var faixa = new Border { Classes = { "faixa-periodo" }, Child = conteudo };
        faixa.Bind(Visual.IsVisibleProperty, new Binding("TemTermometro"));
        AutomationProperties.SetAutomationId(faixa, "cripto-termometro");
        return faixa;
    }

    /// <summary>
    /// Builds one gauge bar: the pincel resource key gives its colour, the visivel property toggles
    /// it, and TrilhoProporcional.Fracao sizes it.
    /// </summary>
    private static Border CriarBarra(string pincel, string visivel)
    {
        var barra = new Border();
        barra.Bind(Border.BackgroundProperty, barra.GetResourceObservable(pincel));
        barra.Bind(Visual.IsVisibleProperty, new Binding(visivel));
        barra.Bind(TrilhoProporcional.FracaoProperty, new Binding("FracaoDoLimite"));
        return barra;
    }

    /// <summary>
    /// An instance method, unlike most builders here, because its item template lambda calls an
    /// instance builder.
    /// </summary>
    private Border CriarConsolidadoPorCpf()
    {
        var conteudo = new StackPanel { Spacing = 8 };

        conteudo.Children.Add(new TextBlock { Text = "Consolidado por CPF", Classes = { "h3" } });

        var aviso = new TextBlock { TextWrapping = TextWrapping.Wrap };
        aviso.Bind(TextBlock.TextProperty, new Binding("AvisoPorCpf"));
        AutomationProperties.SetAutomationId(aviso, "cripto-por-cpf-aviso");
        AutomationProperties.SetLiveSetting(aviso, AutomationLiveSetting.Polite);
        conteudo.Children.Add(aviso);

        // The template ignores its parameters and builds a fresh control for each
        // BlocoCriptoDoCpf. That control's content therefore comes from bindings against the item
        // as DataContext.
        var blocos = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<BlocoCriptoDoCpf>((_, _) => BuildPosicaoCriptoPorCpf())
        };
        blocos.Bind(ItemsControl.ItemsSourceProperty, new Binding("PorCpf"));
        conteudo.Children.Add(blocos);

        var cartao = new Border { Classes = { "card" }, Child = conteudo };
        // The whole per-CPF card appears only when EhPorCpf is true.
        cartao.Bind(Visual.IsVisibleProperty, new Binding("EhPorCpf"));
        AutomationProperties.SetAutomationId(cartao, "cripto-por-cpf");
        return cartao;
    }

    /// <summary>
    /// Calculation memory card: status pill, per-custody table, totals, write actions and their
    /// feedback. It is hidden until TemApuracao is true.
    /// </summary>
    private Border CriarMemoriaDeCalculo()
    {
        var conteudo = new StackPanel { Spacing = 0 };

        var topo = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var titulo = new StackPanel { Spacing = 2 };
        Grid.SetColumn(titulo, 0);
        titulo.Children.Add(new TextBlock { Text = "Memória de cálculo por custódia", Classes = { "h3" } });
        topo.Children.Add(titulo);

        var situacao = new TextBlock();
        situacao.Bind(TextBlock.TextProperty, new Binding("PilulaTxt"));
        AutomationProperties.SetAutomationId(situacao, "cripto-situacao");
        AutomationProperties.SetLiveSetting(situacao, AutomationLiveSetting.Polite);

        var pilula = new Border { Classes = { "pilula" }, Child = situacao };
        Grid.SetColumn(pilula, 1);
        // The two classes come from separate booleans, so styles can colour the pill for "pay" or
        // "exempt" states independently.
        pilula.BindClass("recolher", new Binding("SituacaoRecolher"), null);
        pilula.BindClass("isento", new Binding("SituacaoIsento"), null);
        pilula.Bind(Visual.IsVisibleProperty, new Binding("TemApuracao"));
        topo.Children.Add(pilula);
        conteudo.Children.Add(topo);

        var colunas = new Grid
        {
            Classes = { "cabecalho-tabela" },
            ColumnDefinitions = new ColumnDefinitions("140,*,110,110,110,100")
        };
        DockPanel.SetDock(colunas, Dock.Top);
        AutomationProperties.SetAutomationId(colunas, "linhas-cripto-cabecalho");
        colunas.Children.Add(CriarColuna("Custódia", 0, false));
        colunas.Children.Add(CriarColuna("Regime", 1, false));
        colunas.Children.Add(CriarColuna("Volume", 2, true));
        colunas.Children.Add(CriarColuna("Ganho", 3, true));
        colunas.Children.Add(CriarColuna("Imposto", 4, true));
        var colunaSituacao = CriarColuna("Situação", 5, false);
        // The extra left margin separates the status header from the right-aligned numbers before
        // it.
        colunaSituacao.Margin = new Thickness(12, 0, 0, 0);
        colunas.Children.Add(colunaSituacao);
        conteudo.Children.Add(colunas);

        var linhas = new ListBox
        {
            Classes = { "tabela" },
            Background = Brushes.Transparent,
            ItemTemplate = new FuncDataTemplate<LinhaCriptoVM>((_, _) => CriarLinhaCripto())
        };
        linhas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Linhas"));
        AutomationProperties.SetAutomationId(linhas, "linhas-cripto");
        AutomationProperties.SetName(linhas, "Apuração de cripto por custódia");
        // Sets each ListBoxItem's accessible name from its row's NomeAcessivel. FallbackValue ""
        // keeps the name empty when the row has no such value.
        var estiloDoItem = new Style(x => x.OfType<ListBoxItem>());
        estiloDoItem.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding("NomeAcessivel") { FallbackValue = "" }));
        linhas.Styles.Add(estiloDoItem);
        conteudo.Children.Add(linhas);

        // The blank operator keeps the first memory line's columns aligned with the "=" result
        // line below it.
        conteudo.Children.Add(CriarLinhaDeMemoria("linha-memoria", " ", "Ganho total", "GanhoTotalFmt", "cripto-ganho-total"));
        conteudo.Children.Add(CriarLinhaDeMemoria("total-memoria", "=", "Imposto", "ImpostoTotalFmt", "cripto-imposto-total"));

        conteudo.Children.Add(CriarPeDaFicha());

        var motivo = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        motivo.Bind(TextBlock.TextProperty, new Binding("MotivoDaEscrita"));
        // Visible only when MotivoDaEscrita has text, which lets the reason for locked write
        // buttons appear and disappear with its value.
        motivo.Bind(Visual.IsVisibleProperty, new Binding("MotivoDaEscrita") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(motivo, "cripto-motivo-escrita");
        AutomationProperties.SetName(motivo, "Por que os botões de gravar estão travados");
        conteudo.Children.Add(motivo);

        var resultado = new TextBlock();
        resultado.Bind(TextBlock.TextProperty, new Binding("ResultadoGravar"));
        // Unlike the warnings, this feedback line's visibility follows its own flag,
        // TemResultadoGravar.
        resultado.Bind(Visual.IsVisibleProperty, new Binding("TemResultadoGravar"));
        resultado.Classes.Add("muted");
        resultado.TextWrapping = TextWrapping.Wrap;
        resultado.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetAutomationId(resultado, "cripto-resultado-gravar");
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
        conteudo.Children.Add(resultado);

        var pagar = new Button { Classes = { "link" }, Content = "Pagar este DARF" };
        pagar.Bind(Button.CommandProperty, new Binding("PagarEsteDarfCommand"));
        // The link that opens the DARF for payment is shown only when TemDarfParaPagar is true.
        pagar.Bind(Visual.IsVisibleProperty, new Binding("TemDarfParaPagar"));
        pagar.HorizontalAlignment = HorizontalAlignment.Left;
        pagar.Padding = new Thickness(0, 2, 0, 2);
        AutomationProperties.SetAutomationId(pagar, "cripto-pagar-darf");
        AutomationProperties.SetName(pagar, "Abrir a tela de DARFs neste DARF, para registrar o pagamento");
        conteudo.Children.Add(pagar);

        var cartao = new Border { Classes = { "card" }, Child = conteudo };
        cartao.Bind(Visual.IsVisibleProperty, new Binding("TemApuracao"));
        return cartao;
    }

    /// <summary>
    /// Places a header text in the given grid column; aDireita right-aligns the numeric headers
    /// (Volume, Ganho, Imposto).
    /// </summary>
    private static TextBlock CriarColuna(string texto, int coluna, bool aDireita)
    {
        var cabecalho = new TextBlock { Text = texto, Classes = { "coluna" } };
        Grid.SetColumn(cabecalho, coluna);
        if (aDireita)
            cabecalho.TextAlignment = TextAlignment.Right;
        return cabecalho;
    }

    private static Border CriarLinhaDeMemoria(string classe, string operador, string descricao, string propriedade, string id)
    {
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        grade.Children.Add(new TextBlock { Classes = { "operador" }, Text = operador });

        var rotulo = new TextBlock { Text = descricao };
        Grid.SetColumn(rotulo, 1);
        grade.Children.Add(rotulo);

        var valor = new TextBlock { Classes = { "valor-memoria" } };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding(propriedade));
        AutomationProperties.SetAutomationId(valor, id);
        grade.Children.Add(valor);

        return new Border { Classes = { classe }, Child = grade };
    }

    /// <summary>
    /// The three write buttons wrap on the left, and the delete button with its confirmation
    /// question sits in the right column.
    /// </summary>
    private static Border CriarPeDaFicha()
    {
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var botoes = new WrapPanel { Classes = { "linha" } };
        Grid.SetColumn(botoes, 0);
        botoes.Children.Add(CriarBotaoDeEscrita("secondary", "Gravar e preparar o DARF", "GravarEPrepararDarfCommand",
            "cripto-gravar-e-darf", "Gravar a apuração de cripto e preparar o DARF do valor calculado"));
        botoes.Children.Add(CriarBotaoDeEscrita("outline", "Gravar apuração", "GravarCommand",
            "cripto-gravar", "Gravar a apuração de cripto do mês"));
        botoes.Children.Add(CriarBotaoDeEscrita("outline", "Preparar DARF", "GerarDarfCommand",
            "cripto-gerar-darf", "Preparar o DARF 4600 do valor calculado pelo BRABELIX (quem emite é o Sicalc Web)"));
        grade.Children.Add(botoes);

        var apagar = new BotaoComPergunta
        {
            VerticalAlignment = VerticalAlignment.Top,
            ClasseDoBotao = "secondary",
            Rotulo = "Apagar apuração gravada"
        };
        Grid.SetColumn(apagar, 1);
        apagar.Bind(BotaoComPergunta.CommandProperty, new Binding("ApagarGravadaCommand"));
        apagar.BotaoId = "cripto-apagar-gravada";
        apagar.NomeAcessivel = "Apagar a apuração de cripto gravada deste mês (e o DARF não pago)";
        apagar.Pergunta = "Apagar a apuração gravada?";
        apagar.RotuloDoSim = "Sim, apagar";
        // Delete is enabled only when writing is allowed and a saved assessment exists for the
        // month. For example, PodeEscrever true with TemGravadaNoMes false leaves it disabled.
        apagar.Bind(InputElement.IsEnabledProperty, Ambos("PodeEscrever", "TemGravadaNoMes"));
        grade.Children.Add(apagar);

        return new Border { Classes = { "pe-da-ficha" }, Child = grade };
    }

    /// <summary>
    /// Each write button runs the named command, and its IsEnabled requires both PodeEscrever and
    /// TemApuracao.
    /// </summary>
    private static Button CriarBotaoDeEscrita(string classe, string texto, string comando, string id, string nome)
    {
        var botao = new Button { Classes = { classe }, Content = texto };
        botao.Bind(Button.CommandProperty, new Binding(comando));
        AutomationProperties.SetAutomationId(botao, id);
        AutomationProperties.SetName(botao, nome);
        botao.Bind(InputElement.IsEnabledProperty, Ambos("PodeEscrever", "TemApuracao"));
        return botao;
    }

    /// <summary>
    /// BoolConverters.And yields true only when both bound values are true. True and false gives
    /// false, so the bound control is disabled.
    /// </summary>
    private static MultiBinding Ambos(string primeira, string segunda) => new MultiBinding
    {
        Converter = BoolConverters.And,
        Bindings = { new Binding(primeira), new Binding(segunda) }
    };
}
