/*
 * Builds the visual tree for one statement line of the Open Finance import entirely in code. For
 * each item the static template calls ConstruirLinha, which stacks a header grid on top of four
 * sections that show or hide themselves. Every control binds by property name to the row's
 * DataContext. Boolean properties such as MostrarCategoria, EhDividendo, EhDividendoDoExterior and
 * MostrarTransferencia decide which sections appear. Campo and Voz supply the labelled field and
 * the announced footnote shared by the two dividend sections. Only the two create buttons look
 * outside the row, binding their enablement to PodeEditar on the nearest UserControl ancestor.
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
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>A linha de um lançamento do extrato: o rótulo de entrada ou saída, o
/// interruptor de inclusão, a operação calculada, a descrição, o valor e o motivo.
/// Embaixo vêm a categoria, os campos do dividendo de empresa, os do dividendo do exterior
/// e a opção de unir a linha à transferência que já existe na outra conta.</summary>
public partial class OpenFinanceDetalheView : UserControl
{
    /// <summary>O modelo de cada linha do extrato.</summary>
    internal static readonly FuncDataTemplate<object> ModeloDaLinha =
        new FuncDataTemplate<object>((_, _) => ConstruirLinha());

    /// <summary>
    /// The order of the Add calls is the vertical order on screen. Each call creates new controls,
    /// so no two rows share an instance. A section whose IsVisible binding is false takes no space
    /// in the StackPanel, so a plain line shows only the header.
    /// </summary>
    private static Control ConstruirLinha()
    {
        var linha = new StackPanel();
        linha.Children.Add(ConstruirCabecalho());
        linha.Children.Add(ConstruirCategoria());
        linha.Children.Add(ConstruirDividendo());
        linha.Children.Add(ConstruirExterior());
        linha.Children.Add(ConstruirTransferencia());
        return linha;
    }

    private static Grid ConstruirCabecalho()
    {
        var rotulo = new TextBlock
        {
            [Grid.ColumnProperty] = 0,
            [!TextBlock.TextProperty] = new Binding("Rotulo"),
        };
        // Entra drives two opposite classes: "entra" when true and "fora" through
        // BoolConverters.Not when false. A true or false value therefore sets exactly one of them,
        // and the styles for those classes decide the look.
        rotulo.BindClass("entra", new Binding("Entra"), null);
        rotulo.BindClass("fora", new Binding("Entra") { Converter = BoolConverters.Not }, null);

        // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to
        // Incluir. PodeIncluir can lock it without hiding it.
        var incluir = new CheckBox
        {
            [Grid.ColumnProperty] = 1,
            [!ToggleButton.IsCheckedProperty] = new Binding("Incluir"),
            [!InputElement.IsEnabledProperty] = new Binding("PodeIncluir"),
            [AutomationProperties.AutomationIdProperty] = "of-incluir",
            [AutomationProperties.NameProperty] = "Incluir esta linha na importação",
        };

        var operacao = new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            [!TextBlock.TextProperty] = new Binding("Operacao"),
        };

        // The description sits in the 3* column and is cut with an ellipsis rather than wrapped,
        // so a long text never makes the header taller.
        var descricao = new TextBlock
        {
            [Grid.ColumnProperty] = 3,
            [!TextBlock.TextProperty] = new Binding("Descricao"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var valor = new TextBlock
        {
            [Grid.ColumnProperty] = 4,
            [!TextBlock.TextProperty] = new Binding("ValorTexto"),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The "neg" class is on only while Negativo is true. The text itself always comes
        // formatted from ValorTexto.
        valor.BindClass("neg", new Binding("Negativo"), null);

        // The reason sits in the 2* column and, unlike the description, wraps. A long reason makes
        // the header taller instead of being cut.
        var motivo = new TextBlock
        {
            [Grid.ColumnProperty] = 5,
            [!TextBlock.TextProperty] = new Binding("Motivo"),
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 0, 0, 0),
            [AutomationProperties.AutomationIdProperty] = "of-motivo",
        };

        // Four columns are fixed and two share the rest 3:2. The fixed ones add up to
        // 40+44+110+130 = 324. A grid 824 wide leaves 500: the description gets 300 and the reason
        // 200.
        var cabecalho = new Grid { ColumnDefinitions = new ColumnDefinitions("40,44,110,3*,130,2*") };
        cabecalho.Children.Add(rotulo);
        cabecalho.Children.Add(incluir);
        cabecalho.Children.Add(operacao);
        cabecalho.Children.Add(descricao);
        cabecalho.Children.Add(valor);
        cabecalho.Children.Add(motivo);
        return cabecalho;
    }

    /// <summary>
    /// Every section under the header uses a left margin of 84, which is 40+44. That lines the
    /// section up with the operation column, past the label and checkbox columns.
    /// </summary>
    private static Grid ConstruirCategoria()
    {
        // Both the list and the selection come from the row: ItemsSource from Categorias,
        // SelectedItem from Categoria. Pertinencia is passed to the selector's own property of
        // that name.
        var seletor = new SeletorDeCategoria
        {
            [Grid.ColumnProperty] = 0,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Categorias"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Categoria"),
            Width = 280,
            [!SeletorDeCategoria.PertinenciaProperty] = new Binding("Pertinencia"),
            [AutomationProperties.AutomationIdProperty] = "of-categoria",
            [AutomationProperties.NameProperty] = "Categoria deste lançamento",
        };

        // The hint is hidden unless TemDicaDaCategoria is true. When hidden, the "*" column is
        // simply left empty beside the fixed-width selector.
        var dica = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("DicaDaCategoria"),
            [!Visual.IsVisibleProperty] = new Binding("TemDicaDaCategoria"),
            Classes = { "muted" },
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };

        var categoria = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(84, 2, 4, 4),
            [!Visual.IsVisibleProperty] = new Binding("MostrarCategoria"),
        };
        categoria.Children.Add(seletor);
        categoria.Children.Add(dica);
        return categoria;
    }

    private static WrapPanel ConstruirDividendo()
    {
        // Choosing a company writes the selection back to Empresa on the row.
        var empresa = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Empresas"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Empresa"),
            MinWidth = 240,
            PlaceholderText = "escolha a empresa",
            [ToolTip.TipProperty] = "A empresa que pagou: ao importar, a distribuição (ou o JCP) entra em IRPF › Dividendo de PJ, ligada a este lançamento. Se ela não está na lista, escolha «Cadastrar a empresa…».",
            [AutomationProperties.AutomationIdProperty] = "of-dividendo-empresa",
            [AutomationProperties.NameProperty] = "De qual empresa veio este recebimento",
        };

        // Text binds two-way, so what the user types goes straight to Competencia as text. The
        // watermark shows only while the box is empty.
        var competencia = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Competencia"),
            Width = 110,
            Watermark = "ex.: 10/2026",
            [ToolTip.TipProperty] = "O mês da distribuição: vem no mês do recebimento; troque se a empresa distribuiu em outro mês.",
            [AutomationProperties.AutomationIdProperty] = "of-dividendo-competencia",
            [AutomationProperties.NameProperty] = "Competência da distribuição, mês e ano",
        };

        // The name and sector fields below appear only while CadastrandoEmpresa is true. That
        // condition is passed to Campo in ConstruirDividendo, not set on the editors themselves.
        var nomeDaEmpresa = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("NomeDaNovaEmpresa"),
            Width = 220,
            Watermark = "ex.: Empresa Exemplo Ltda",
            [AutomationProperties.AutomationIdProperty] = "of-dividendo-nome-empresa",
            [AutomationProperties.NameProperty] = "Nome da empresa que será cadastrada",
        };

        var setor = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Setores"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Setor"),
            MinWidth = 200,
            [AutomationProperties.AutomationIdProperty] = "of-dividendo-setor",
            [AutomationProperties.NameProperty] = "Setor da empresa que será cadastrada",
        };

        // Visibility follows the row's CadastrandoEmpresa, but enablement follows the screen-wide
        // PodeEditar through PodeEditarNaTela. The button can therefore be shown yet disabled.
        // Bottom alignment lines it up with the editors, which sit under their labels.
        var criar = new Button
        {
            Classes = { "secondary" },
            Content = "Criar a empresa",
            [!Button.CommandProperty] = new Binding("CriarEmpresaCommand"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 12, 0),
            [!Visual.IsVisibleProperty] = new Binding("CadastrandoEmpresa"),
            [!InputElement.IsEnabledProperty] = PodeEditarNaTela(),
            [AutomationProperties.AutomationIdProperty] = "of-dividendo-criar-empresa",
            [AutomationProperties.NameProperty] = "Criar a empresa e escolhê-la para este recebimento",
        };

        // The footnote's text comes from VozDoDividendo and shows only while TemVozDoDividendo is
        // true.
        var voz = Voz("VozDoDividendo", "TemVozDoDividendo", "of-dividendo-voz");

        // A WrapPanel lets the fields move to a new line when the row is narrow, instead of being
        // clipped.
        var dividendo = new WrapPanel
        {
            Margin = new Thickness(84, 2, 4, 4),
            [!Visual.IsVisibleProperty] = new Binding("EhDividendo"),
            [AutomationProperties.AutomationIdProperty] = "of-dividendo",
        };
        // Fields that are always there keep a right gap of 12. The registration fields use 8 and
        // are hidden unless CadastrandoEmpresa is true.
        dividendo.Children.Add(Campo("De qual empresa", empresa, 12));
        dividendo.Children.Add(Campo("Competência (mês/ano)", competencia, 12));
        dividendo.Children.Add(Campo("Nome da empresa", nomeDaEmpresa, 8, "CadastrandoEmpresa"));
        dividendo.Children.Add(Campo("Setor", setor, 8, "CadastrandoEmpresa"));
        dividendo.Children.Add(criar);
        dividendo.Children.Add(voz);
        return dividendo;
    }

    private static WrapPanel ConstruirExterior()
    {
        // This is the foreign counterpart of the company picker. The selection writes back to
        // AplicacaoDoExterior.
        var aplicacao = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("AplicacoesDoExterior"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("AplicacaoDoExterior"),
            MinWidth = 240,
            PlaceholderText = "escolha a aplicação",
            [ToolTip.TipProperty] = "A empresa ou o ativo do exterior que pagou este dividendo: ao importar, o rendimento bruto e o imposto pago lá fora entram em IRPF › Bens e renda no exterior. Se ela não está na lista, escolha «Cadastrar a aplicação…».",
            [AutomationProperties.AutomationIdProperty] = "of-exterior-aplicacao",
            [AutomationProperties.NameProperty] = "De qual aplicação do exterior veio este dividendo",
        };

        // This is a free text box bound to RetidoNoExterior. Reading an empty box as zero is left
        // to the row model; the watermark only tells the user so.
        var retido = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("RetidoNoExterior"),
            Width = 130,
            Watermark = "em branco = zero",
            [ToolTip.TipProperty] = "Se a corretora depositou só o líquido, informe o imposto que ela reteve (na moeda da conta). O bruto é o líquido mais o retido. Se a retenção veio em outra linha do extrato, deixe em branco e escolha essa linha no Extrato (Editar) depois de importar.",
            [AutomationProperties.AutomationIdProperty] = "of-exterior-retido",
            [AutomationProperties.NameProperty] = "Valor do imposto retido lá fora, na moeda da conta",
        };

        var nomeDaAplicacao = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("NomeDaNovaAplicacao"),
            Width = 220,
            Watermark = "ex.: Apple Inc. (AAPL)",
            [AutomationProperties.AutomationIdProperty] = "of-exterior-nome-aplicacao",
            [AutomationProperties.NameProperty] = "Nome da aplicação do exterior que será cadastrada",
        };

        var tipo = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("TiposDeAplicacao"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("TipoDeAplicacao"),
            MinWidth = 300,
            PlaceholderText = "o que a aplicação é",
            [ToolTip.TipProperty] = "O grupo e o código da ficha Bens e Direitos, como o programa da Receita pede: ações são Grupo 03 · Código 01; fundo no exterior, Grupo 07 · Código 99.",
            [AutomationProperties.AutomationIdProperty] = "of-exterior-tipo-aplicacao",
            [AutomationProperties.NameProperty] = "Tipo da aplicação do exterior, pelo grupo e código de Bens e Direitos",
        };

        var pais = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Paises"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Pais"),
            MinWidth = 220,
            PlaceholderText = "onde a aplicação está",
            [ToolTip.TipProperty] = "O país onde a aplicação está, pela tabela da Receita (o mesmo código da declaração: Estados Unidos é 249). A sugestão é o país da conta.",
            [AutomationProperties.AutomationIdProperty] = "of-exterior-pais-aplicacao",
            [AutomationProperties.NameProperty] = "País da aplicação do exterior, pela tabela da Receita",
        };

        // It mirrors the company button: visible while CadastrandoAplicacao is true, enabled by
        // the screen-level PodeEditar.
        var criar = new Button
        {
            Classes = { "secondary" },
            Content = "Criar a aplicação",
            [!Button.CommandProperty] = new Binding("CriarAplicacaoCommand"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 12, 0),
            [!Visual.IsVisibleProperty] = new Binding("CadastrandoAplicacao"),
            [!InputElement.IsEnabledProperty] = PodeEditarNaTela(),
            [AutomationProperties.AutomationIdProperty] = "of-exterior-criar-aplicacao",
            [AutomationProperties.NameProperty] = "Criar a aplicação do exterior e escolhê-la para este dividendo",
        };

        // The footnote's text comes from VozDoExterior and shows only while TemVozDoExterior is
        // true.
        var voz = Voz("VozDoExterior", "TemVozDoExterior", "of-exterior-voz");

        // This section shows only while EhDividendoDoExterior is true. It keeps the same 84 indent
        // and wrapping as the company dividend section.
        var exterior = new WrapPanel
        {
            Margin = new Thickness(84, 2, 4, 4),
            [!Visual.IsVisibleProperty] = new Binding("EhDividendoDoExterior"),
            [AutomationProperties.AutomationIdProperty] = "of-exterior",
        };
        exterior.Children.Add(Campo("Qual aplicação", aplicacao, 12));
        exterior.Children.Add(Campo("Valor retido lá fora", retido, 12));
        // The three registration fields share the condition CadastrandoAplicacao, so they appear
        // and disappear together.
        exterior.Children.Add(Campo("Nome da aplicação", nomeDaAplicacao, 8, "CadastrandoAplicacao"));
        exterior.Children.Add(Campo("Tipo (Bens e Direitos)", tipo, 8, "CadastrandoAplicacao"));
        exterior.Children.Add(Campo("País", pais, 8, "CadastrandoAplicacao"));
        exterior.Children.Add(criar);
        exterior.Children.Add(voz);
        return exterior;
    }

    private static Grid ConstruirTransferencia()
    {
        // Like the include box, Unir binds two-way, so ticking it writes back to the row.
        var unir = new CheckBox
        {
            [Grid.ColumnProperty] = 0,
            [!ToggleButton.IsCheckedProperty] = new Binding("Unir"),
            Content = "unir",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 10, 0),
            [AutomationProperties.AutomationIdProperty] = "of-unir",
            [AutomationProperties.NameProperty] = "Unir esta linha à que já existe na outra conta",
        };

        var rotulo = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("RotuloDaTransferencia"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            [AutomationProperties.AutomationIdProperty] = "of-rotulo-transferencia",
        };
        // The foreground comes from an observable lookup of WarningDeepBrush on this control's
        // resource chain. It resolves once the control sits in a tree that provides the resource,
        // and it follows later changes to that resource.
        rotulo.Bind(TextBlock.ForegroundProperty, rotulo.GetResourceObservable("WarningDeepBrush"));

        // The join option appears only while MostrarTransferencia is true. Its left margin of 84
        // matches the other sections, and its top margin is 0 where theirs is 2.
        var transferencia = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(84, 0, 4, 4),
            [!Visual.IsVisibleProperty] = new Binding("MostrarTransferencia"),
        };
        transferencia.Children.Add(unir);
        transferencia.Children.Add(rotulo);
        return transferencia;
    }

    /// <summary>
    /// This stacks a label above the editor inside a StackPanel with class "campo". When visivelSe
    /// is null no binding is set, so the field stays visible. Otherwise the field's visibility
    /// follows the named property on the row. The editor becomes this panel's child, so a control
    /// can be passed in only once.
    /// </summary>
    private static StackPanel Campo(string rotulo, Control editor, double margemDireita, string? visivelSe = null)
    {
        var campo = new StackPanel
        {
            Classes = { "campo" },
            Margin = new Thickness(0, 0, margemDireita, 0),
        };
        // Binding the wrapper rather than the editor hides the label along with its editor.
        if (visivelSe != null)
            campo[!Visual.IsVisibleProperty] = new Binding(visivelSe);
        campo.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = rotulo });
        campo.Children.Add(editor);
        return campo;
    }

    /// <summary>
    /// Text and visibility come from two separately named row properties. MaxWidth 420 keeps the
    /// note from stretching across the WrapPanel. The Polite live setting lets screen readers
    /// announce text changes without interrupting.
    /// </summary>
    private static TextBlock Voz(string texto, string visivel, string automationId) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(texto),
        [!Visual.IsVisibleProperty] = new Binding(visivel),
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 420,
        Classes = { "footnote" },
        VerticalAlignment = VerticalAlignment.Bottom,
        [AutomationProperties.AutomationIdProperty] = automationId,
        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
    };

    /// <summary>
    /// This builds a new binding for each caller. It searches the ancestors for the nearest
    /// UserControl and reads PodeEditar from that control's DataContext instead of from the row.
    /// Until the row sits under such an ancestor, the binding has no value to give.
    /// </summary>
    private static Binding PodeEditarNaTela() => new Binding("DataContext.PodeEditar")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
    };
}
