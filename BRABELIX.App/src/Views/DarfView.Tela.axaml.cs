/*
 * Builds the whole DARF screen in code: a scrolling page whose controls bind by path to properties
 * and commands of whatever DataContext the view receives. MontarTela stacks, from top to bottom, a
 * filter strip, an empty-state panel, two number cards, two fixed notes, a year picker, a chart
 * card and a table card whose rows come from ConstruirLinhaDarf. Boolean bindings drive the
 * visibility of most sections, so the view model decides which parts appear. The chart canvas is
 * registered in a name scope that is attached to the view and completed only after the page is
 * assembled, so the canvas can be found by name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// DARFs — o que se recolhe.
/// </summary>
public partial class DarfView : UserControl
{
    /// <summary>
    /// Static, and takes the view as a parameter; it replaces tela.Content, so each call builds a
    /// fresh control tree and a fresh name scope.
    /// </summary>
    private static void MontarTela(DarfView tela)
    {
        // Names are collected here while controls are created. Register has to run before Complete
        // at the end, because a completed scope refuses further registrations.
        var escopo = new NameScope();

        // MaxWidth caps line length on wide windows. The ScrollViewer around the page lets it
        // scroll vertically when it is taller than the window.
        var pagina = new StackPanel
        {
            Margin = new Thickness(24),
            MaxWidth = 1400,
            Spacing = 10,
        };
        tela.Content = new ScrollViewer { Content = pagina };

        pagina.Children.Add(new CabecalhoDaTela { Titulo = "DARFs" });

        var filtro = new WrapPanel { Classes = { "linha" } };
        // Binding paths are plain strings with no Source, so they resolve against the DataContext
        // each control inherits. A misspelt path is not caught at compile time.
        filtro.Bind(Visual.IsVisibleProperty, new Binding("TemFiltro"));
        AutomationProperties.SetAutomationId(filtro, "darf-filtro");
        var textoDoFiltro = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        textoDoFiltro.Bind(TextBlock.TextProperty, new Binding("FiltroTxt"));
        AutomationProperties.SetAutomationId(textoDoFiltro, "darf-filtro-texto");
        // The Polite live setting lets screen readers announce a change in the filter text without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(textoDoFiltro, AutomationLiveSetting.Polite);
        filtro.Children.Add(textoDoFiltro);
        var mostrarTodos = new Button
        {
            Classes = { "link" },
            Content = "Mostrar todos os DARFs",
            Padding = new Thickness(0, 2, 0, 2),
        };
        mostrarTodos.Bind(Button.CommandProperty, new Binding("MostrarTodosCommand"));
        AutomationProperties.SetAutomationId(mostrarTodos, "darf-mostrar-todos");
        // The accessible name is longer than the visible caption, so it tells screen reader users
        // that the button drops the competence filter.
        AutomationProperties.SetName(mostrarTodos, "Mostrar todos os DARFs, sem o filtro da competência");
        filtro.Children.Add(mostrarTodos);
        pagina.Children.Add(filtro);

        // The label and route are fixed here, while the sentence comes from MensagemVazio. The
        // panel shows only while Vazio is true.
        var vazio = new EstadoVazio
        {
            FraseId = "vazio-darf",
            Rotulo = "Apurar renda variável",
            Rota = "tela.apuracao-rv",
        };
        vazio.Bind(EstadoVazio.FraseProperty, new Binding("MensagemVazio"));
        vazio.Bind(Visual.IsVisibleProperty, new Binding("Vazio"));
        pagina.Children.Add(vazio);

        var numeros = new WrapPanel { Classes = { "numeros" } };
        numeros.Bind(Visual.IsVisibleProperty, new Binding("TemNumerosDosDarfs"));
        AutomationProperties.SetAutomationId(numeros, "darf-numeros");
        var aRecolher = new CartaoDeNumero
        {
            Rotulo = "A RECOLHER",
            ValorId = "darf-kpi-a-recolher",
        };
        // The "destaque" class lets styles single out the amount-to-collect card from the due-date
        // card.
        aRecolher.Classes.Set("destaque", true);
        aRecolher.Bind(CartaoDeNumero.ValorProperty, new Binding("ARecolherGrandeFmt"));
        aRecolher.Bind(CartaoDeNumero.DetalheProperty, new Binding("ARecolherDetalhe"));
        numeros.Children.Add(aRecolher);
        var vencimento = new CartaoDeNumero
        {
            Rotulo = "PRÓXIMO VENCIMENTO",
            ValorId = "darf-kpi-vencimento",
        };
        vencimento.Bind(CartaoDeNumero.ValorProperty, new Binding("ProximoVencimentoFmt"));
        vencimento.Bind(CartaoDeNumero.DetalheProperty, new Binding("ProximoVencimentoDetalhe"));
        numeros.Children.Add(vencimento);
        pagina.Children.Add(numeros);

        // Both notes carry fixed text with no bindings, so changing their wording means editing
        // these literals.
        pagina.Children.Add(new NotaRecolhida
        {
            Texto = "Abaixo do piso de R$ 10 não se recolhe: a lei manda somar ao próximo DARF do mesmo código, e a soma é automática — a linha diz de quais meses (Lei 9.430/1996, art. 68 §1º).",
            Chamada = "Abaixo do piso de R$ 10 não se recolhe: soma ao próximo DARF do mesmo código.",
            NotaId = "darf-nota-piso",
        });
        pagina.Children.Add(new NotaRecolhida
        {
            Chamada = "Vencido e não pago: multa e juros de mora estimados para hoje.",
            Texto = "Multa e juros de mora (DARF vencido e não pago): a estimativa para hoje segue a Lei 9.430/1996, art. 61 — 0,33 % por dia de atraso até 20 %, e a SELIC de cada mês seguinte ao vencimento mais 1 % no mês do pagamento. O valor a recolher é o que o SICALC da Receita calcula no dia do pagamento. O vencimento é o último dia útil do mês seguinte à competência, considerando os feriados nacionais previstos em lei federal; feriado estadual ou municipal não entra nesta conta — se a data cair num feriado da sua praça, confira o prazo no SICALC da Receita.",
            NotaId = "darf-aviso-mora",
        });

        var campoAno = new StackPanel
        {
            Classes = { "campo" },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The whole year field, label included, is hidden unless TemVariosAnos is true.
        campoAno.Bind(Visual.IsVisibleProperty, new Binding("TemVariosAnos"));
        campoAno.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Ano" });
        var ano = new ComboBox { MinWidth = 150 };
        ano.Bind(ItemsControl.ItemsSourceProperty, new Binding("Anos"));
        // TwoWay, so picking a year writes AnoEscolhido back to the view model as well as
        // reflecting it.
        ano.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("AnoEscolhido") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetAutomationId(ano, "darf-ano");
        AutomationProperties.SetName(ano, "Ano dos DARFs");
        campoAno.Children.Add(ano);
        pagina.Children.Add(campoAno);

        var cartaoDoGrafico = new Border { Classes = { "card" } };
        cartaoDoGrafico.Bind(Visual.IsVisibleProperty, new Binding("MostraGraficoDoAno"));
        AutomationProperties.SetAutomationId(cartaoDoGrafico, "darf-grafico-ano");
        var conteudoDoGrafico = new StackPanel { Spacing = 6 };
        var tituloDoGrafico = new TextBlock { Classes = { "h3" } };
        tituloDoGrafico.Bind(TextBlock.TextProperty, new Binding("TituloDoGrafico"));
        AutomationProperties.SetAutomationId(tituloDoGrafico, "darf-grafico-ano-titulo");
        conteudoDoGrafico.Children.Add(tituloDoGrafico);
        // Horizontal scrolling appears only when the chart is wider than the card. Vertical
        // scrolling is disabled, so the height follows the content.
        var rolagemDoGrafico = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The canvas holds only drawn shapes. This non-focusable Label wraps it and takes its
        // automation name from GraficoDoAno.Descricao, which gives the chart a text description
        // for screen readers.
        var vozDoGrafico = new Label
        {
            Padding = new Thickness(0),
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 2),
        };
        AutomationProperties.SetAutomationId(vozDoGrafico, "darf-grafico-ano-voz");
        vozDoGrafico.Bind(AutomationProperties.NameProperty, new Binding("GraficoDoAno.Descricao"));
        var telaDoImposto = new Canvas
        {
            Name = "TelaImpostoDoAno",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Setting Name alone is not enough; the canvas must also be registered in escopo, or a
        // lookup of "TelaImpostoDoAno" against the view will not find it.
        escopo.Register("TelaImpostoDoAno", telaDoImposto);
        vozDoGrafico.Content = telaDoImposto;
        rolagemDoGrafico.Content = vozDoGrafico;
        conteudoDoGrafico.Children.Add(rolagemDoGrafico);
        cartaoDoGrafico.Child = conteudoDoGrafico;
        pagina.Children.Add(cartaoDoGrafico);

        var cartaoDaTabela = new Border { Classes = { "card" } };
        var conteudoDaTabela = new StackPanel { Spacing = 4 };

        // The first column's 1240 cap matches the header's MaxWidth, so the header never grows
        // past that width.
        var moldura = new Grid { Margin = new Thickness(12, 0, 12, 0) };
        moldura.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MaxWidth = 1240 });
        moldura.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var cabecalho = new Grid
        {
            Classes = { "cabecalho-tabela" },
            Margin = new Thickness(0),
            MaxWidth = 1240,
        };
        AutomationProperties.SetAutomationId(cabecalho, "darf-cabecalho");
        // There are seven columns weighted 3,2,2,2,4,2,2, which is 17 stars. At 1240 px one star
        // is about 73 px, so "Situação" gets about 292 px and "Código e contribuinte" about 219
        // px. The MinWidth values keep each column readable when the window is narrow.
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3, GridUnitType.Star)) { MinWidth = 120 });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 70 });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 80 });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 80 });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(4, GridUnitType.Star)) { MinWidth = 90 });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 90 });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)) { MinWidth = 80 });

        // Local helper that places one header TextBlock in column indice of cabecalho. Only the
        // two longest headings are allowed to wrap.
        void Coluna(int indice, string texto, bool quebra)
        {
            var celula = new TextBlock { Text = texto, Classes = { "coluna" } };
            if (quebra)
                celula.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(celula, indice);
            cabecalho.Children.Add(celula);
        }

        Coluna(0, "Código e contribuinte", true);
        Coluna(1, "Competência", false);
        Coluna(2, "Valor", false);
        Coluna(3, "Vencimento", false);
        Coluna(4, "Situação", false);
        Coluna(5, "Calculado e pago", true);
        Coluna(6, "Diferença", false);
        moldura.Children.Add(cabecalho);
        conteudoDaTabela.Children.Add(moldura);

        var motivo = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
        };
        motivo.Bind(TextBlock.TextProperty, new Binding("MotivoDaEscrita"));
        // The same text drives visibility through IsNotNullOrEmpty, so the note hides when
        // MotivoDaEscrita is null or "". No separate flag is needed.
        motivo.Bind(Visual.IsVisibleProperty, new Binding("MotivoDaEscrita") { Converter = StringConverters.IsNotNullOrEmpty });
        AutomationProperties.SetAutomationId(motivo, "darf-motivo-escrita");
        AutomationProperties.SetName(motivo, "Por que os botões de gravar estão travados");
        conteudoDaTabela.Children.Add(motivo);

        // The template is typed to DarfLinhaVM, so items of any other type in Linhas get no row
        // from ConstruirLinhaDarf.
        var linhas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DarfLinhaVM>((_, escopo) => ConstruirLinhaDarf(escopo)),
        };
        // Rows come from Darfs. The template lambda ignores its item and passes ConstruirLinhaDarf
        // the name scope the template supplies for each row. That parameter shadows the page's
        // escopo, so names created inside a row stay in that row's scope.
        linhas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Darfs"));
        conteudoDaTabela.Children.Add(linhas);

        var resultado = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
        };
        resultado.Bind(TextBlock.TextProperty, new Binding("ResultadoBaixa"));
        // The outcome message appears only while TemResultadoBaixa is true. Its Polite setting
        // makes screen readers announce the new text when it changes.
        resultado.Bind(Visual.IsVisibleProperty, new Binding("TemResultadoBaixa"));
        AutomationProperties.SetAutomationId(resultado, "darf-resultado-baixa");
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
        conteudoDaTabela.Children.Add(resultado);

        cartaoDaTabela.Child = conteudoDaTabela;
        pagina.Children.Add(cartaoDaTabela);

        // The scope is attached to the view first and completed last, after every Register call
        // has run.
        NameScope.SetNameScope(tela, escopo);
        escopo.Complete();
    }
}
