/*
 * Builds the visual row used for each person in the registry list, entirely in code, with every
 * value bound to the row item's properties rather than set directly. LinhaPessoaTemplate produces
 * a new row through CriarLinhaPessoa for each item: a header with name, guardian note, dependents
 * link and status badge, then a detail line, a declaration line, a history line and an age alert.
 * Visibility and style classes follow boolean properties on the item, and the dependents button
 * reaches the hosting view's command through an ancestor lookup. Rodape supplies the shared
 * footnote-styled bound text.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Cadastro de pessoas. Cada linha da lista mostra nome, vínculo, documento,
/// situação da declaração, histórico e alerta de idade.
/// </summary>
public partial class PessoasView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored, so every realized item gets its own fresh control tree,
    /// and each binding resolves against the DataContext the list assigns to it.
    /// </summary>
    public static IDataTemplate LinhaPessoaTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CriarLinhaPessoa());

    private static Control CriarLinhaPessoa()
    {
        var linha = new StackPanel { Spacing = 2 };
        // The "dependente" style class is present only while EhDependente is true, so styles can
        // set dependent rows apart.
        linha.BindClass("dependente", new Binding("EhDependente"), null);
        AutomationProperties.SetAutomationId(linha, "pessoa-linha");

        var cabecalho = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        linha.Children.Add(cabecalho);

        var identificacao = new WrapPanel();
        Grid.SetColumn(identificacao, 0);
        cabecalho.Children.Add(identificacao);

        var nome = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        // BoolConverters.Not inverts Ativa, so the "inativa" class is applied to the name when the
        // person is not active.
        nome.BindClass("inativa", new Binding("Ativa") { Converter = BoolConverters.Not }, null);
        identificacao.Children.Add(nome);

        var dependeDe = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        dependeDe.Bind(TextBlock.TextProperty, new Binding("DependeDeTexto"));
        dependeDe.Bind(Visual.IsVisibleProperty, new Binding("TemResponsavel"));
        dependeDe.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(dependeDe, "pessoa-depende-de");
        identificacao.Children.Add(dependeDe);

        var dependentes = new Button
        {
            Padding = new Thickness(0),
            FontSize = 12,
            Margin = new Thickness(10, 0, 0, 0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        dependentes.Bind(ContentControl.ContentProperty, new Binding("DependentesRotulo"));
        dependentes.Bind(Visual.IsVisibleProperty, new Binding("TemDependentes"));
        dependentes.Classes.Add("link");
        // The button's own DataContext is the row item, so the command is taken from the
        // DataContext of the nearest UserControl ancestor, the view hosting the list.
        dependentes.Bind(Button.CommandProperty, new Binding("DataContext.AbrirDependentesCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty Binding passes the row item itself as the command parameter, telling the shared
        // command which person's dependents to open.
        dependentes.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetAutomationId(dependentes, "pessoa-dependentes");
        // Screen readers announce the same text the link shows, because the content is a bound
        // string rather than a named control.
        dependentes.Bind(AutomationProperties.NameProperty, new Binding("DependentesRotulo"));
        identificacao.Children.Add(dependentes);

        var estado = new TextBlock();
        estado.Bind(TextBlock.TextProperty, new Binding("Estado"));
        estado.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(estado, "pessoa-estado");

        // The Border sits in the grid's Auto column, so the badge hugs the right edge while the
        // name area takes the remaining width.
        var selo = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = estado,
        };
        Grid.SetColumn(selo, 1);
        selo.Classes.Add("badge");
        selo.Bind(Visual.IsVisibleProperty, new Binding("TemEstado"));
        cabecalho.Children.Add(selo);

        var detalhes = new WrapPanel();
        linha.Children.Add(detalhes);

        var natureza = Rodape("Natureza");
        AutomationProperties.SetAutomationId(natureza, "pessoa-natureza");
        detalhes.Children.Add(natureza);

        // Unlike the birth date pieces below, the separator has no visibility binding and always
        // shows between nature and document.
        var separador = new TextBlock { Text = " · " };
        separador.Classes.Add("footnote");
        detalhes.Children.Add(separador);

        var documento = Rodape("Documento");
        AutomationProperties.SetAutomationId(documento, "pessoa-documento");
        detalhes.Children.Add(documento);

        var rotuloNascimento = new TextBlock { Text = " · nascimento " };
        rotuloNascimento.Classes.Add("footnote");
        // The "!" prefix negates the path in Avalonia bindings; label and value are separate
        // WrapPanel children, so each needs its own binding to hide for legal entities.
        rotuloNascimento.Bind(Visual.IsVisibleProperty, new Binding("!EhPessoaJuridica"));
        detalhes.Children.Add(rotuloNascimento);

        var nascimento = Rodape("NascimentoTexto");
        nascimento.Bind(Visual.IsVisibleProperty, new Binding("!EhPessoaJuridica"));
        detalhes.Children.Add(nascimento);

        // An Auto label column plus a star column gives the declaration text a bounded width,
        // which lets its Wrap setting break long text.
        var declaracao = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        declaracao.Bind(Visual.IsVisibleProperty, new Binding("!EhPessoaJuridica"));
        linha.Children.Add(declaracao);

        var rotuloDeclaracao = new TextBlock { Text = "Declaração: " };
        Grid.SetColumn(rotuloDeclaracao, 0);
        rotuloDeclaracao.Classes.Add("footnote");
        declaracao.Children.Add(rotuloDeclaracao);

        var situacaoDeclaracao = Rodape("DeclaracaoTexto");
        Grid.SetColumn(situacaoDeclaracao, 1);
        situacaoDeclaracao.TextWrapping = TextWrapping.Wrap;
        situacaoDeclaracao.BindClass("pendente", new Binding("DeclaracaoPendente"), null);
        AutomationProperties.SetAutomationId(situacaoDeclaracao, "pessoa-declaracao");
        declaracao.Children.Add(situacaoDeclaracao);

        var historico = Rodape("HistoricoTexto");
        historico.Bind(Visual.IsVisibleProperty, new Binding("TemHistorico"));
        historico.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(historico, "pessoa-historico-linha");
        linha.Children.Add(historico);

        var alertaIdade = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        alertaIdade.Bind(TextBlock.TextProperty, new Binding("AlertaIdade"));
        alertaIdade.Bind(Visual.IsVisibleProperty, new Binding("TemAlertaIdade"));
        // Unlike the declaration text, this "pendente" class is fixed, since the block only shows
        // while TemAlertaIdade is true.
        alertaIdade.Classes.Add("pendente");
        AutomationProperties.SetAutomationId(alertaIdade, "pessoa-alerta-idade");
        linha.Children.Add(alertaIdade);

        return linha;
    }

    /// <summary>
    /// Returns a footnote-styled TextBlock bound to the given path; callers then add automation
    /// ids, visibility, wrapping or columns as needed.
    /// </summary>
    private static TextBlock Rodape(string caminho)
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        texto.Classes.Add("footnote");
        return texto;
    }
}
