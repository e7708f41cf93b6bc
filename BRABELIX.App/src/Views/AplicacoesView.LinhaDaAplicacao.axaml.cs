/*
 * Builds, in code, the visual tree for one entry of the applications list: a six-column header row
 * followed by three cards stacked under it, for confirming the start date, for entering a
 * redemption, and for extra details. ModeloDaLinha wraps CriarLinha as the data template, and
 * CriarLinha uses Cartao for each card and Rotulo for the labels in the details grid. Plain
 * bindings read the AplicacaoLinhaVM of the row, while DaVista bindings reach the screen's view
 * model for commands, the busy flag and the redemption fields. Two of those row commands receive
 * the row itself as their parameter. The details card is the exception: its visibility comes from
 * the row's own «Detalhes» toggle, not from any view model.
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
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AplicacoesView : UserControl
{
    /// <summary>
    /// Row template built in code rather than markup. The second argument leaves container
    /// recycling off: state held only by the controls, such as the «Detalhes» toggle, would carry
    /// over to another AplicacaoLinhaVM in a reused tree, so each row gets a tree of its own.
    /// </summary>
    public static FuncDataTemplate<AplicacaoLinhaVM> ModeloDaLinha { get; } =
        new((_, escopo) => CriarLinha(escopo), false);

    /// <summary>
    /// Binds to the DataContext of the nearest ancestor UserControl, which is the screen's view
    /// model, not the row. Use it for commands and for state shared by the whole screen. Plain
    /// Binding paths inside the template resolve against the AplicacaoLinhaVM.
    /// </summary>
    private static Binding DaVista(string caminho) =>
        new("DataContext." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    /// <summary>
    /// Wraps one of the three cards shown under the row. The card's visibility follows the binding
    /// passed in, so each card appears and disappears as a unit. The left margin of 12 against 4 on
    /// the right indents the card relative to the header grid.
    /// </summary>
    private static Border Cartao(IBinding visivel, string automacao, Control conteudo)
    {
        // The indexer initialisers with ! attach bindings rather than values. The plain indexer
        // sets the automation id once, giving each card a fixed id for UI automation lookups.
        var cartao = new Border
        {
            [!Visual.IsVisibleProperty] = visivel,
            Margin = new Thickness(12, 0, 4, 8),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            [AutomationProperties.AutomationIdProperty] = automacao,
            Child = conteudo
        };
        // Brushes are taken through resource observables rather than read once. The lookup
        // therefore resolves after the card joins a tree that holds the "Neutral100Brush" and
        // "Stroke" keys, and it keeps following those resources if they change later.
        cartao.Bind(Border.BackgroundProperty, cartao.GetResourceObservable("Neutral100Brush"));
        // Uses the same resource observable pattern as the background: without the "Stroke" key in
        // scope the border stays unpainted, although its 1-pixel thickness still takes space.
        cartao.Bind(Border.BorderBrushProperty, cartao.GetResourceObservable("Stroke"));
        return cartao;
    }

    /// <summary>
    /// Label for column 0 of the details grid, placed in the given row. It takes its own visibility
    /// binding so that it can be hidden together with the value beside it. For row 3 the binding
    /// converts TratamentoFmt with IsNotNullOrEmpty, so the label hides when that text is null or
    /// "". The value text block there has no visibility binding and simply shows nothing.
    /// </summary>
    private static TextBlock Rotulo(int linha, string texto, IBinding visivel) => new()
    {
        [Grid.RowProperty] = linha,
        [Grid.ColumnProperty] = 0,
        Text = texto,
        Classes = { "rotulo" },
        [!Visual.IsVisibleProperty] = visivel
    };

    /// <summary>
    /// Builds a fresh tree on each call, with escopo being the name scope of that template
    /// instance. Controls that later code must reference are created first as locals: the liquidity
    /// pill, the «Detalhes» toggle, the header grid, the text boxes and the cards. They are then
    /// assembled into the returned StackPanel.
    /// </summary>
    private static Control CriarLinha(INameScope escopo)
    {
        // Pill under the maturity date showing LiquidezTxt. Its look is selected by the classes
        // bound just below, not by the text.
        var liquidez = new Border
        {
            Classes = { "liquidez" },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("LiquidezTxt"),
                FontSize = 12,
                [AutomationProperties.AutomationIdProperty] = "apl-linha-liquidez"
            }
        };
        // BindClass keeps the class on the element only while the bound boolean is true. EhDiaria,
        // EhNoVencimento and EhCarencia each switch one class, so styles can target combinations
        // such as .liquidez.diaria. If none is true, only "liquidez" remains.
        liquidez.BindClass("diaria", new Binding("EhDiaria"), null);
        liquidez.BindClass("vencimento", new Binding("EhNoVencimento"), null);
        liquidez.BindClass("carencia", new Binding("EhCarencia"), null);

        // Created before the grid because it is used in two places: as a child in column 5 of the
        // header, and as the Source of the details card's visibility binding further down. It is
        // shown only while the row's TemDetalhes is true.
        var detalhes = new ToggleButton
        {
            Name = "Detalhes",
            Classes = { "detalhe" },
            Content = "Detalhes",
            HorizontalAlignment = HorizontalAlignment.Right,
            [!Visual.IsVisibleProperty] = new Binding("TemDetalhes"),
            [AutomationProperties.AutomationIdProperty] = "apl-linha-detalhes",
            [AutomationProperties.NameProperty] = "Mostrar os detalhes desta aplicação"
        };
        // Registers the toggle under "Detalhes" in this instance's name scope, so name lookups
        // made from within this row resolve to this row's toggle and not to another row's.
        escopo.Register("Detalhes", detalhes);

        // Column widths are one star column followed by fixed 160, 110, 140, 110 and 96 pixels,
        // 616 in total. Example: on a row 900 pixels wide, column 0 (name and description) gets
        // 900 − 616 = 284 pixels. On a narrow row only that first column shrinks, which is why its
        // texts trim with an ellipsis.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,160,110,140,110,96"),
            MinHeight = 44,
            Children =
            {
                new StackPanel
                {
                    // Column 0 stacks three lines. The first holds the selection box and the name,
                    // the second holds rate · type · class, and the third holds the account line
                    // with the footnote class.
                    [Grid.ColumnProperty] = 0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 0,
                    Children =
                    {
                        new DockPanel
                        {
                            // DockPanel fills its last child by default, so the name TextBlock
                            // takes all width left of the docked check box. That lets
                            // CharacterEllipsis trim it, and the tooltip bound to the same Nome
                            // shows the full name.
                            Children =
                            {
                                new CheckBox
                                {
                                    // ToggleButton.IsChecked binds two-way by default, so ticking
                                    // the box writes Selecionada on the row view model. The
                                    // automation name ties this box to batch marking.
                                    [DockPanel.DockProperty] = Dock.Left,
                                    [!ToggleButton.IsCheckedProperty] = new Binding("Selecionada"),
                                    Margin = new Thickness(0, 0, 6, 0),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [AutomationProperties.AutomationIdProperty] = "apl-linha-marca",
                                    [AutomationProperties.NameProperty] = "Marcar esta aplicação para o lote"
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("Nome"),
                                    FontWeight = FontWeight.SemiBold,
                                    [AutomationProperties.AutomationIdProperty] = "apl-linha-nome",
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    [!ToolTip.TipProperty] = new Binding("Nome"),
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The rate and the dot after it are both bound to TemTaxa, so
                                    // a row without a rate starts directly with the type and
                                    // leaves no stray separator. The dot between type and class
                                    // has no binding and always shows.
                                    [!TextBlock.TextProperty] = new Binding("TaxaTxt"),
                                    Classes = { "secundario" },
                                    [!Visual.IsVisibleProperty] = new Binding("TemTaxa"),
                                    [AutomationProperties.AutomationIdProperty] = "apl-linha-taxa"
                                },
                                new TextBlock
                                {
                                    Text = "·",
                                    Classes = { "secundario" },
                                    [!Visual.IsVisibleProperty] = new Binding("TemTaxa")
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("TipoTxt"),
                                    Classes = { "secundario" },
                                    [AutomationProperties.AutomationIdProperty] = "apl-linha-tipo"
                                },
                                new TextBlock
                                {
                                    Text = "·",
                                    Classes = { "secundario" }
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("ClasseTxt"),
                                    Classes = { "secundario" },
                                    [AutomationProperties.AutomationIdProperty] = "apl-linha-classe"
                                }
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ContaTxt"),
                            Classes = { "footnote" },
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!ToolTip.TipProperty] = new Binding("ContaTxt"),
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-conta"
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 2,
                    Margin = new Thickness(12, 0, 0, 0),
                    Children =
                    {
                        new TextBlock
                        {
                            // Maturity text sits above the liquidity pill in column 1. The
                            // 12-pixel left margin on that stack separates it from the star
                            // column.
                            [!TextBlock.TextProperty] = new Binding("VencimentoFmt"),
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-vencimento"
                        },
                        liquidez
                    }
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("AplicadoFmt"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right,
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-aplicado"
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 3,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 0,
                    Children =
                    {
                        new TextBlock
                        {
                            // The balance is the only semibold figure among the numeric columns
                            // and is right-aligned, like the invested and yield columns, so
                            // amounts line up across rows.
                            [!TextBlock.TextProperty] = new Binding("SaldoFmt"),
                            FontWeight = FontWeight.SemiBold,
                            TextAlignment = TextAlignment.Right,
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-saldo"
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("IrRetidoLinhaFmt"),
                            IsVisible = false,
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-ir"
                        }
                    }
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 4,
                    [!TextBlock.TextProperty] = new Binding("RendimentoFmt"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right,
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-rendimento"
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 5,
                    Spacing = 2,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 4, 0),
                    Children =
                    {
                        new ToggleButton
                        {
                            // IsChecked follows ResgateAberto one way only, so the pressed look
                            // reflects whether the row's redemption card is open. The click itself
                            // runs LancarResgateCommand on the screen's view model. The empty
                            // Binding() passes the control's DataContext, which is this row's
                            // AplicacaoLinhaVM, as the command parameter.
                            Classes = { "detalhe" },
                            Content = "Resgatar",
                            HorizontalAlignment = HorizontalAlignment.Right,
                            [!ToggleButton.IsCheckedProperty] = new Binding("ResgateAberto") { Mode = BindingMode.OneWay },
                            [!Button.CommandProperty] = DaVista("LancarResgateCommand"),
                            [!Button.CommandParameterProperty] = new Binding(),
                            [ToolTip.TipProperty] = "Abre o resgate desta aplicação logo abaixo da linha, já com o valor disponível para resgate hoje; nada é gravado antes de «Registrar o resgate»",
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-resgatar",
                            [AutomationProperties.NameProperty] = "Abrir o resgate desta aplicação"
                        },
                        detalhes
                    }
                }
            }
        };

        // Bound to the row's DataConfirmada. TextBox.Text binds two-way by default, so the typed
        // date lands on this row only, unlike the redemption fields below.
        var dataConfirmada = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("DataConfirmada"),
            Width = 130,
            Watermark = "dd/mm/aaaa",
            [AutomationProperties.AutomationIdProperty] = "apl-linha-data-confirmada",
            [AutomationProperties.NameProperty] = "Data original da aplicação (dd/mm/aaaa)"
        };
        // Turns on the MascaraDeData attached behavior for this box. The same behavior is turned
        // on for the redemption date, and MascaraDeDinheiro for the redemption value.
        MascaraDeData.SetLigada(dataConfirmada, true);

        // Visible only while the row's DataAConfirmar is true, the same flag that shows the «Data
        // de início» line in the details card. The button sends the row as the parameter to
        // ConfirmarDataDaAplicacaoCommand. It is enabled only while the screen's NaoOcupado is
        // true.
        var dataAConfirmar = Cartao(new Binding("DataAConfirmar"), "apl-linha-data-a-confirmar", new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new StackPanel
                {
                    // Field and button sit side by side. The button's bottom alignment puts it
                    // level with the text box rather than with the label above it.
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new StackPanel
                        {
                            // The "campo" class groups a label with its input so styles can space
                            // them.
                            Classes = { "campo" },
                            Children =
                            {
                                new TextBlock { Classes = { "rotulo" }, Text = "Data de início a confirmar" },
                                dataConfirmada
                            }
                        },
                        new Button
                        {
                            Classes = { "secondary" },
                            Content = "Confirmar a data da aplicação",
                            VerticalAlignment = VerticalAlignment.Bottom,
                            [!Button.CommandProperty] = DaVista("ConfirmarDataDaAplicacaoCommand"),
                            [!Button.CommandParameterProperty] = new Binding(),
                            [!InputElement.IsEnabledProperty] = DaVista("NaoOcupado"),
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-confirmar-data",
                            [AutomationProperties.NameProperty] = "Confirmar a data da aplicação"
                        }
                    }
                }
            }
        });

        // Unlike the date box above, this box binds to EventoValor on the screen's view model and
        // not on the row. Every row's redemption card therefore shows and edits the same value,
        // and typing here changes it for all of them.
        var valorResgate = new TextBox
        {
            Width = 130,
            Watermark = "ex.: 500,00",
            [!TextBox.TextProperty] = DaVista("EventoValor"),
            [AutomationProperties.AutomationIdProperty] = "apl-linha-resgate-valor",
            [AutomationProperties.NameProperty] = "Valor do resgate desta aplicação"
        };
        // Turns on the MascaraDeDinheiro attached behavior for this box.
        MascaraDeDinheiro.SetLigada(valorResgate, true);

        // Bound to the screen-level EventoData, so, like the value box, it is shared by all rows
        // rather than kept per row.
        var dataResgate = new TextBox
        {
            Width = 130,
            Watermark = "dd/mm/aaaa",
            [!TextBox.TextProperty] = DaVista("EventoData"),
            [AutomationProperties.AutomationIdProperty] = "apl-linha-resgate-data",
            [AutomationProperties.NameProperty] = "Data do resgate desta aplicação"
        };
        // Turns on the MascaraDeData attached behavior for the redemption date.
        MascaraDeData.SetLigada(dataResgate, true);

        // Shown while the row's ResgateAberto is true. «Registrar o resgate» sets no
        // CommandParameter, so LancarEventoCommand receives null, and what it records must come
        // from the screen view model, which also holds the value and date typed here. The warning
        // appears when the screen's EscolhidaSemRegime is true. ResgateTxt is a polite live
        // region, so screen readers announce its changes without cutting into current speech.
        var resgate = Cartao(new Binding("ResgateAberto"), "apl-linha-resgate", new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new WrapPanel
                {
                    // A WrapPanel lets the two fields and the two buttons flow onto a second line
                    // when the card is narrower than their combined width.
                    Classes = { "linha" },
                    Children =
                    {
                        new StackPanel
                        {
                            // Same label-over-input group as in the date card. The buttons use
                            // bottom alignment to sit level with the inputs.
                            Classes = { "campo" },
                            Children =
                            {
                                new TextBlock { Classes = { "rotulo" }, Text = "Valor do resgate" },
                                valorResgate
                            }
                        },
                        new StackPanel
                        {
                            Classes = { "campo" },
                            Children =
                            {
                                new TextBlock { Classes = { "rotulo" }, Text = "Data do resgate" },
                                dataResgate
                            }
                        },
                        new Button
                        {
                            Classes = { "outline" },
                            Content = "Registrar o resgate",
                            VerticalAlignment = VerticalAlignment.Bottom,
                            [!Button.CommandProperty] = DaVista("LancarEventoCommand"),
                            [!InputElement.IsEnabledProperty] = DaVista("NaoOcupado"),
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-resgate-registrar",
                            [AutomationProperties.NameProperty] = "Registrar o resgate desta aplicação"
                        },
                        new Button
                        {
                            Classes = { "secondary" },
                            Content = "Cancelar",
                            VerticalAlignment = VerticalAlignment.Bottom,
                            [!Button.CommandProperty] = DaVista("FecharResgateCommand"),
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-resgate-cancelar",
                            [AutomationProperties.NameProperty] = "Fechar o resgate sem gravar"
                        }
                    }
                },
                new TextBlock
                {
                    Classes = { "warning" },
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = DaVista("EscolhidaSemRegime"),
                    Text = "Este plano ainda não tem regime: escolha o regime e confirme a ciência no cartão «Lançar na aplicação», abaixo, antes de registrar.",
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-resgate-regime"
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = DaVista("ResgateTxt"),
                    Classes = { "pendente" },
                    TextWrapping = TextWrapping.Wrap,
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-resgate-voz",
                    [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite
                }
            }
        });

        // Visibility is bound straight to the «Detalhes» toggle through Source, so opening details
        // is pure view state that never reaches the row or the view model. The template does not
        // recycle, so that state stays with this row's controls.
        var bloco = Cartao(new Binding("IsChecked") { Source = detalhes }, "apl-linha-bloco", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            Children =
            {
                Rotulo(0, "Posição em cotas", new Binding("TemPosicao")),
                new StackPanel
                {
                    [Grid.RowProperty] = 0,
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    [!Visual.IsVisibleProperty] = new Binding("TemPosicao"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The details grid has nine Auto rows, each holding one label and
                            // value pair that is hidden together. A hidden pair leaves its Auto
                            // row at zero height, so only the rows whose flag is true take space.
                            // Position shows PosicaoTxt and then the market value with a fixed
                            // caption.
                            [!TextBlock.TextProperty] = new Binding("PosicaoTxt"),
                            TextWrapping = TextWrapping.Wrap,
                            Classes = { "footnote" },
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-posicao"
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ValorDeMercadoFmt"),
                            Classes = { "secundario" },
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-mercado"
                        },
                        new TextBlock { Text = "valor de mercado", Classes = { "secundario" } }
                    }
                },
                Rotulo(1, "Referência (CDI/SELIC)", new Binding("TemIndexador")),
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("IndexadorTxt"),
                    [!Visual.IsVisibleProperty] = new Binding("TemIndexador"),
                    Classes = { "footnote" },
                    TextWrapping = TextWrapping.Wrap,
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-indexador"
                },
                Rotulo(2, "Tesouro Direto", new Binding("TemTesouro")),
                new StackPanel
                {
                    [Grid.RowProperty] = 2,
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    [!Visual.IsVisibleProperty] = new Binding("TemTesouro"),
                    Children =
                    {
                        new TextBlock
                        {
                            // Treasury row repeats the layout of the position row: text, market
                            // value, and the same fixed caption, all hidden together with
                            // TemTesouro.
                            [!TextBlock.TextProperty] = new Binding("Tesouro"),
                            Classes = { "footnote" },
                            TextWrapping = TextWrapping.Wrap,
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-tesouro"
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("TesouroMercadoFmt"),
                            Classes = { "secundario" },
                            [AutomationProperties.AutomationIdProperty] = "apl-linha-tesouro-mercado"
                        },
                        new TextBlock { Text = "valor de mercado", Classes = { "secundario" } }
                    }
                },
                Rotulo(3, "Tratamento fiscal", new Binding("TratamentoFmt") { Converter = StringConverters.IsNotNullOrEmpty }),
                new TextBlock
                {
                    [Grid.RowProperty] = 3,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("TratamentoFmt"),
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "footnote" },
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-tratamento",
                    [AutomationProperties.NameProperty] = "Tratamento fiscal da aplicação"
                },
                Rotulo(4, "Conferência do IR", new Binding("TemConferencia")),
                new TextBlock
                {
                    [Grid.RowProperty] = 4,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("ConferenciaTxt"),
                    [!Visual.IsVisibleProperty] = new Binding("TemConferencia"),
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "footnote" },
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-conferencia",
                    [AutomationProperties.NameProperty] = "Conferência do IR retido pela tabela regressiva"
                },
                Rotulo(5, "Na instituição", new Binding("TemInstituicao")),
                new TextBlock
                {
                    [Grid.RowProperty] = 5,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("Instituicao"),
                    [!Visual.IsVisibleProperty] = new Binding("TemInstituicao"),
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "footnote" },
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-instituicao",
                    [AutomationProperties.NameProperty] = "Posição informada pela instituição"
                },
                Rotulo(6, "Imposto do resgate", new Binding("TemImpostoDoResgate")),
                new TextBlock
                {
                    [Grid.RowProperty] = 6,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("ImpostoDoResgateTxt"),
                    [!Visual.IsVisibleProperty] = new Binding("TemImpostoDoResgate"),
                    Classes = { "footnote" },
                    TextWrapping = TextWrapping.Wrap,
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-ir-resgate"
                },
                Rotulo(7, "IR retido", new Binding("TemIrRetido")),
                new TextBlock
                {
                    [Grid.RowProperty] = 7,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("IrRetido"),
                    [!Visual.IsVisibleProperty] = new Binding("TemIrRetido"),
                    Classes = { "footnote" },
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-ir-retido"
                },
                Rotulo(8, "Data de início", new Binding("DataAConfirmar")),
                new TextBlock
                {
                    [Grid.RowProperty] = 8,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("DataAConfirmarTxt"),
                    [!Visual.IsVisibleProperty] = new Binding("DataAConfirmar"),
                    Classes = { "footnote" },
                    TextWrapping = TextWrapping.Wrap,
                    [AutomationProperties.AutomationIdProperty] = "apl-linha-data-explicacao"
                }
            }
        });

        // Order defines the vertical layout: the header grid first, then the date card, the
        // redemption card and the details card. Closed cards take no height, so a row with nothing
        // open is just the header.
        return new StackPanel
        {
            Children = { linha, dataAConfirmar, resgate, bloco }
        };
    }
}
