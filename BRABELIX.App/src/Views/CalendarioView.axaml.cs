/*
 * Builds the forecast calendar screen in code: MontarLayout first registers local styles on the
 * control and then assigns a scrollable tree as its Content, while ItemDaLegenda supplies the
 * colour-key swatches. Every changing value arrives through bindings by property name against the
 * DataContext, and MontarLayout stores nothing in fields. Paired visibility flags such as
 * VisaoMensal/VisaoAnual and SemDiaAberto/TemDiaAberto switch between the month grid with its side
 * panel, the year of month cards, and the hint or open-day contents. Day cells, weekday names,
 * month cards and side-panel rows come from factory methods handed to item templates, and they get
 * their look through the class names these styles select.
 */
namespace BRABELIX.App.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BRABELIX.App.ViewModels;

/// <summary>
/// O calendário da previsão: a grade do mês (ou o ano, mês a mês) com o
/// saldo projetado de cada dia e, por cima, os compromissos. Clicar num dia
/// expande, ali mesmo, quais compromissos caem nele e o que já foi
/// registrado nele.
/// </summary>
public partial class CalendarioView : UserControl
{
    /// <summary>
    /// Works in two phases: first the styles, then Content. Styles held by this control reach every
    /// descendant, including controls that templates create later, so a class name set inside a
    /// factory method picks up the look defined here. Each brush comes through a
    /// DynamicResourceExtension, so it is looked up by key in the resources and follows any change
    /// to that resource, such as a theme switch. Within this collection a later style beats an
    /// earlier one for the same property, and several pairs below depend on that order.
    /// </summary>
    private void MontarLayout()
    {
        // The three TextBlock classes set only the foreground. Because the styles apply in order,
        // a TextBlock with Classes "quieto neg" ends up with DangerDeepBrush, since "neg" is added
        // after "quieto".
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("destaque"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary")) },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("quieto"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Neutral600Brush")) },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("neg"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerDeepBrush")) },
        });
        // This is the base frame of a day cell: a 1px border in the Stroke brush. It sets no
        // background, so the "fora" and "fx-" classes below can add one without clashing.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cel"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Stroke")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });
        // This style comes after "cel" and sets the same two properties, so a Border with "cel
        // hoje" gets the Navy700 brush at 2px. The thicker border also shrinks the child's area by
        // one extra pixel on each side.
        Styles.Add(new Style(x => x.OfType<Border>().Class("hoje"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Navy700Brush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
            },
        });
        // This sets only the background, and it is added before the "fx-" styles. A Border that
        // carries both "fora" and "fx-despesa" therefore shows the despesa brush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("fora"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CalendarioForaBrush")) },
        });
        // These four keys are the same ones passed to ItemDaLegenda further down, so each legend
        // swatch matches the cell colour it explains. Order decides overlaps: a Border with
        // "fx-despesa fx-vencida" shows the vencida brush, and adding "fx-realizada" makes the
        // realizada brush win over both.
        Styles.Add(new Style(x => x.OfType<Border>().Class("fx-receita"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CalendarioReceitaBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("fx-despesa"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CalendarioDespesaBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("fx-vencida"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CalendarioVencidaBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("fx-realizada"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CalendarioRealizadaBrush")) },
        });
        // The 3px border is on the left edge only and transparent by default, so it reserves the
        // space. When "em-baixa" colours it, the width stays the same and the row's text does not
        // move.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cal-item"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(3, 0, 0, 0)),
                new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(Border.PaddingProperty, new Thickness(8, 4)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
            },
        });
        // The selector needs both classes on the same Border. A plain "em-baixa" Border elsewhere
        // is left untouched.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cal-item").Class("em-baixa"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Navy700Brush")),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InfoSoftBrush")),
            },
        });
        // This matches a TextBlock with class "cal-faixa-desc" that is a direct child of a
        // StackPanel with "cal-faixa-corpo" but without "larga". Adding "larga" to the panel makes
        // the selector stop matching, and the description shows again without any code touching
        // the TextBlock.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("cal-faixa-corpo").Not(y => y.Class("larga"))
            .Child().OfType<TextBlock>().Class("cal-faixa-desc"))
        {
            // When IsVisible is false, the TextBlock is left out of measure and arrange, so a
            // narrow strip takes no height for the hidden description.
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        // This is added after all the "fx-" backgrounds. A Border with "fx-receita fx-lancado"
        // ends up transparent with a 1px Stroke outline, which is the look of the fifth,
        // outline-only legend swatch.
        Styles.Add(new Style(x => x.OfType<Border>().Class("fx-lancado"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Stroke")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });
        // These settings make the day-cell button invisible as a button. With zero padding, zero
        // border, stretch in both directions and MinHeight 0, the cell content fills the whole
        // grid slot and rows can shrink below the theme's minimum button height. The 1px margin
        // keeps a gap between neighbouring cells.
        Styles.Add(new Style(x => x.OfType<Button>().Class("celula"))
        {
            Setters =
            {
                new Setter(Button.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(1)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Button.FontWeightProperty, FontWeight.Normal),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            },
        });
        // Setting Button.Background alone is not enough here, because the button template paints
        // through its part named PART_ContentPresenter. This style clears that presenter's
        // background directly.
        Styles.Add(new Style(x => x.OfType<Button>().Class("celula").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
        // On hover the presenter gets Neutral200Brush. The selector combines the class with the
        // :pointerover pseudo-class, so only the hovered "celula" button changes.
        Styles.Add(new Style(x => x.OfType<Button>().Class("celula").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Neutral200Brush")) },
        });

        // The tree is one vertical stack inside a ScrollViewer, capped at 1400 wide so it does not
        // stretch on very large windows. From top to bottom it holds the header and write notice,
        // the intro text, the overdue line, the period and account row, the empty state, the
        // warning, the month grid beside the day panel, and the year cards. The ComboBox binds
        // SelectedIndex, so ContaEscolhida is a position within RotulosDeConta.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                MaxWidth = 1400,
                Spacing = 12,
                Children =
                {
                    new CabecalhoDaTela
                    {
                        // MostraCabecalhoProprio drives the visibility of three parts: this
                        // header, the panel below with the write notice, and the row with the
                        // period selector and view buttons. All three appear or disappear
                        // together. The account filter sits in the same WrapPanel but outside that
                        // row, so it stays visible either way.
                        Titulo = "Calendário da previsão",
                        [!Visual.IsVisibleProperty] = new Binding("MostraCabecalhoProprio"),
                    },
                    new Panel
                    {
                        [!Visual.IsVisibleProperty] = new Binding("MostraCabecalhoProprio"),
                        Children =
                        {
                            new TextBlock
                            {
                                // The text and its visibility read the same property.
                                // IsNotNullOrEmpty hides the line for both null and "", so an
                                // empty reason leaves no blank footnote. The line shows only when
                                // the enclosing panel is also visible.
                                [!TextBlock.TextProperty] = new Binding("MotivoDaEscrita"),
                                Classes = { "footnote" },
                                TextWrapping = TextWrapping.Wrap,
                                [!Visual.IsVisibleProperty] = new Binding("MotivoDaEscrita") { Converter = StringConverters.IsNotNullOrEmpty },
                                [AutomationProperties.AutomationIdProperty] = "calendario-motivo-escrita",
                                [AutomationProperties.NameProperty] = "Por que os botões de gravar estão travados",
                            },
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "O número de cada dia é o saldo projetado daquele dia. Detalhes na Ajuda (F1).",
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("VencidosFmt"),
                        [!Visual.IsVisibleProperty] = new Binding("TemVencidos"),
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        [AutomationProperties.AutomationIdProperty] = "cal-vencidos",
                        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                    },
                    new WrapPanel
                    {
                        Classes = { "linha" },
                        Children =
                        {
                            new StackPanel
                            {
                                // The two buttons below share AlternarVisaoCommand. What tells
                                // them apart is their visibility, bound to VisaoMensal and
                                // VisaoAnual. The label of each button names the view that the
                                // command will switch to.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("MostraCabecalhoProprio"),
                                Children =
                                {
                                    new SeletorDePeriodo
                                    {
                                        // The selector takes fixed automation IDs, while its
                                        // title, title ID, period and both arrow commands come by
                                        // binding. The arrows therefore run whatever
                                        // AnteriorCommand and SeguinteCommand do for the current
                                        // view.
                                        PorExtenso = true,
                                        SeletorId = "cal",
                                        AnteriorAutomationId = "cal-anterior",
                                        SeguinteAutomationId = "cal-seguinte",
                                        [!SeletorDePeriodo.TituloProperty] = new Binding("TituloDoPeriodo"),
                                        [!SeletorDePeriodo.TituloIdProperty] = new Binding("IdDoTituloDoPeriodo"),
                                        [!SeletorDePeriodo.PeriodoProperty] = new Binding("PeriodoDasSetas"),
                                        [!SeletorDePeriodo.AnteriorCommandProperty] = new Binding("AnteriorCommand"),
                                        [!SeletorDePeriodo.SeguinteCommandProperty] = new Binding("SeguinteCommand"),
                                    },
                                    new Button
                                    {
                                        Content = "Ver o ano",
                                        Classes = { "secondary" },
                                        [!Button.CommandProperty] = new Binding("AlternarVisaoCommand"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!Visual.IsVisibleProperty] = new Binding("VisaoMensal"),
                                        [AutomationProperties.AutomationIdProperty] = "cal-ver-ano",
                                        [AutomationProperties.NameProperty] = "Ver o ano inteiro, mês a mês",
                                    },
                                    new Button
                                    {
                                        Content = "Ver o mês",
                                        Classes = { "secondary" },
                                        [!Button.CommandProperty] = new Binding("AlternarVisaoCommand"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!Visual.IsVisibleProperty] = new Binding("VisaoAnual"),
                                        [AutomationProperties.AutomationIdProperty] = "cal-ver-mes",
                                        [AutomationProperties.NameProperty] = "Voltar à grade do mês",
                                    },
                                },
                            },
                            new StackPanel
                            {
                                Classes = { "campo" },
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Selecting an account changes ContaEscolhida, and
                                        // the projected balances follow the filter, as the label
                                        // tells the user.
                                        Classes = { "rotulo" },
                                        Text = "Conta (a projeção acompanha)",
                                    },
                                    new ComboBox
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("RotulosDeConta"),
                                        [!ComboBox.SelectedIndexProperty] = new Binding("ContaEscolhida"),
                                        MinWidth = 160,
                                        [AutomationProperties.AutomationIdProperty] = "cal-conta",
                                        [AutomationProperties.NameProperty] = "Filtrar por conta (a projeção acompanha)",
                                    },
                                },
                            },
                        },
                    },
                    new EstadoVazio
                    {
                        [!EstadoVazio.FraseProperty] = new Binding("MensagemVazio"),
                        FraseId = "cal-vazio",
                        [!Visual.IsVisibleProperty] = new Binding("SemCompromissos"),
                        Rotulo = "Abrir a agenda",
                        Rota = "tela.agenda",
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Aviso"),
                        [!Visual.IsVisibleProperty] = new Binding("Aviso") { Converter = ObjectConverters.IsNotNull },
                        Classes = { "footnote" },
                        TextWrapping = TextWrapping.Wrap,
                        [AutomationProperties.AutomationIdProperty] = "cal-aviso",
                        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("7*,3*"),
                        [!Visual.IsVisibleProperty] = new Binding("VisaoMensal"),
                        Children =
                        {
                            new Border
                            {
                                // The grid splits its width 7*:3*. At 1000px, this card gets 700
                                // and the side card 300, of which 10 goes to that card's left
                                // margin. The whole grid is visible only while VisaoMensal is
                                // true.
                                [Grid.ColumnProperty] = 0,
                                Classes = { "card" },
                                Child = new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new ItemsControl
                                        {
                                            // Both ItemsControls take their panel from a factory,
                                            // so the weekday names and the day cells can share one
                                            // column layout. Each item template ignores its
                                            // arguments and builds a fresh control. The item then
                                            // reaches that control as its DataContext.
                                            // FuncDataTemplate<DiaDoCalendario> matches only items
                                            // of that type.
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("DiasDaSemana"),
                                            ItemsPanel = new FuncTemplate<Panel?>(() => CriarGradeDiasSemana()),
                                            ItemTemplate = new FuncDataTemplate<object>((_, _) => CriarNomeDiaSemana()),
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Dias"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-grade",
                                            ItemsPanel = new FuncTemplate<Panel?>(() => CriarGradeDias()),
                                            ItemTemplate = new FuncDataTemplate<DiaDoCalendario>((_, _) => CriarCelulaDia()),
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 12,
                                            [AutomationProperties.AutomationIdProperty] = "cal-legenda",
                                            Children =
                                            {
                                                ItemDaLegenda("CalendarioReceitaBrush", "receita esperada"),
                                                ItemDaLegenda("CalendarioDespesaBrush", "despesa a vencer"),
                                                ItemDaLegenda("CalendarioVencidaBrush", "vencida"),
                                                ItemDaLegenda("CalendarioRealizadaBrush", "baixada (diz «pago» ou «recebido»)"),
                                                new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 4,
                                                    Children =
                                                    {
                                                        new Border
                                                        {
                                                            // This fifth swatch is built here rather than
                                                            // through ItemDaLegenda. It needs an outlined box
                                                            // with no fill to match the "fx-lancado" style,
                                                            // while ItemDaLegenda only sets a background.
                                                            Width = 10,
                                                            Height = 10,
                                                            CornerRadius = new CornerRadius(2),
                                                            [!Border.BorderBrushProperty] = new DynamicResourceExtension("Stroke"),
                                                            BorderThickness = new Thickness(1),
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                        },
                                                        new TextBlock
                                                        {
                                                            Text = "lançamentos já registrados no dia",
                                                            Classes = { "footnote" },
                                                        },
                                                    },
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                            new Border
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "card" },
                                Margin = new Thickness(10, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Top,
                                Child = new StackPanel
                                {
                                    Spacing = 8,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The side panel's contents show or hide by flags. The
                                            // hint appears under SemDiaAberto. The title,
                                            // commitment cards and close button appear under
                                            // TemDiaAberto. Bills, registered entries, the empty
                                            // note and the question each have their own flag. The
                                            // result and question sit at the foot, and the
                                            // result's live setting lets screen readers announce
                                            // changes.
                                            Text = "Clique num dia para ver os compromissos e os lançamentos dele.",
                                            Classes = { "footnote" },
                                            TextWrapping = TextWrapping.Wrap,
                                            [!Visual.IsVisibleProperty] = new Binding("SemDiaAberto"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-dia-dica",
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("TituloDoDia"),
                                            Classes = { "h3" },
                                            TextWrapping = TextWrapping.Wrap,
                                            [!Visual.IsVisibleProperty] = new Binding("TemDiaAberto"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-dia-titulo",
                                        },
                                        new TextBlock
                                        {
                                            Text = "Nenhum compromisso neste dia.",
                                            Classes = { "footnote" },
                                            TextWrapping = TextWrapping.Wrap,
                                            [!Visual.IsVisibleProperty] = new Binding("DiaSemCompromisso"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-dia-vazio",
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("FaturasDoDia"),
                                            [!Visual.IsVisibleProperty] = new Binding("TemFaturasNoDia"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-faturas-do-dia",
                                            ItemTemplate = new FuncDataTemplate<FaturaDoDiaVM>((_, _) => LinhaDaFatura()),
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("DoDia"),
                                            [!Visual.IsVisibleProperty] = new Binding("TemDiaAberto"),
                                            ItemTemplate = new FuncDataTemplate<PrevistoLinhaVM>((_, _) => CriarCardDoItem()),
                                        },
                                        new TextBlock
                                        {
                                            Text = "Já registrado neste dia",
                                            Classes = { "section-title" },
                                            [!Visual.IsVisibleProperty] = new Binding("TemLancadosNoDia"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-lancados-titulo",
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("LancadosDoDia"),
                                            [!Visual.IsVisibleProperty] = new Binding("TemLancadosNoDia"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-lancados",
                                            [AutomationProperties.NameProperty] = "Lançamentos já registrados neste dia",
                                            ItemTemplate = new FuncDataTemplate<LancadoDoDiaVM>((_, _) => (Control)XamlClosure_20.Build_12(null!)),
                                        },
                                        new Button
                                        {
                                            Content = "Fechar o dia",
                                            Classes = { "link" },
                                            [!Button.CommandProperty] = new Binding("FecharDiaCommand"),
                                            [!Visual.IsVisibleProperty] = new Binding("TemDiaAberto"),
                                            HorizontalAlignment = HorizontalAlignment.Left,
                                            [AutomationProperties.AutomationIdProperty] = "cal-fechar-dia",
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("ResultadoNoPe"),
                                            Classes = { "footnote" },
                                            TextWrapping = TextWrapping.Wrap,
                                            [!Visual.IsVisibleProperty] = new Binding("ResultadoNoPe") { Converter = StringConverters.IsNotNullOrEmpty },
                                            [AutomationProperties.AutomationIdProperty] = "cal-resultado",
                                            [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
                                        },
                                        new ContentControl
                                        {
                                            [!ContentControl.ContentProperty] = new Binding("PerguntaNoPe"),
                                            [!Visual.IsVisibleProperty] = new Binding("TemPerguntaNoPe"),
                                            [AutomationProperties.AutomationIdProperty] = "cal-pergunta-ligacao",
                                            ContentTemplate = new FuncDataTemplate<PerguntaDaLigacaoVM>((_, _) => (Control)XamlClosure_20.Build_13(null!)),
                                        },
                                    },
                                },
                            },
                        },
                    },
                    new Border
                    {
                        Classes = { "card" },
                        [!Visual.IsVisibleProperty] = new Binding("VisaoAnual"),
                        Child = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Meses"),
                            [AutomationProperties.AutomationIdProperty] = "cal-ano",
                            ItemsPanel = new FuncTemplate<Panel?>(() => PainelDosMesesTemplate.Build()),
                            ItemTemplate = new FuncDataTemplate<MesDoAno>((_, _) => CriarCartaoDoMes()),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds one legend entry: a coloured square followed by a footnote label. recurso is a
    /// resource key, looked up dynamically, so the swatch changes along with the cell style that
    /// uses the same key.
    /// </summary>
    private static StackPanel ItemDaLegenda(string recurso, string texto)
    {
        // Each call returns a new StackPanel, because a control can have only one parent, so one
        // instance cannot be shared between legends.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new Border
                {
                    // The 10×10 size and radius 2 match the inline outline swatch, so all five
                    // legend squares line up at the same size.
                    Width = 10,
                    Height = 10,
                    CornerRadius = new CornerRadius(2),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension(recurso),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = texto,
                    Classes = { "footnote" },
                },
            },
        };
    }
}
