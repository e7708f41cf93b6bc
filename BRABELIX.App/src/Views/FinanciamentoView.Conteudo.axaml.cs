/*
 * Builds the financing screen's control tree in code: a scrolling column with a simulation card,
 * an empty-state prompt, lists of asset financings, closed loans and loans without an asset, and a
 * card with the trunk statement. Every changing value comes from a binding by property name
 * against the inherited DataContext, so each name must match a view-model property exactly.
 * Labelled inputs go through Campo, and list rows come from per-item template factories.
 * Automation ids give tests and screen readers stable handles, and one of them, "fin-principal",
 * is also the empty state's focus target.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class FinanciamentoView : UserControl
{
    /// <summary>
    /// Assigns Content wholesale, so a second call discards the earlier tree and its bindings.
    /// Sections are shown or hidden by bound visibility flags rather than by rebuilding.
    /// </summary>
    private void MontarConteudo()
    {
        // MaxWidth keeps lines readable on wide windows, and the surrounding ScrollViewer lets the
        // column grow vertically past the window height.
        var raiz = new StackPanel
        {
            Margin = new Thickness(24d, 24d, 24d, 24d),
            MaxWidth = 1400d,
            Spacing = 10d,
        };
        Content = new ScrollViewer { Content = raiz };

        raiz.Children.Add(new CabecalhoDaTela
        {
            Titulo = "Financiamento — o extrato do contrato (SAC/PRICE)",
        });

        // Both the text and the visibility read MotivoDaEscrita, and IsNotNullOrEmpty hides the
        // note whenever that value is null or an empty string.
        var motivoEscrita = new TextBlock
        {
            Classes = { "footnote" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("MotivoDaEscrita"),
            [!Visual.IsVisibleProperty] = new Binding("MotivoDaEscrita")
            {
                Converter = StringConverters.IsNotNullOrEmpty,
            },
        };
        AutomationProperties.SetAutomationId(motivoEscrita, "fin-motivo-escrita");
        AutomationProperties.SetName(motivoEscrita, "Por que os botões de gravar estão travados");
        raiz.Children.Add(motivoEscrita);

        // Fixed explanatory text with no binding, so it never changes with the view model.
        raiz.Children.Add(new TextBlock
        {
            Text = "A amortização reduz a dívida e não entra no gasto do mês; só os juros são custo do período.",
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
        });

        var simulacao = new StackPanel { Spacing = 8d };
        raiz.Children.Add(new Border { Classes = { "card" }, Child = simulacao });

        simulacao.Children.Add(new TextBlock { Text = "Simular financiamento", Classes = { "h3" } });

        var linhaSimulacao = new WrapPanel { Classes = { "linha" } };
        simulacao.Children.Add(linhaSimulacao);

        // TextBox.Text binds two-way by default in Avalonia, so the raw typed text flows back into
        // PrincipalTxt as a string. The same holds for the rate and term boxes below.
        var principal = new TextBox
        {
            Width = 150d,
            Watermark = "ex.: 30000,00",
            [!TextBox.TextProperty] = new Binding("PrincipalTxt"),
        };
        // Turns on the money-mask attached behaviour for this box only. The date box further down
        // uses the date mask the same way.
        MascaraDeDinheiro.SetLigada(principal, true);
        AutomationProperties.SetAutomationId(principal, "fin-principal");
        AutomationProperties.SetName(principal, "Valor financiado");
        linhaSimulacao.Children.Add(Campo("Valor financiado", principal));

        var taxa = new TextBox
        {
            Width = 120d,
            Watermark = "ex.: 1,20",
            [!TextBox.TextProperty] = new Binding("TaxaMensalTxt"),
        };
        AutomationProperties.SetAutomationId(taxa, "fin-taxa");
        AutomationProperties.SetName(taxa, "Taxa mensal em porcento");
        linhaSimulacao.Children.Add(Campo("Taxa (% ao mês)", taxa));

        var prazo = new TextBox
        {
            Width = 110d,
            Watermark = "ex.: 36",
            [!TextBox.TextProperty] = new Binding("PrazoTxt"),
        };
        AutomationProperties.SetAutomationId(prazo, "fin-prazo");
        AutomationProperties.SetName(prazo, "Prazo em meses");
        linhaSimulacao.Children.Add(Campo("Prazo (meses)", prazo));

        // Both the option list and the chosen system come from the view model. SelectedItem binds
        // two-way by default, so a pick is written back to SistemaEscolhido.
        var sistema = new ComboBox
        {
            Width = 150d,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Sistemas"),
            [!ComboBox.SelectedItemProperty] = new Binding("SistemaEscolhido"),
        };
        AutomationProperties.SetAutomationId(sistema, "fin-sistema");
        AutomationProperties.SetName(sistema, "Sistema de amortização");
        linhaSimulacao.Children.Add(Campo("Sistema de amortização", sistema));

        // The button has no IsEnabled binding, so it is enabled or disabled only through the bound
        // command.
        var gerar = new Button
        {
            Classes = { "primary" },
            Content = "Gerar tabela",
            [!Button.CommandProperty] = new Binding("GerarCommand"),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        AutomationProperties.SetAutomationId(gerar, "fin-gerar");
        AutomationProperties.SetName(gerar, "Gerar a tabela de parcelas");
        linhaSimulacao.Children.Add(gerar);

        // The whole contract row stays hidden until TemSimulacao is true, so a loan can be named
        // and contracted only after a table has been generated.
        var linhaContrato = new WrapPanel
        {
            Classes = { "linha" },
            [!Visual.IsVisibleProperty] = new Binding("TemSimulacao"),
        };
        simulacao.Children.Add(linhaContrato);

        var descricao = new TextBox
        {
            Width = 240d,
            Watermark = "ex.: Consignado 2026",
            [!TextBox.TextProperty] = new Binding("EmpDescricao"),
        };
        AutomationProperties.SetAutomationId(descricao, "emp-descricao");
        AutomationProperties.SetName(descricao, "Nome do empréstimo");
        linhaContrato.Children.Add(Campo("Nome do empréstimo", descricao));

        var inicio = new TextBox
        {
            Width = 150d,
            Watermark = "dd/mm/aaaa",
            [!TextBox.TextProperty] = new Binding("EmpDataInicio"),
        };
        AutomationProperties.SetAutomationId(inicio, "emp-inicio");
        AutomationProperties.SetName(inicio, "Data de início do contrato");
        MascaraDeData.SetLigada(inicio, true);
        linhaContrato.Children.Add(Campo("Início do contrato", inicio));

        // This binds SelectedIndex rather than SelectedItem. ContaPagadoraEscolhida therefore
        // holds a position in RotulosDeContaPagadora, and it is -1 when nothing is selected. The
        // label list's order must match whatever that index is resolved against.
        var conta = new ComboBox
        {
            Width = 200d,
            [!ItemsControl.ItemsSourceProperty] = new Binding("RotulosDeContaPagadora"),
            [!ComboBox.SelectedIndexProperty] = new Binding("ContaPagadoraEscolhida"),
        };
        AutomationProperties.SetAutomationId(conta, "emp-conta");
        AutomationProperties.SetName(conta, "Conta pagadora das parcelas");
        linhaContrato.Children.Add(Campo("Conta pagadora", conta));

        // IsEnabled follows PodeEscrever, separate from the command. When writing is locked the
        // button greys out, and the footnote at the top explains why.
        var contratar = new Button
        {
            [!InputElement.IsEnabledProperty] = new Binding("PodeEscrever"),
            Content = "Contratar (gera os compromissos)",
            [!Button.CommandProperty] = new Binding("ContratarCommand"),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        AutomationProperties.SetAutomationId(contratar, "emp-contratar");
        AutomationProperties.SetName(contratar, "Gravar o empréstimo e gerar o cronograma de compromissos");
        linhaContrato.Children.Add(contratar);

        var resultado = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Resultado"),
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetAutomationId(resultado, "fin-resultado");
        // A polite live region makes screen readers announce each new Resultado text without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
        simulacao.Children.Add(resultado);

        // FocoId must equal the automation id given to the principal box above. Renaming either
        // one breaks the empty state's jump to that field.
        raiz.Children.Add(new EstadoVazio
        {
            [!EstadoVazio.FraseProperty] = new Binding("MensagemVazio"),
            FraseId = "vazio-financiamento",
            [!Visual.IsVisibleProperty] = new Binding("Vazio"),
            Rotulo = "Simular o primeiro financiamento",
            FocoId = "fin-principal",
        });

        // This heading and the card below share the TemFinanciamentosDeBens flag, so they appear
        // and disappear together.
        raiz.Children.Add(new TextBlock
        {
            Text = "Financiamentos de bens",
            Classes = { "h3" },
            [!Visual.IsVisibleProperty] = new Binding("TemFinanciamentosDeBens"),
        });

        // The template ignores both its item and namescope arguments and builds a fresh row for
        // each item. The ItemsControl sets each row's DataContext to its
        // FinanciamentoDeBemLinhaVM, so the row's bindings resolve against that item.
        var bens = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("FinanciamentosDeBens"),
            ItemTemplate = new FuncDataTemplate<FinanciamentoDeBemLinhaVM>((_, _) => CriarLinhaFinanciamento()),
        };
        AutomationProperties.SetAutomationId(bens, "fin-bens-lista");
        raiz.Children.Add(new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("TemFinanciamentosDeBens"),
            Child = bens,
        });

        // The whole closed-loans block, with its bound title and its list, hides when
        // TemEncerrados is false.
        var encerrados = new StackPanel
        {
            Spacing = 4d,
            [!Visual.IsVisibleProperty] = new Binding("TemEncerrados"),
        };
        AutomationProperties.SetAutomationId(encerrados, "emp-encerrados");
        encerrados.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TituloDosEncerrados"),
            Classes = { "h3" },
            TextWrapping = TextWrapping.Wrap,
        });
        // The items here are plain strings, so each row binds straight to its item, as
        // CriarLinhaDeEncerrado does.
        encerrados.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("EmprestimosEncerrados"),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => CriarLinhaDeEncerrado()),
        });
        raiz.Children.Add(encerrados);

        raiz.Children.Add(new TextBlock
        {
            Text = "Empréstimos contratados (sem bem)",
            Classes = { "h3" },
            [!Visual.IsVisibleProperty] = new Binding("TemEmprestimos"),
        });

        // The same per-item template pattern as the asset list, here with EmprestimoLinhaVM rows
        // built by MontarLinhaDoEmprestimo.
        var emprestimos = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Emprestimos"),
            ItemTemplate = new FuncDataTemplate<EmprestimoLinhaVM>((_, _) => MontarLinhaDoEmprestimo()),
        };
        AutomationProperties.SetAutomationId(emprestimos, "emp-lista");
        raiz.Children.Add(new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("TemEmprestimos"),
            Child = emprestimos,
        });

        // The nested view's DataContext is rebound to the Tronco property, so all of its inner
        // bindings resolve against that object instead of this screen's view model.
        raiz.Children.Add(new Border
        {
            Classes = { "card" },
            Child = new ExtratoTroncoView
            {
                [!StyledElement.DataContextProperty] = new Binding("Tronco"),
            },
        });
    }

    /// <summary>
    /// Wraps a control under a caption label so each field in a wrapping row keeps its label above
    /// it.
    /// </summary>
    /// <summary>Um financiamento encerrado: a frase que o resume.</summary>
    private static Control CriarLinhaDeEncerrado()
    {
        // The footnote class and wrapping let long summary sentences break across lines instead of
        // widening the list.
        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap, Classes = { "footnote" } };
        // An empty Binding() has no path, so it binds to the DataContext itself, which is the
        // string item handed to this row.
        texto.Bind(TextBlock.TextProperty, new Binding());
        return texto;
    }

    /// <summary>
    /// Returns a new panel each call and adds the given control as its child. In Avalonia a control
    /// can have only one parent, so the control must not already be attached elsewhere.
    /// </summary>
    private static StackPanel Campo(string rotulo, Control controle)
    {
        var campo = new StackPanel { Classes = { "campo" } };
        campo.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = rotulo });
        campo.Children.Add(controle);
        return campo;
    }
}
