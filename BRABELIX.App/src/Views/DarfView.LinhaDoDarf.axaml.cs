/*
 * Builds, in code, the visual tree for one DARF row of DarfView: a seven-column header grid,
 * footnotes that show only when their flags are true, a payment form, a manual-adjust form and a
 * panel of Sicalc Web fields. Display elements bind to the row's inherited DataContext. Action
 * buttons go through DoDarfView to reach commands on the DataContext of the first ItemsControl
 * above them, and pass the row item itself as the parameter. ConstruirItemConta and
 * ConstruirCampoSicalc supply item templates for the account ComboBox and the Sicalc field list.
 * Three toggles are registered in the template's name scope, and their IsChecked values drive the
 * visibility of panels.
 */
using CommunityToolkit.Mvvm.Messaging;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace BRABELIX.App.Views;


public partial class DarfView : UserControl
{
    // Linha de um DARF: cabeçalho em grade, avisos, registro do pagamento,
    // ajuste à mão e os campos para o Sicalc Web.
    private static Control ConstruirLinhaDarf(INameScope nomes)
    {
        // raiz carries the "linha-darf" style class and holds a single vertical stack; the header
        // grid, the footnotes and both forms all go into pilha, 4 units apart, in the order they
        // are added here.
        var raiz = new Border { Classes = { "linha-darf" } };
        var pilha = new StackPanel { Spacing = 4 };
        raiz.Child = pilha;

        // moldura caps the header through a star column with MaxWidth 1240. Its Auto column gets
        // no child in this method, so it measures to zero width.
        var moldura = new Grid();
        moldura.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MaxWidth = 1240 });
        moldura.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        pilha.Children.Add(moldura);

        var grade = new Grid { MaxWidth = 1240 };
        AutomationProperties.SetAutomationId(grade, "darf-linha-grade");
        // The seven columns split 17 stars in the ratio 3:2:2:2:4:2:2, and their minimum widths
        // add up to 610. At the 1240 cap one star is about 72.9, so column 0 gets about 219, the
        // pill column about 292, and each 2-star column about 146. Once the width is too narrow
        // for these minimums, the minimums still hold.
        grade.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3, GridUnitType.Star)) { MinWidth = 120 });
        grade.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 70 });
        grade.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 80 });
        grade.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 80 });
        grade.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(4, GridUnitType.Star)) { MinWidth = 90 });
        grade.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 90 });
        grade.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 80 });
        moldura.Children.Add(grade);

        var identificacao = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // Column 0 stacks the code above the tax and taxpayer line. That line wraps, so a long
        // name makes the row taller instead of wider.
        Grid.SetColumn(identificacao, 0);
        grade.Children.Add(identificacao);

        var codigo = new TextBlock { FontWeight = FontWeight.SemiBold };
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        AutomationProperties.SetAutomationId(codigo, "darf-codigo");
        identificacao.Children.Add(codigo);

        var tributo = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
        tributo.Bind(TextBlock.TextProperty, new Binding("TributoEContribuinte"));
        AutomationProperties.SetAutomationId(tributo, "darf-tributo");
        identificacao.Children.Add(tributo);

        var competencia = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(competencia, 1);
        competencia.Bind(TextBlock.TextProperty, new Binding("CompetenciaFmt"));
        AutomationProperties.SetAutomationId(competencia, "darf-comp");
        grade.Children.Add(competencia);

        var valor = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
        AutomationProperties.SetAutomationId(valor, "darf-valor");
        grade.Children.Add(valor);

        var vencimento = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(vencimento, 3);
        vencimento.Bind(TextBlock.TextProperty, new Binding("Vencimento"));
        AutomationProperties.SetAutomationId(vencimento, "darf-venc");
        grade.Children.Add(vencimento);

        // The three BindClass calls switch isento, recolher and vencido on and off independently,
        // so the pill carries every class whose flag is true at the same time. The null argument
        // gives no fallback value.
        var pilula = new Border { Classes = { "pilula" }, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(pilula, 4);
        pilula.BindClass("isento", new Binding("AbaixoMinimo"), null);
        pilula.BindClass("recolher", new Binding("EhARecolher"), null);
        pilula.BindClass("vencido", new Binding("EhVencido"), null);
        grade.Children.Add(pilula);

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new Binding("StatusTxt"));
        AutomationProperties.SetAutomationId(status, "darf-status");
        // The status text sits inside the pill, not directly in the grid, so it takes the pill's
        // class-driven look and wraps within column 4.
        pilula.Child = status;

        var classificacao = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(classificacao, 5);
        classificacao.Bind(TextBlock.TextProperty, new Binding("ClassificacaoTxt"));
        AutomationProperties.SetAutomationId(classificacao, "darf-classificacao");
        grade.Children.Add(classificacao);

        var diferenca = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(diferenca, 6);
        diferenca.Bind(TextBlock.TextProperty, new Binding("DiferencaFmt"));
        AutomationProperties.SetAutomationId(diferenca, "darf-diferenca");
        grade.Children.Add(diferenca);

        // Each footnote under the grid hides through its own boolean: TemMora, TemAcumulado and
        // TemPagueAteAntes. The row takes up no space for notes that don't apply.
        var mora = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
        mora.Bind(TextBlock.TextProperty, new Binding("MoraTxt"));
        mora.Bind(Visual.IsVisibleProperty, new Binding("TemMora"));
        AutomationProperties.SetAutomationId(mora, "darf-mora");
        pilha.Children.Add(mora);

        var acumulado = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
        acumulado.Bind(TextBlock.TextProperty, new Binding("AcumuladoTxt"));
        acumulado.Bind(Visual.IsVisibleProperty, new Binding("TemAcumulado"));
        AutomationProperties.SetAutomationId(acumulado, "darf-acumulado");
        pilha.Children.Add(acumulado);

        var pagueAte = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        };
        pagueAte.Bind(TextBlock.TextProperty, new Binding("PagueAteTxt"));
        pagueAte.Bind(Visual.IsVisibleProperty, new Binding("TemPagueAteAntes"));
        AutomationProperties.SetAutomationId(pagueAte, "darf-pague-ate");
        pilha.Children.Add(pagueAte);

        var ajuste = new TextBlock { Classes = { "footnote" }, FontWeight = FontWeight.SemiBold };
        ajuste.Bind(TextBlock.TextProperty, new Binding("AjusteTxt"));
        // Visibility here comes from the text itself: the note shows only when AjusteTxt is
        // neither null nor empty, so no separate flag is needed.
        ajuste.Bind(Visual.IsVisibleProperty, new Binding("AjusteTxt") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(ajuste, "darf-ajuste");
        pilha.Children.Add(ajuste);

        // linhaPagamento puts the payment text in the star column and the checkbox in the Auto
        // column at the right. The whole line hides unless TemPagamento is true.
        var linhaPagamento = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        linhaPagamento.Bind(Visual.IsVisibleProperty, new Binding("TemPagamento"));
        pilha.Children.Add(linhaPagamento);

        var pagamento = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pagamento, 0);
        pagamento.Bind(TextBlock.TextProperty, new Binding("PagamentoTxt"));
        AutomationProperties.SetAutomationId(pagamento, "darf-pagamento");
        linhaPagamento.Children.Add(pagamento);

        var corrigirPagamento = new CheckBox
        {
            Name = "corrigirPagamento",
            Content = "Corrigir o pagamento",
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(corrigirPagamento, 1);
        // Registering the checkbox in nomes lets it be found by the name corrigirPagamento inside
        // the scope handed to this build of the template.
        nomes.Register("corrigirPagamento", corrigirPagamento);
        AutomationProperties.SetAutomationId(corrigirPagamento, "darf-corrigir-pagamento");
        AutomationProperties.SetName(corrigirPagamento, "Corrigir o dia, a multa, os juros ou a conta deste pagamento");
        linhaPagamento.Children.Add(corrigirPagamento);

        var complemento = new TextBlock { Classes = { "warning" }, TextWrapping = TextWrapping.Wrap };
        complemento.Bind(TextBlock.TextProperty, new Binding("ComplementoTxt"));
        complemento.Bind(Visual.IsVisibleProperty, new Binding("FaltaAComplementar"));
        AutomationProperties.SetAutomationId(complemento, "darf-complemento");
        pilha.Children.Add(complemento);

        // Editar para regravar o pagamento, a multa, os juros ou a conta: acende o
        // interruptor e mostra as cinco caixas.
        var registro = new WrapPanel { Classes = { "linha" } };
        // BoolConverters.Or shows the form when either input is true. For example,
        // MostrarFormularioDePagamento false and the checkbox ticked gives visible; true and
        // unticked gives visible; false and unticked gives hidden. The checkbox can therefore
        // reopen the form for a payment already shown.
        registro.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings =
            {
                new Binding("MostrarFormularioDePagamento"),
                new Binding("IsChecked") { Source = corrigirPagamento }
            }
        });
        pilha.Children.Add(registro);

        var campoData = new StackPanel { Classes = { "campo" } };
        campoData.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Pago em" });
        var dataPagamento = new TextBox { Watermark = "dd/mm/aaaa", Width = 110 };
        // The typed date goes back two-way as text to DataPagamentoDigitada. MascaraDeData is
        // switched on for this box through its attached property.
        dataPagamento.Bind(TextBox.TextProperty, new Binding("DataPagamentoDigitada") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetAutomationId(dataPagamento, "darf-data-pagamento");
        MascaraDeData.SetLigada(dataPagamento, true);
        AutomationProperties.SetName(dataPagamento, "Dia do pagamento deste DARF");
        campoData.Children.Add(dataPagamento);
        registro.Children.Add(campoData);

        var campoPrincipal = new StackPanel { Classes = { "campo" } };
        campoPrincipal.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Principal pago" });
        var valorPago = new TextBox();
        MascaraDeDinheiro.SetLigada(valorPago, true);
        valorPago.Width = 120;
        valorPago.Bind(TextBox.TextProperty, new Binding("ValorPagoDigitado") { Mode = BindingMode.TwoWay });
        // While the box is empty, the watermark shows DevidoFmt as a hint. Multa, juros and the
        // adjusted value follow the same pattern with their own suggested figures.
        valorPago.Bind(TextBox.WatermarkProperty, new Binding("DevidoFmt"));
        AutomationProperties.SetAutomationId(valorPago, "darf-valor-pago");
        AutomationProperties.SetName(valorPago, "Principal pago deste DARF — a multa e os juros vão no registro do pagamento");
        campoPrincipal.Children.Add(valorPago);
        registro.Children.Add(campoPrincipal);

        var campoMulta = new StackPanel { Classes = { "campo" } };
        campoMulta.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Multa paga" });
        var multa = new TextBox { Width = 120 };
        multa.Bind(TextBox.TextProperty, new Binding("MultaDigitada") { Mode = BindingMode.TwoWay });
        multa.Bind(TextBox.WatermarkProperty, new Binding("MultaSugeridaFmt"));
        AutomationProperties.SetAutomationId(multa, "darf-multa");
        AutomationProperties.SetName(multa, "Multa paga neste DARF");
        campoMulta.Children.Add(multa);
        registro.Children.Add(campoMulta);

        var campoJuros = new StackPanel { Classes = { "campo" } };
        campoJuros.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Juros pagos" });
        var juros = new TextBox { Width = 120 };
        juros.Bind(TextBox.TextProperty, new Binding("JurosDigitados") { Mode = BindingMode.TwoWay });
        juros.Bind(TextBox.WatermarkProperty, new Binding("JurosSugeridosFmt"));
        AutomationProperties.SetAutomationId(juros, "darf-juros");
        AutomationProperties.SetName(juros, "Juros pagos neste DARF");
        campoJuros.Children.Add(juros);
        registro.Children.Add(campoJuros);

        var campoConta = new StackPanel { Classes = { "campo" } };
        campoConta.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Pago pela conta" });
        var conta = new ComboBox { Width = 220, PlaceholderText = "escolha a conta" };
        // The ComboBox lists ContasDoPagamento. Its selection is written two-way to
        // ContaDoPagamento, so a value set in the view model also shows as selected here.
        conta.Bind(ItemsControl.ItemsSourceProperty, new Binding("ContasDoPagamento"));
        conta.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ContaDoPagamento") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetAutomationId(conta, "darf-conta-pagamento");
        AutomationProperties.SetName(conta, "Conta pela qual o DARF é pago");
        // Each account in ContasDoPagamento gets the template built by ConstruirItemConta. The selected item
        // is written back two-way to ContaDoPagamento.
        conta.ItemTemplate = new FuncDataTemplate<object>((_, escopo) => ConstruirItemConta(escopo));
        campoConta.Children.Add(conta);
        registro.Children.Add(campoConta);

        var registrar = new Button
        {
            Classes = { "primary" },
            Content = "Registrar pagamento",
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // The button appears only when PodeBaixar is true. It is disabled whenever NaoOcupado on
        // the outer DataContext is false.
        registrar.Bind(Visual.IsVisibleProperty, new Binding("PodeBaixar"));
        registrar.Bind(Button.CommandProperty, DoDarfView("RegistrarPagamentoCommand"));
        // A Binding with no path yields the row's own DataContext, so RegistrarPagamentoCommand
        // receives this DARF's item, not the outer view model that owns the command.
        registrar.Bind(Button.CommandParameterProperty, new Binding());
        registrar.Bind(InputElement.IsEnabledProperty, DoDarfView("NaoOcupado"));
        AutomationProperties.SetAutomationId(registrar, "darf-baixar");
        AutomationProperties.SetName(registrar, "Registrar o pagamento deste DARF");
        registro.Children.Add(registrar);

        // Dois aceleradores no DARF: ajustar à mão e abrir o Sicalc.
        var aceleradores = new WrapPanel { Classes = { "linha" } };
        pilha.Children.Add(aceleradores);

        // The toggle is visible only with MostrarFormularioDePagamento, but its IsChecked state
        // stays when the toggle is hidden. The And binding on ajusteAMao keeps the adjust panel
        // shut in that case.
        var ajustarAMao = new ToggleButton
        {
            Name = "ajustarAMao",
            Classes = { "detalhe" },
            Content = "Ajustar o valor à mão",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Like corrigirPagamento, the toggle is registered under its own name in the template's
        // scope, so both the Name property and the scope carry the same string.
        nomes.Register("ajustarAMao", ajustarAMao);
        ajustarAMao.Bind(Visual.IsVisibleProperty, new Binding("MostrarFormularioDePagamento"));
        AutomationProperties.SetAutomationId(ajustarAMao, "darf-ajuste-abrir");
        AutomationProperties.SetName(ajustarAMao, "Mostrar o ajuste à mão do valor deste DARF");
        aceleradores.Children.Add(ajustarAMao);

        var sicalcAbrir = new ToggleButton
        {
            Name = "sicalcAbrir",
            Classes = { "detalhe" },
            Content = "Para preencher no Sicalc Web",
            VerticalAlignment = VerticalAlignment.Top
        };
        nomes.Register("sicalcAbrir", sicalcAbrir);
        // TemSicalc controls only whether the toggle itself appears. The Sicalc panel below
        // follows only the toggle's IsChecked.
        sicalcAbrir.Bind(Visual.IsVisibleProperty, new Binding("TemSicalc"));
        AutomationProperties.SetAutomationId(sicalcAbrir, "darf-sicalc");
        AutomationProperties.SetName(sicalcAbrir, "Os campos deste DARF para transcrever no Sicalc Web da Receita");
        aceleradores.Children.Add(sicalcAbrir);

        var sicalc = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
        // The panel binds straight to sicalcAbrir.IsChecked through Source, so it needs no
        // view-model flag. Its children are the field list, the notice from SicalcAviso, a fixed
        // note and the action buttons.
        sicalc.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = sicalcAbrir });
        pilha.Children.Add(sicalc);

        var camposSicalc = new ItemsControl();
        // Each entry of SicalcCampos is drawn by ConstruirCampoSicalc. The
        // FuncDataTemplate<object> accepts any item type.
        camposSicalc.Bind(ItemsControl.ItemsSourceProperty, new Binding("SicalcCampos"));
        AutomationProperties.SetAutomationId(camposSicalc, "darf-sicalc-campos");
        camposSicalc.ItemTemplate = new FuncDataTemplate<object>((_, escopo) => ConstruirCampoSicalc(escopo));
        sicalc.Children.Add(camposSicalc);

        var avisoSicalc = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 640
        };
        avisoSicalc.Bind(TextBlock.TextProperty, new Binding("SicalcAviso"));
        AutomationProperties.SetAutomationId(avisoSicalc, "darf-sicalc-aviso");
        sicalc.Children.Add(avisoSicalc);

        sicalc.Children.Add(new TextBlock
        {
            Text = "O valor a recolher é o que o SICALC da Receita calcula no dia do pagamento.",
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap
        });

        var acoesSicalc = new WrapPanel { Classes = { "linha" } };
        sicalc.Children.Add(acoesSicalc);

        var copiar = new Button
        {
            Classes = { "outline" },
            Content = "Copiar os campos",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Copying passes the row as the parameter. Unlike registrar, ajustar and voltar, it is not
        // gated by NaoOcupado.
        copiar.Bind(Button.CommandProperty, DoDarfView("CopiarSicalcCommand"));
        copiar.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetAutomationId(copiar, "darf-sicalc-copiar");
        AutomationProperties.SetName(copiar, "Copiar os campos deste DARF para a área de transferência");
        acoesSicalc.Children.Add(copiar);

        var abrirSicalc = new Button
        {
            Classes = { "link" },
            Content = "Abrir o Sicalc Web",
            VerticalAlignment = VerticalAlignment.Center
        };
        // No CommandParameter is bound here, so AbrirSicalcCommand receives null instead of the
        // row.
        abrirSicalc.Bind(Button.CommandProperty, DoDarfView("AbrirSicalcCommand"));
        ToolTip.SetTip(abrirSicalc, "Abre o Sicalc Web da Receita no navegador, para colar os campos copiados");
        AutomationProperties.SetAutomationId(abrirSicalc, "darf-sicalc-abrir");
        AutomationProperties.SetName(abrirSicalc, "Abrir o Sicalc Web da Receita no navegador");
        acoesSicalc.Children.Add(abrirSicalc);

        var ajusteAMao = new WrapPanel { Classes = { "linha" }, Margin = new Thickness(0, 2, 0, 0) };
        // BoolConverters.And needs both inputs to be true. MostrarFormularioDePagamento true with
        // ajustarAMao checked shows the panel. True with unchecked, or false with either state,
        // hides it.
        ajusteAMao.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("MostrarFormularioDePagamento"),
                new Binding("IsChecked") { Source = ajustarAMao }
            }
        });
        pilha.Children.Add(ajusteAMao);

        var campoAjustado = new StackPanel { Classes = { "campo" } };
        campoAjustado.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Valor do DARF ajustado à mão" });
        var valorAjustado = new TextBox();
        MascaraDeDinheiro.SetLigada(valorAjustado, true);
        valorAjustado.Bind(TextBox.TextProperty, new Binding("ValorAjustadoDigitado") { Mode = BindingMode.TwoWay });
        // While the box is empty, CalculadoFmt shows as the watermark, so the computed value stays
        // visible next to the manual one.
        valorAjustado.Bind(TextBox.WatermarkProperty, new Binding("CalculadoFmt"));
        valorAjustado.Width = 140;
        AutomationProperties.SetAutomationId(valorAjustado, "darf-valor-ajustado");
        AutomationProperties.SetName(valorAjustado, "Valor do DARF ajustado à mão");
        campoAjustado.Children.Add(valorAjustado);
        ajusteAMao.Children.Add(campoAjustado);

        var ajustar = new Button
        {
            Classes = { "secondary" },
            Content = "Ajustar o valor",
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // The enabled state is bound before the command. If the command also reports CanExecute,
        // the button is enabled only when both allow it.
        ajustar.Bind(InputElement.IsEnabledProperty, DoDarfView("NaoOcupado"));
        ajustar.Bind(Button.CommandProperty, DoDarfView("AjustarValorCommand"));
        ajustar.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetAutomationId(ajustar, "darf-ajustar");
        AutomationProperties.SetName(ajustar, "Ajustar à mão o valor deste DARF");
        ajusteAMao.Children.Add(ajustar);

        var voltar = new Button
        {
            Classes = { "link" },
            Content = "Voltar ao calculado",
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // Same null-or-empty test on AjusteTxt as the adjustment footnote, so "Voltar ao
        // calculado" appears exactly when that footnote does.
        voltar.Bind(Visual.IsVisibleProperty, new Binding("AjusteTxt") { Converter = StringConverters.IsNotNullOrEmpty });
        voltar.Bind(InputElement.IsEnabledProperty, DoDarfView("NaoOcupado"));
        voltar.Bind(Button.CommandProperty, DoDarfView("VoltarAoCalculadoCommand"));
        voltar.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetAutomationId(voltar, "darf-voltar-calculado");
        AutomationProperties.SetName(voltar, "Voltar o valor deste DARF ao calculado");
        ajusteAMao.Children.Add(voltar);

        return raiz;
    }

    /// <summary>
    /// The binding path is prefixed with "DataContext." and resolved on the first ItemsControl
    /// ancestor of the bound control. For example, DoDarfView("NaoOcupado") reads that ancestor's
    /// DataContext.NaoOcupado, not the row's. The ComboBox and camposSicalc are ItemsControls too.
    /// No button here sits inside them, but moving a button into one of them would change which
    /// DataContext the lookup reaches.
    /// </summary>
    private static Binding DoDarfView(string caminho) => new($"DataContext.{caminho}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
    };

    /// <summary>Uma conta na lista da conta do pagamento: o nome.</summary>
    private static Control ConstruirItemConta(INameScope nomes)
    {
        // The nomes scope goes unused. Each account item shows only its Nome, taken from the item
        // the ComboBox assigns as DataContext.
        var nome = new TextBlock();
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        return nome;
    }

    /// <summary>Um campo do Sicalc: o número, o rótulo e o valor a digitar lá.</summary>
    private static Control ConstruirCampoSicalc(INameScope nomes)
    {
        // Fixed widths of 40 and 320 keep numbers and labels lined up across every field of every
        // row, and the value takes the remaining width. numero gets no Grid.SetColumn, so it falls
        // in column 0 by default.
        var linha = new Grid { ColumnDefinitions = new ColumnDefinitions("40,320,*"), Margin = new Thickness(0, 1, 0, 1) };
        var numero = new TextBlock { Classes = { "footnote" } };
        numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
        var rotulo = new TextBlock { Classes = { "footnote" }, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(rotulo, 1);
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        // SelectableTextBlock lets the user select and copy a single value by hand. It derives
        // from TextBlock, so binding TextBlock.TextProperty works. Every value shares the
        // automation id darf-sicalc-valor, so items are told apart by position.
        var valor = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        AutomationProperties.SetAutomationId(valor, "darf-sicalc-valor");
        // Placement comes from each child's Grid.Column, not from the order these three children
        // are added.
        linha.Children.Add(numero);
        linha.Children.Add(rotulo);
        linha.Children.Add(valor);
        return linha;
    }
}
