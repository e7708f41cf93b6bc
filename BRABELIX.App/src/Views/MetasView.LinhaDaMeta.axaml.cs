/*
 * Sets up the Metas screen so ESC closes the «Nova meta» form, and builds the card control for one
 * goal in the list. The card's own bindings read from the goal item that is its DataContext. Its
 * buttons instead reach the screen's view model through the DaTela helper, passing the goal item
 * as the command parameter. The card has a four-column grid: row 0 holds the name, progress,
 * percentage and targets, row 1 holds the proportional bar, and row 2 holds a body panel with the
 * status, notices, allocations and an expandable detail sheet.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class MetasView : UserControl
{
    /// <summary>Liga o ESC (chamado pelo construtor).</summary>
    private void LigarTeclado()
    {
        // ESC fecha o modal aberto. Tratado na View porque não mora na árvore
        // visual do controle com o foco, como o de Aplicações.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Registered for the bubbling phase, so an ESC pressed while focus is in any child of the view
    /// still reaches here, unless a child marks it handled first.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Any other key passes through untouched, leaving e.Handled false so ancestors can still
        // see it.
        if (e.Key != Key.Escape) return;
        // Before the view model is assigned, or with a different one, ESC does nothing.
        if (DataContext is not MetasViewModel vm) return;

        // The form «Nova meta» is the one panel of this screen that opens and closes. Marking the
        // event handled stops it from bubbling further.
        if (vm.FormularioNovaAberto) { vm.FormularioNovaAberto = false; e.Handled = true; }
    }

    // Linha de uma meta na lista: nome, barra do que foi posto e do que rendeu,
    // situação, aviso de reserva, aplicações alocadas e detalhes sob demanda.
    private Control MontarLinhaDaMeta()
    {
        // Inside a row, a plain Binding resolves against the goal item. This helper instead climbs
        // to the nearest UserControl ancestor and reads its DataContext. For example,
        // DaTela("PodeEscrever") becomes the path "DataContext.PodeEscrever" on the screen's view
        // model.
        static Binding DaTela(string caminho) => new("DataContext." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };

        // Builds a footnote-styled text bound to a path on the goal item and tags it for
        // automation. It wraps unless quebra is false, which is used for the composition line and
        // the right-aligned nominal target.
        static TextBlock Nota(string caminho, string automationId, bool quebra = true)
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding(caminho));
            texto.Classes.Add("footnote");
            if (quebra) texto.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(texto, automationId);
            return texto;
        }

        // Builds a fixed-text label for column 0 of the detail sheet at the given row, so each
        // sheet row pairs it with a Nota placed in column 1.
        static TextBlock Rotulo(string texto, int linha)
        {
            var rotulo = new TextBlock { Text = texto };
            Grid.SetRow(rotulo, linha);
            Grid.SetColumn(rotulo, 0);
            rotulo.Classes.Add("rotulo");
            return rotulo;
        }

        // The bottom margin of 6 spaces consecutive cards in the list. The card Border is what the
        // method returns.
        var cartao = new Border { Margin = new Thickness(0, 0, 0, 6) };
        cartao.Classes.Add("card");

        // Column 0 takes the remaining width for the name. The three Auto columns size to the
        // progress, percentage and target texts placed in row 0 further down.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        cartao.Child = grade;

        var nome = new TextBlock { FontWeight = FontWeight.Bold };
        Grid.SetRow(nome, 0);
        Grid.SetColumn(nome, 0);
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        AutomationProperties.SetAutomationId(nome, "meta-linha-nome");
        grade.Children.Add(nome);

        // The grey track of the bar. ClipToBounds with the corner radius keeps the coloured
        // segments inside the rounded shape.
        var barra = new Border
        {
            Height = 16,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Margin = new Thickness(0, 6, 0, 6),
        };
        Grid.SetRow(barra, 1);
        Grid.SetColumn(barra, 0);
        // Spanning all four columns makes the bar as wide as the whole card, not just the name
        // column.
        Grid.SetColumnSpan(barra, 4);
        // GetResourceObservable keeps the brush bound to the resource, so a change to the
        // resource's value is picked up without rebuilding the row.
        barra.Bind(Border.BackgroundProperty, barra.GetResourceObservable("Neutral200Brush"));
        AutomationProperties.SetAutomationId(barra, "meta-linha-barra");
        // A TextBlock capped at 360 wide is used as the tooltip, instead of a plain string, so the
        // long legend wraps.
        var legenda = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            Text = "Na barra de cada meta: verde escuro é o que você pôs; verde claro, o que rendeu; o traço vermelho marca o alvo original.",
        };
        AutomationProperties.SetAutomationId(legenda, "metas-legenda");
        ToolTip.SetTip(barra, legenda);
        grade.Children.Add(barra);

        var trilho = new TrilhoProporcional();
        barra.Child = trilho;

        // The "posted" segment. It is added first, so the earnings segment and the target mark are
        // drawn over it where they overlap.
        var posto = new Border();
        posto.Bind(Border.BackgroundProperty, posto.GetResourceObservable("SuccessBrush"));
        posto.Bind(TrilhoProporcional.FracaoProperty, new Binding("FracaoPosto"));
        AutomationProperties.SetAutomationId(posto, "meta-barra-posto");
        trilho.Children.Add(posto);

        var rendeu = new Border();
        rendeu.Bind(Border.BackgroundProperty, rendeu.GetResourceObservable("SuccessLightBrush"));
        // The earnings segment takes its start from the same FracaoPosto value as the width of the
        // posted segment, so it begins where that segment ends. For example, with FracaoPosto 0.4
        // and FracaoRendeu 0.1 it runs from 40% to 50% of the bar.
        rendeu.Bind(TrilhoProporcional.InicioProperty, new Binding("FracaoPosto"));
        rendeu.Bind(TrilhoProporcional.FracaoProperty, new Binding("FracaoRendeu"));
        AutomationProperties.SetAutomationId(rendeu, "meta-barra-rendeu");
        trilho.Children.Add(rendeu);

        // Unlike the two segments, the mark has no Fracao binding. Its width stays fixed at 2 and
        // only its position comes from FracaoAlvoOriginal.
        var marcaOriginal = new Border { Width = 2 };
        marcaOriginal.Bind(Border.BackgroundProperty, marcaOriginal.GetResourceObservable("DangerBrush"));
        marcaOriginal.Bind(TrilhoProporcional.InicioProperty, new Binding("FracaoAlvoOriginal"));
        marcaOriginal.Bind(Visual.IsVisibleProperty, new Binding("TemMarcaDoOriginal"));
        AutomationProperties.SetAutomationId(marcaOriginal, "meta-barra-marca-original");
        trilho.Children.Add(marcaOriginal);

        var corpo = new StackPanel { Spacing = 2 };
        Grid.SetRow(corpo, 2);
        Grid.SetColumn(corpo, 0);
        Grid.SetColumnSpan(corpo, 4);
        grade.Children.Add(corpo);

        var linhaSituacao = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // ObjectConverters.IsNotNull hides the whole status line, status and plan together, while
        // the goal has no Plano.
        linhaSituacao.Bind(Visual.IsVisibleProperty, new Binding("Plano") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull });
        corpo.Children.Add(linhaSituacao);

        var situacao = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(situacao, 0);
        situacao.Bind(TextBlock.TextProperty, new Binding("SituacaoFmt"));
        situacao.Bind(Visual.IsVisibleProperty, new Binding("TemSituacao"));
        // BindClass adds the "atrasada" or "emdia" style class while the matching flag is true and
        // removes it when the flag turns false.
        situacao.BindClass("atrasada", new Binding("EstaAtrasada"), null);
        situacao.BindClass("emdia", new Binding("EstaEmDia"), null);
        AutomationProperties.SetAutomationId(situacao, "meta-linha-situacao");
        linhaSituacao.Children.Add(situacao);

        var plano = Nota("PlanoFmt", "meta-linha-plano");
        Grid.SetColumn(plano, 1);
        linhaSituacao.Children.Add(plano);

        var disponivel = Nota("DisponivelTxt", "meta-linha-disponivel");
        disponivel.Bind(Visual.IsVisibleProperty, new Binding("TemDisponivel"));
        corpo.Children.Add(disponivel);

        var cobertura = Nota("CoberturaTxt", "meta-linha-cobertura");
        cobertura.Bind(Visual.IsVisibleProperty, new Binding("TemCobertura"));
        corpo.Children.Add(cobertura);

        // The reserve notice is a nested card inside the body. It is shown only when
        // TemAvisoDaReserva is true and offers its two buttons.
        var avisoReserva = new Border { Padding = new Thickness(10, 6, 10, 6) };
        avisoReserva.Classes.Add("card");
        avisoReserva.Bind(Visual.IsVisibleProperty, new Binding("TemAvisoDaReserva"));
        AutomationProperties.SetAutomationId(avisoReserva, "meta-linha-reserva-aviso");
        corpo.Children.Add(avisoReserva);

        var conteudoAviso = new StackPanel { Spacing = 4 };
        avisoReserva.Child = conteudoAviso;

        var textoAviso = new TextBlock { TextWrapping = TextWrapping.Wrap };
        textoAviso.Bind(TextBlock.TextProperty, new Binding("AvisoDaReservaTxt"));
        AutomationProperties.SetAutomationId(textoAviso, "meta-linha-reserva-aviso-texto");
        // Polite live setting lets screen readers announce a changed notice text once the current
        // speech ends, without cutting it off.
        AutomationProperties.SetLiveSetting(textoAviso, AutomationLiveSetting.Polite);
        conteudoAviso.Children.Add(textoAviso);

        var botoesAviso = new WrapPanel();
        botoesAviso.Classes.Add("linha");
        conteudoAviso.Children.Add(botoesAviso);

        var usarNovoAlvo = new Button { Content = "Usar o novo alvo" };
        usarNovoAlvo.Classes.Add("secondary");
        // Both reserve buttons are enabled from the screen's PodeEscrever flag. Their commands
        // also live on the screen's view model, not on the goal item.
        usarNovoAlvo.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
        usarNovoAlvo.Bind(Button.CommandProperty, DaTela("AceitarNovaReservaCommand"));
        // An empty Binding passes the row's own DataContext, so the command knows which goal's
        // reserve to update.
        usarNovoAlvo.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(usarNovoAlvo, "Troca o alvo desta reserva pelo valor da conta de hoje");
        AutomationProperties.SetAutomationId(usarNovoAlvo, "meta-reserva-aceitar");
        AutomationProperties.SetName(usarNovoAlvo, "Usar o novo alvo da reserva");
        botoesAviso.Children.Add(usarNovoAlvo);

        var manterAlvo = new Button { Content = "Manter o alvo" };
        manterAlvo.Classes.Add("muted");
        manterAlvo.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
        manterAlvo.Bind(Button.CommandProperty, DaTela("ManterReservaCommand"));
        manterAlvo.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(manterAlvo, "Fica com o alvo de hoje; o aviso volta só se a conta mudar mais de 10%");
        AutomationProperties.SetAutomationId(manterAlvo, "meta-reserva-manter");
        AutomationProperties.SetName(manterAlvo, "Manter o alvo da reserva");
        botoesAviso.Children.Add(manterAlvo);

        // The expanded or collapsed state lives only in this toggle, one per card. Nothing in the
        // view model records it.
        var detalhesDaMeta = new ToggleButton
        {
            Name = "DetalhesDaMeta",
            Content = "Detalhes",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        detalhesDaMeta.Classes.Add("detalhe");
        AutomationProperties.SetAutomationId(detalhesDaMeta, "meta-linha-detalhes");
        AutomationProperties.SetName(detalhesDaMeta, "Mostrar os detalhes desta meta");
        corpo.Children.Add(detalhesDaMeta);

        // The allocations section has its own MostraAlocadas flag and shows regardless of the
        // Detalhes toggle.
        var alocadas = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 4) };
        alocadas.Bind(Visual.IsVisibleProperty, new Binding("MostraAlocadas"));
        AutomationProperties.SetAutomationId(alocadas, "meta-alocadas-secao");
        corpo.Children.Add(alocadas);

        var tituloAlocadas = new TextBlock { Text = "O que está nesta meta", FontWeight = FontWeight.SemiBold };
        AutomationProperties.SetAutomationId(tituloAlocadas, "meta-alocadas-titulo");
        alocadas.Children.Add(tituloAlocadas);

        // Within the section, either this hint (NadaAlocado) or the list plus its total
        // (TemAlocadas) is shown. Each is driven by its own flag.
        var nadaAlocado = new TextBlock
        {
            Text = "Nada alocado ainda. Selecione a meta e use «Alocar dinheiro» para separar uma aplicação para ela.",
            TextWrapping = TextWrapping.Wrap,
        };
        nadaAlocado.Classes.Add("muted");
        nadaAlocado.Bind(Visual.IsVisibleProperty, new Binding("NadaAlocado"));
        AutomationProperties.SetAutomationId(nadaAlocado, "meta-alocadas-nada");
        alocadas.Children.Add(nadaAlocado);

        // Each entry of the goal's Alocadas collection is rendered with the template from
        // CriarModeloAplicacaoAlocada.
        var listaAlocadas = new ItemsControl
        {
            ItemTemplate = CriarModeloAplicacaoAlocada(),
        };
        listaAlocadas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Alocadas"));
        listaAlocadas.Bind(Visual.IsVisibleProperty, new Binding("TemAlocadas"));
        AutomationProperties.SetAutomationId(listaAlocadas, "meta-alocadas-lista");
        AutomationProperties.SetName(listaAlocadas, "Aplicações alocadas nesta meta");
        alocadas.Children.Add(listaAlocadas);

        var totalAlocado = new TextBlock { FontWeight = FontWeight.SemiBold };
        totalAlocado.Bind(TextBlock.TextProperty, new Binding("AlocadoTotalFmt"));
        totalAlocado.Bind(Visual.IsVisibleProperty, new Binding("TemAlocadas"));
        AutomationProperties.SetAutomationId(totalAlocado, "meta-alocadas-total");
        alocadas.Children.Add(totalAlocado);

        var detalhes = new StackPanel { Spacing = 2 };
        // Source points the binding at the toggle itself instead of the goal item, so checking
        // Detalhes shows this panel and unchecking hides it.
        detalhes.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = detalhesDaMeta });
        corpo.Children.Add(detalhes);

        // The fixed 190-wide label column lines up the four labels across every card. Longer
        // labels must wrap inside it.
        var ficha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("190,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
        };
        AutomationProperties.SetAutomationId(ficha, "meta-linha-ficha");
        detalhes.Children.Add(ficha);

        ficha.Children.Add(Rotulo("Tipo", 0));
        var tipo = Nota("TipoDaMetaTxt", "meta-linha-tipo");
        Grid.SetRow(tipo, 0);
        Grid.SetColumn(tipo, 1);
        ficha.Children.Add(tipo);

        ficha.Children.Add(Rotulo("Prazo", 1));
        var horizonte = Nota("HorizonteFmt", "meta-linha-horizonte");
        Grid.SetRow(horizonte, 1);
        Grid.SetColumn(horizonte, 1);
        ficha.Children.Add(horizonte);

        ficha.Children.Add(Rotulo("Correção do alvo", 2));
        var correcao = Nota("CorrecaoTxt", "meta-linha-correcao");
        Grid.SetRow(correcao, 2);
        Grid.SetColumn(correcao, 1);
        ficha.Children.Add(correcao);

        // This label is the longest one, so wrapping is switched on for it alone to fit the 190
        // column.
        var rotuloModo = Rotulo("Como acompanha o dinheiro", 3);
        rotuloModo.TextWrapping = TextWrapping.Wrap;
        ficha.Children.Add(rotuloModo);
        var modo = Nota("ModoTxt", "meta-linha-modo");
        Grid.SetRow(modo, 3);
        Grid.SetColumn(modo, 1);
        ficha.Children.Add(modo);

        // These two notes sit below the sheet, spanning the panel width instead of the label-value
        // grid.
        detalhes.Children.Add(Nota("Consequencia", "meta-linha-consequencia"));
        detalhes.Children.Add(Nota("ComposicaoFmt", "meta-linha-composicao", quebra: false));

        var notaCorrecao = Nota("NotaDaCorrecao", "meta-linha-nota-correcao");
        notaCorrecao.Bind(Visual.IsVisibleProperty, new Binding("TemNotaDaCorrecao"));
        detalhes.Children.Add(notaCorrecao);

        // Row 0's remaining cells are filled last. Grid placement comes from the attached row and
        // column, not from the order children are added. The left margin of 12 separates these
        // cells from one another.
        var progresso = new TextBlock { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetRow(progresso, 0);
        Grid.SetColumn(progresso, 1);
        progresso.Bind(TextBlock.TextProperty, new Binding("ProgressoFmt"));
        AutomationProperties.SetAutomationId(progresso, "meta-linha-progresso");
        grade.Children.Add(progresso);

        var percentual = new TextBlock { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetRow(percentual, 0);
        Grid.SetColumn(percentual, 2);
        percentual.Bind(TextBlock.TextProperty, new Binding("PercentualFmt"));
        percentual.Classes.Add("muted");
        AutomationProperties.SetAutomationId(percentual, "meta-linha-percentual");
        grade.Children.Add(percentual);

        // Right-aligned stack so the corrected target and, below it, the nominal target line up at
        // the card's right edge.
        var alvos = new StackPanel { Margin = new Thickness(12, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(alvos, 0);
        Grid.SetColumn(alvos, 3);
        grade.Children.Add(alvos);

        var alvo = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        alvo.Bind(TextBlock.TextProperty, new Binding("AlvoCorrigidoFmt"));
        AutomationProperties.SetAutomationId(alvo, "meta-linha-alvo");
        alvos.Children.Add(alvo);

        var alvoNominal = Nota("AlvoNominalFmt", "meta-linha-alvo-nominal", quebra: false);
        alvoNominal.HorizontalAlignment = HorizontalAlignment.Right;
        // The nominal figure is hidden unless MostraNominal is true, leaving only the corrected
        // target visible.
        alvoNominal.Bind(Visual.IsVisibleProperty, new Binding("MostraNominal"));
        alvos.Children.Add(alvoNominal);

        // The returned card is the only root. Everything else hangs from it through grade.
        return cartao;
    }
}
