/*
 * Builds the whole pension screen in code as one scrolling column of sections, with every binding
 * left without a Source so it resolves against the view's DataContext. Visibility is driven in two
 * ways: flags on the view-model (Vazio, TemPlanosParaAporte, TemSemRegime, PodeEscrever and
 * others) and toggle buttons whose IsChecked is read directly by the cards they open. Two forms,
 * one for a plan outside the tax return and one for the employer's contribution, push their text
 * fields into view-model properties and run commands. Below them, a read-only grid lists the
 * year's withdrawals, with an optional per-withdrawal explanation, and a final table shows plans
 * with no regime chosen. The four named controls are registered in a NameScope that is attached to
 * the view and sealed at the end of Build, and Identificar stamps automation ids and names
 * throughout.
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
using System;

namespace BRABELIX.App.Views;

public partial class PrevidenciaView : UserControl
{
    /// <summary>
    /// Creates every control and attaches the tree as view.Content, so it replaces whatever content
    /// the view had; nothing binds until the view has a DataContext, which the children inherit.
    /// </summary>
    private static void Build(System.IServiceProvider servicos, PrevidenciaView view)
    {
        // Only the controls passed to Register below go into this scope; it is attached to the
        // view at the very end of Build.
        var escopo = new NameScope();

        // MaxWidth keeps the column from stretching on wide windows, and the ScrollViewer lets the
        // tall stack scroll instead of being clipped.
        var raiz = new StackPanel { Margin = new Thickness(24), MaxWidth = 1180, Spacing = 12 };
        view.Content = new ScrollViewer { Content = raiz };

        // Abas da renda fixa
        var abasLugar = Identificar(new Panel(), "rf-abas-lugar");
        // The tabs show only when Abas is not null.
        abasLugar.Bind(Visual.IsVisibleProperty, new Binding("Abas") { Converter = ObjectConverters.IsNotNull });
        // The tab view gets Abas itself as its DataContext, so its own bindings resolve against
        // that object rather than this screen's view-model.
        var abas = new AbasDaRendaFixaView();
        abas.Bind(StyledElement.DataContextProperty, new Binding("Abas"));
        abasLugar.Children.Add(abas);
        raiz.Children.Add(abasLugar);

        // Cabeçalho com as ações
        var abrirPlanoFora = new ToggleButton
        {
            Name = "AbrirPlanoFora",
            Classes = { "secao", "novo" },
            Content = "Novo PGBL fora da declaração",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // ToggleButton.IsChecked binds two ways by default; OneTime reads AbrirOPlanoAoEntrar once
        // to decide whether the form starts open, and later clicks never write back to the
        // view-model.
        abrirPlanoFora.Bind(ToggleButton.IsCheckedProperty, new Binding("AbrirOPlanoAoEntrar") { Mode = BindingMode.OneTime });
        ToolTip.SetTip(abrirPlanoFora, "Registra o plano PGBL que a declaração não traz, com o saldo do extrato na data de corte");
        Identificar(abrirPlanoFora, "previdencia-fora-abrir", "Abrir o cadastro do plano PGBL que não está na declaração");
        escopo.Register("AbrirPlanoFora", abrirPlanoFora);

        var abrirAporte = new ToggleButton
        {
            Name = "AbrirAporte",
            Classes = { "secao", "novo" },
            Content = "Aporte da empresa",
            VerticalAlignment = VerticalAlignment.Center,
        };
        abrirAporte.Bind(Visual.IsVisibleProperty, new Binding("TemPlanosParaAporte"));
        ToolTip.SetTip(abrirAporte, "Registra a parte que a empresa paga no seu plano");
        Identificar(abrirAporte, "previdencia-aporte-abrir", "Abrir o registro do aporte da empresa");
        escopo.Register("AbrirAporte", abrirAporte);

        var acoes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        acoes.Children.Add(abrirPlanoFora);
        acoes.Children.Add(abrirAporte);

        // The action buttons are handed to the header as its Acoes rather than added to the root
        // stack.
        var cabecalho = new CabecalhoDaTela { Name = "Cabecalho", Titulo = "Previdência — resgates do ano", Acoes = acoes };
        escopo.Register("Cabecalho", cabecalho);
        raiz.Children.Add(cabecalho);

        // Números do ano
        var numeros = new WrapPanel { Classes = { "numeros" } };
        numeros.Bind(Visual.IsVisibleProperty, new Binding("!Vazio"));
        numeros.Children.Add(Cartao("PLANOS", "PlanosFmt", "cadastrados em Aplicações", "previdencia-kpi-planos"));
        numeros.Children.Add(Cartao("RESGATES NO ANO", "ResgatesFmt", "cada um com o seu imposto", "previdencia-kpi-resgates"));
        numeros.Children.Add(Cartao("IMPOSTO DO ANO", "TotalFmt", "a soma dos resgates, pelo serviço", "previdencia-kpi-imposto"));
        raiz.Children.Add(numeros);

        var vazio = new EstadoVazio { FraseId = "previdencia-vazio", Rota = "tela.aplicacoes" };
        // The empty state's phrase and label both come from the view-model; only its id and Rota
        // are fixed here.
        vazio.Bind(EstadoVazio.FraseProperty, new Binding("MensagemVazio"));
        vazio.Bind(Visual.IsVisibleProperty, new Binding("Vazio"));
        vazio.Bind(EstadoVazio.RotuloProperty, new Binding("RotuloDoVazio"));
        raiz.Children.Add(vazio);

        // Plano PGBL fora da declaração
        var cartaoFora = Identificar(new Border { Classes = { "card" } }, "previdencia-fora");
        // The card's visibility is bound to the toggle itself through Source, so whether the form
        // is open is held only by the view, not by the view-model.
        cartaoFora.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = abrirPlanoFora });
        var fora = new StackPanel { Spacing = 8 };
        cartaoFora.Child = fora;

        fora.Children.Add(new TextBlock { Text = "Plano PGBL que não está na declaração", Classes = { "h3" } });
        fora.Children.Add(new NotaRecolhida
        {
            NotaId = "previdencia-fora-porque",
            Chamada = "Registre o plano com o saldo do extrato na data de corte.",
            Texto = "O saldo do PGBL não vai para Bens e Direitos: a declaração mostra só o que você pagou no ano, em Pagamentos efetuados. Registre o plano com o saldo do extrato na data de corte. O extrato de previdência do BTG Pactual em PDF entra por Arquivo › Importar arquivo…; o extrato em imagem não é lido: digite o saldo aqui.",
        });

        // The Open Finance block appears only when TemPosicoesDoOf is true and otherwise takes no
        // space.
        var posicoes = new StackPanel { Spacing = 4 };
        posicoes.Bind(Visual.IsVisibleProperty, new Binding("TemPosicoesDoOf"));
        posicoes.Children.Add(new TextBlock { Text = "Posições de previdência que o Open Finance informou", FontWeight = FontWeight.SemiBold });
        var listaDePosicoes = Identificar(new ItemsControl(), "previdencia-of-posicoes");
        listaDePosicoes.Bind(ItemsControl.ItemsSourceProperty, new Binding("PosicoesDoOf"));
        // The template is typed to PosicaoDoOfVM, and its lambda runs for each item, building a
        // new row through CriarLinhaPosicao every time.
        listaDePosicoes.ItemTemplate = new FuncDataTemplate<PosicaoDoOfVM>((_, _) => CriarLinhaPosicao());
        posicoes.Children.Add(listaDePosicoes);
        fora.Children.Add(posicoes);

        var linhaDoPlano = new WrapPanel { Classes = { "linha" } };
        var instituicao = Identificar(new TextBox { MinWidth = 200, Watermark = "Exemplo: Bradesco Vida e Previdência" },
            "previdencia-fora-instituicao", "Instituição que administra o plano");
        // TextBox.Text binds two ways by default, so each edit in these boxes is written straight
        // into the matching New... property on the view-model.
        instituicao.Bind(TextBox.TextProperty, new Binding("NovaInstituicao"));
        linhaDoPlano.Children.Add(Campo("Instituição", instituicao));

        var nome = Identificar(new TextBox { MinWidth = 200, Watermark = "Exemplo: PGBL da empresa" },
            "previdencia-fora-nome", "Nome do plano de previdência");
        nome.Bind(TextBox.TextProperty, new Binding("NovoNome"));
        linhaDoPlano.Children.Add(Campo("Nome do plano", nome));

        // The type is fixed text, not an input, because this form only registers PGBL plans; the
        // top margin of 6 moves it down within its field.
        var tipo = Identificar(new TextBlock { Text = "PGBL", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) },
            "previdencia-fora-tipo");
        linhaDoPlano.Children.Add(Campo("Tipo", tipo));

        // The choices come from the static PrevidenciaViewModel.Regimes list, while the selected
        // one goes two ways to NovoRegime on the instance.
        var regime = Identificar(new ComboBox { ItemsSource = PrevidenciaViewModel.Regimes, MinWidth = 170 },
            "previdencia-fora-regime", "Regime de tributação do plano");
        regime.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NovoRegime"));
        linhaDoPlano.Children.Add(Campo("Regime", regime));
        fora.Children.Add(linhaDoPlano);

        var linhaDoSaldo = new WrapPanel { Classes = { "linha" } };
        var titular = Identificar(new ComboBox { MinWidth = 200 }, "previdencia-fora-titular", "Titular do plano");
        // The holder list comes from Pessoas, and the selection is written back to NovoTitular.
        titular.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pessoas"));
        titular.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NovoTitular"));
        // The template is typed to object because Titulares may hold any item type;
        // CriarTexto shows its name.
        titular.ItemTemplate = new FuncDataTemplate<object>((_, _) => CriarTexto("Nome"));
        linhaDoSaldo.Children.Add(Campo("Titular", titular));

        var dataDoSaldo = new TextBox();
        // Turns on the MascaraDeData attached property for this box; the text, in the dd/mm/aaaa
        // form the watermark shows, is bound as a string to NovaData.
        MascaraDeData.SetLigada(dataDoSaldo, true);
        dataDoSaldo.Bind(TextBox.TextProperty, new Binding("NovaData"));
        dataDoSaldo.MinWidth = 110;
        dataDoSaldo.Watermark = "dd/mm/aaaa";
        Identificar(dataDoSaldo, "previdencia-fora-data", "Data do saldo do plano, a de corte");
        linhaDoSaldo.Children.Add(Campo("Data do saldo", dataDoSaldo));

        var saldo = Identificar(new TextBox { MinWidth = 130, Watermark = "Exemplo: 12.345,67" },
            "previdencia-fora-saldo", "Saldo do plano na data, como está no extrato");
        saldo.Bind(TextBox.TextProperty, new Binding("NovoSaldo"));
        linhaDoSaldo.Children.Add(Campo("Saldo no extrato", saldo));

        var registrarPlano = Identificar(new Button { VerticalAlignment = VerticalAlignment.Bottom, Classes = { "secondary" }, Content = "Registrar o plano" },
            "previdencia-fora-cadastrar", "Registrar o plano PGBL com o saldo na data");
        // Clicking runs CadastrarPlanoCommand on the view-model, which reads the New... properties
        // filled in above.
        registrarPlano.Bind(Button.CommandProperty, new Binding("CadastrarPlanoCommand"));
        registrarPlano.Bind(InputElement.IsEnabledProperty, new Binding("PodeEscrever"));
        linhaDoSaldo.Children.Add(registrarPlano);
        fora.Children.Add(linhaDoSaldo);
        raiz.Children.Add(cartaoFora);

        // Aporte da empresa
        var lugarDoAporte = new Panel();
        lugarDoAporte.Bind(Visual.IsVisibleProperty, new Binding("TemPlanosParaAporte"));
        var cartaoAporte = Identificar(new Border { Classes = { "card" } }, "previdencia-aporte-empresa");
        cartaoAporte.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = abrirAporte });
        var aporte = new StackPanel { Spacing = 8 };
        cartaoAporte.Child = aporte;

        aporte.Children.Add(new TextBlock { Text = "Aporte da empresa", Classes = { "h3" } });
        aporte.Children.Add(new NotaRecolhida
        {
            NotaId = "previdencia-aporte-porque",
            Chamada = "O saldo do plano sobe, sem sair da sua conta.",
            Texto = "A parte que a empresa paga no seu plano: o saldo do plano sobe, sem sair da sua conta, sem dedução e sem receita. A parte que você paga, no contracheque ou pela conta, é um lançamento na categoria da previdência e vai para Pagamentos efetuados.",
        });

        var linhaDoAporte = new WrapPanel { Classes = { "linha" } };
        var planoDoAporte = Identificar(new ComboBox { MinWidth = 220 }, "previdencia-aporte-plano", "Plano que recebeu o aporte da empresa");
        planoDoAporte.Bind(ItemsControl.ItemsSourceProperty, new Binding("PlanosParaAporte"));
        planoDoAporte.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("PlanoDoAporte"));
        // Each plan in the list is shown by its Rotulo text, through CriarTexto.
        planoDoAporte.ItemTemplate = new FuncDataTemplate<object>((_, _) => CriarTexto("Rotulo"));
        linhaDoAporte.Children.Add(Campo("Plano", planoDoAporte));

        var dataDoAporte = new TextBox();
        MascaraDeData.SetLigada(dataDoAporte, true);
        dataDoAporte.Bind(TextBox.TextProperty, new Binding("DataDoAporte"));
        dataDoAporte.MinWidth = 110;
        dataDoAporte.Watermark = "dd/mm/aaaa";
        Identificar(dataDoAporte, "previdencia-aporte-data", "Data do aporte da empresa");
        linhaDoAporte.Children.Add(Campo("Data", dataDoAporte));

        var valorDoAporte = Identificar(new TextBox { MinWidth = 120, Watermark = "Exemplo: 350,00" },
            "previdencia-aporte-valor", "Valor que a empresa aportou");
        valorDoAporte.Bind(TextBox.TextProperty, new Binding("ValorDoAporte"));
        linhaDoAporte.Children.Add(Campo("Valor", valorDoAporte));

        var registrarAporte = Identificar(new Button { VerticalAlignment = VerticalAlignment.Bottom, Classes = { "secondary" }, Content = "Registrar o aporte da empresa" },
            "previdencia-aporte-registrar", "Registrar o aporte da empresa no plano");
        // The contribution is registered from PlanoDoAporte, DataDoAporte and ValorDoAporte, under
        // the same PodeEscrever gate as the plan form.
        registrarAporte.Bind(Button.CommandProperty, new Binding("RegistrarAporteDaEmpresaCommand"));
        registrarAporte.Bind(InputElement.IsEnabledProperty, new Binding("PodeEscrever"));
        linhaDoAporte.Children.Add(registrarAporte);
        aporte.Children.Add(linhaDoAporte);
        lugarDoAporte.Children.Add(cartaoAporte);
        raiz.Children.Add(lugarDoAporte);

        var aportes = new StackPanel { Spacing = 2 };
        // The list of recorded contributions is independent of the form card, so it stays visible
        // while the form is closed.
        aportes.Bind(Visual.IsVisibleProperty, new Binding("TemAportesDaEmpresa"));
        aportes.Children.Add(new TextBlock { Text = "Aportes da empresa", Classes = { "rotulo" } });
        var listaDeAportes = Identificar(new ItemsControl(), "previdencia-aporte-lista");
        listaDeAportes.Bind(ItemsControl.ItemsSourceProperty, new Binding("AportesDaEmpresa"));
        listaDeAportes.Bind(Visual.IsVisibleProperty, new Binding("TemAportesDaEmpresa"));
        // Each AporteDaEmpresaVM item gets its row from CriarLinhaAporte.
        listaDeAportes.ItemTemplate = new FuncDataTemplate<AporteDaEmpresaVM>((_, _) => CriarLinhaAporte());
        aportes.Children.Add(listaDeAportes);
        raiz.Children.Add(aportes);

        // Avisos
        var voz = new TextBlock { Classes = { "pendente" }, TextWrapping = TextWrapping.Wrap };
        voz.Bind(TextBlock.TextProperty, new Binding("Voz"));
        voz.Bind(Visual.IsVisibleProperty, new Binding("TemVoz"));
        Identificar(voz, "previdencia-fora-voz");
        // Polite makes screen readers announce new Voz text when they are idle, without
        // interrupting what is being read.
        AutomationProperties.SetLiveSetting(voz, AutomationLiveSetting.Polite);
        raiz.Children.Add(voz);

        var motivo = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
        motivo.Bind(TextBlock.TextProperty, new Binding("MotivoDaEscrita"));
        // The explanation is shown only while writing is blocked, and it pairs with the disabled
        // buttons above.
        motivo.Bind(Visual.IsVisibleProperty, new Binding("!PodeEscrever"));
        Identificar(motivo, "previdencia-motivo");
        raiz.Children.Add(motivo);

        // Resgates do ano
        var grade = Identificar(new DataGrid { IsReadOnly = true, MinHeight = 160 }, "previdencia-grade");
        grade.Bind(DataGrid.ItemsSourceProperty, new Binding("Resgates"));
        grade.Bind(Visual.IsVisibleProperty, new Binding("!Vazio"));
        grade.Columns.Add(new DataGridTextColumn { Header = "Plano", Binding = new Binding("Plano") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new Binding("Tipo") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Regime", Binding = new Binding("Regime") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Resgate", Binding = new Binding("DataFmt") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Prazo", Binding = new Binding("PrazoFmt") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Aportes", Binding = new Binding("AportesFmt") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Valor", Binding = new Binding("ResgateFmt") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Base", Binding = new Binding("BaseFmt") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Alíquota", Binding = new Binding("AliquotaFmt") });
        grade.Columns.Add(new DataGridTextColumn { Header = "Imposto", Binding = new Binding("ImpostoFmt") });
        raiz.Children.Add(grade);

        var porQueAbrir = new ToggleButton
        {
            Name = "PorQueAbrir",
            Classes = { "detalhe" },
            Content = "Como cada imposto foi calculado",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        porQueAbrir.Bind(Visual.IsVisibleProperty, new Binding("!Vazio"));
        Identificar(porQueAbrir, "previdencia-porque-abrir", "Mostrar a conta de cada resgate: a base, os aportes e a alíquota");
        escopo.Register("PorQueAbrir", porQueAbrir);
        raiz.Children.Add(porQueAbrir);

        var porque = Identificar(new ItemsControl(), "previdencia-porque", "Como cada imposto foi calculado");
        // Both this explanation list and the grid read the same Resgates collection, so each item
        // has one row in the grid and one entry here, built by CriarObservacao.
        porque.Bind(ItemsControl.ItemsSourceProperty, new Binding("Resgates"));
        porque.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = porQueAbrir });
        porque.ItemTemplate = new FuncDataTemplate<object>((_, _) => CriarObservacao());
        raiz.Children.Add(porque);

        var total = new TextBlock { Classes = { "h3" } };
        // StringFormat puts the already formatted total into a sentence: if TotalFmt holds X, the
        // text reads "Imposto do ano: X".
        total.Bind(TextBlock.TextProperty, new Binding("TotalFmt") { StringFormat = "Imposto do ano: {0}" });
        total.Bind(Visual.IsVisibleProperty, new Binding("!Vazio"));
        Identificar(total, "previdencia-total");
        raiz.Children.Add(total);

        // Planos sem regime escolhido
        var semRegime = Identificar(new StackPanel { Spacing = 8 }, "previdencia-sem-regime");
        // The whole block, title, header, list and note, is hidden when TemSemRegime is false.
        semRegime.Bind(Visual.IsVisibleProperty, new Binding("TemSemRegime"));

        var tituloSemRegime = Identificar(new TextBlock { Classes = { "h3" } }, "previdencia-sem-regime-titulo");
        tituloSemRegime.Bind(TextBlock.TextProperty, new Binding("SemRegimeTituloTxt"));
        semRegime.Children.Add(tituloSemRegime);

        // The seven column widths here must match the row template used by CriarLinhaPlanoSemRegime,
        // or the headers will not sit over their values; the last Auto column has no header.
        var cabecalhoSemRegime = Identificar(new Grid { ColumnDefinitions = new ColumnDefinitions("2*,70,*,*,*,1.4*,Auto") },
            "previdencia-sem-regime-cabecalho");
        // Columns 2 to 5 hold amounts, so their titles are right-aligned, and the three long
        // titles in columns 3 to 5 are allowed to wrap.
        cabecalhoSemRegime.Children.Add(CabecalhoDaGrade(0, "Plano", false, false));
        cabecalhoSemRegime.Children.Add(CabecalhoDaGrade(1, "Tipo", false, false));
        cabecalhoSemRegime.Children.Add(CabecalhoDaGrade(2, "Saldo", false, true));
        cabecalhoSemRegime.Children.Add(CabecalhoDaGrade(3, "Base se resgatasse hoje", true, true));
        cabecalhoSemRegime.Children.Add(CabecalhoDaGrade(4, "Retido no progressivo", true, true));
        cabecalhoSemRegime.Children.Add(CabecalhoDaGrade(5, "Imposto no regressivo", true, true));
        semRegime.Children.Add(cabecalhoSemRegime);

        var listaSemRegime = Identificar(new ItemsControl(), "previdencia-sem-regime-lista", "Planos sem regime escolhido");
        listaSemRegime.Bind(ItemsControl.ItemsSourceProperty, new Binding("PlanosSemRegime"));
        // Each PlanoSemRegimeLinha is laid out by CriarLinhaPlanoSemRegime under the header grid
        // above.
        listaSemRegime.ItemTemplate = new FuncDataTemplate<PlanoSemRegimeLinha>((_, _) => CriarLinhaPlanoSemRegime());
        semRegime.Children.Add(listaSemRegime);

        semRegime.Children.Add(Identificar(new TextBlock
        {
            Text = "A escolha do regime é feita no primeiro resgate, em Aplicações.",
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
        }, "previdencia-sem-regime-nota"));
        raiz.Children.Add(semRegime);

        // After the scope is attached, lookups by name on the view, such as for "PorQueAbrir", go
        // through this scope.
        NameScope.SetNameScope(view, escopo);
        // Complete seals the scope, and registering another name after it raises an exception, so
        // every Register call has to come before this line.
        escopo.Complete();
    }

    /// <summary>
    /// Builds one figure card with a fixed label and detail and a value bound to the given path;
    /// for example, Cartao("PLANOS", "PlanosFmt", ...) shows whatever text PlanosFmt holds.
    /// </summary>
    private static CartaoDeNumero Cartao(string rotulo, string caminho, string detalhe, string valorId)
    {
        var cartao = new CartaoDeNumero { Rotulo = rotulo };
        cartao.Bind(CartaoDeNumero.ValorProperty, new Binding(caminho));
        cartao.Detalhe = detalhe;
        cartao.ValorId = valorId;
        return cartao;
    }

    /// <summary>
    /// Stacks a small label above any input control in a "campo" styled panel and returns that
    /// panel, which then goes into the row in the input's place.
    /// </summary>
    private static StackPanel Campo(string rotulo, Control entrada)
    {
        var campo = new StackPanel { Classes = { "campo" } };
        campo.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = rotulo });
        campo.Children.Add(entrada);
        return campo;
    }

    /// <summary>
    /// Builds a column title for the no-regime header grid: Grid.SetColumn places it, quebra turns
    /// on wrapping and aDireita right-aligns it.
    /// </summary>
    private static TextBlock CabecalhoDaGrade(int coluna, string texto, bool quebra, bool aDireita)
    {
        var titulo = new TextBlock { Text = texto, Classes = { "cabecalho-grade" } };
        Grid.SetColumn(titulo, coluna);
        if (quebra)
            titulo.TextWrapping = TextWrapping.Wrap;
        if (aDireita)
            titulo.HorizontalAlignment = HorizontalAlignment.Right;
        return titulo;
    }

    /// <summary>
    /// Always sets the automation id and sets the accessible name only when nome is given, so a
    /// call such as Identificar(panel, "rf-abas-lugar") leaves the name unset. Because it returns
    /// the same element as T, it can wrap a new control inline and still give back the typed
    /// control.
    /// </summary>
    private static T Identificar<T>(T elemento, string id, string nome = null) where T : StyledElement
    {
        AutomationProperties.SetAutomationId(elemento, id);
        if (nome != null)
            AutomationProperties.SetName(elemento, nome);
        return elemento;
    }
}
