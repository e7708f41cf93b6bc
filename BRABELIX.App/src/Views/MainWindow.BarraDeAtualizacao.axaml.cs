/*
 * Shows a restart bar when a background update is ready, and builds the sidebar tree rows in code
 * instead of in markup. LigarBarraAtualizacao subscribes to the update service's ready event and
 * sets the bar's starting state. It also installs a template that calls CriarItemDaArvore once for
 * each menu item, taking child rows from Itens. OnLoaded hands the view model's Atendimento to
 * Centro, and the restart button closes the window only when the service reports that the restart
 * started.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class MainWindow : Window
{
    /// <summary>A barra da atualização baixada em segundo plano (chamado pelo construtor).</summary>
    private void LigarBarraAtualizacao()
    {
        // The event may fire off the UI thread, and Avalonia controls must be changed on the UI
        // thread, so the change is posted there.
        AtualizacaoFundo.AtualizacaoPronta += () =>
            Dispatcher.UIThread.Post(() => BarraAtualizacao.IsVisible = true);
        // Set after subscribing, so an update that finished before this window existed still shows
        // the bar.
        BarraAtualizacao.IsVisible = AtualizacaoFundo.PendenteReinicio;
        // The sidebar rows are built by CriarItemDaArvore, one per menu entry.
        Arvore.ItemTemplate = new FuncTreeDataTemplate<ItemDoMenu>((_, _) => CriarItemDaArvore(), i => i.Itens);
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // When DataContext is null or another type, Centro gets no view model.
        if (DataContext is MainWindowViewModel vm)
            Centro.DefinirVm(vm.Atendimento);
    }

    private void Reiniciar_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // When ReiniciarParaAtualizar returns false, the window stays open and the bar stays
        // visible.
        if (AtualizacaoFundo.ReiniciarParaAtualizar())
            Close();
    }

    /// <summary>
    /// Builds a fresh row for each item, and all bindings resolve against that row's ItemDoMenu
    /// DataContext. The grid puts a separator in row 0, spanning all four columns. Row 1 holds the
    /// icon and logo in column 0, the dot in column 1, the label in column 2 and the values in
    /// column 3.
    /// </summary>
    private static Control CriarItemDaArvore()
    {
        var botao = new Button();
        botao.Classes.Add("link");
        // Each style class is switched on or off by a boolean item property, so one template
        // serves sections, people, ranges and institutions.
        botao.BindClass("secao", new Binding("EhSecao"), null);
        botao.BindClass("pessoa", new Binding("EhPessoa"), null);
        botao.BindClass("faixa", new Binding("EhFaixa"), null);
        botao.BindClass("instituicao", new Binding("EhInstituicao"), null);
        botao.Padding = new Thickness(8, 3, 8, 3);
        botao.HorizontalAlignment = HorizontalAlignment.Stretch;
        botao.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        botao.Bind(ToolTip.TipProperty, new Binding("Dica"));
        botao.Bind(InputElement.IsEnabledProperty, new Binding("Habilitado"));
        // The command is looked up on the enclosing TreeView's DataContext, because the item does
        // not hold it. The item's Chave goes along as the parameter.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.AbrirNoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeView) }
        });
        botao.Bind(Button.CommandParameterProperty, new Binding("Chave"));
        botao.Bind(AutomationProperties.AutomationIdProperty, new Binding("Chave"));
        botao.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        botao.Content = grade;

        // A one-pixel line above the row, shown only when MostrarTraco is true.
        var traco = new Rectangle
        {
            Height = 1,
            Margin = new Thickness(0, 0, 0, 4)
        };
        Grid.SetRow(traco, 0);
        Grid.SetColumnSpan(traco, 4);
        traco.Bind(Shape.FillProperty, new DynamicResourceExtension("Neutral300Brush"));
        traco.Bind(Visual.IsVisibleProperty, new Binding("MostrarTraco"));
        AutomationProperties.SetAutomationId(traco, "arvore-traco");
        grade.Children.Add(traco);

        // Uniform stretch scales any geometry from Icone into the 15 by 15 box.
        var icone = new Avalonia.Controls.Shapes.Path
        {
            Stretch = Stretch.Uniform,
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetRow(icone, 1);
        icone.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icone"));
        icone.Bind(Visual.IsVisibleProperty, new Binding("TemIcone"));
        icone.Bind(Shape.FillProperty, new DynamicResourceExtension("Navy900Brush"));
        AutomationProperties.SetAutomationId(icone, "arvore-icone");
        grade.Children.Add(icone);

        // The logo has no visibility binding, and it shares column 0 with the icon.
        var logo = new LogoDaInstituicao
        {
            Tamanho = 18,
            Margin = new Thickness(0, 0, 7, 0)
        };
        Grid.SetRow(logo, 1);
        logo.Bind(LogoDaInstituicao.MarcaProperty, new Binding("Marca"));
        AutomationProperties.SetAutomationId(logo, "arvore-logo");
        grade.Children.Add(logo);

        // A 7-pixel dot that appears only for items where LigadaAoOpenFinance is true.
        var openFinance = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        Grid.SetRow(openFinance, 1);
        Grid.SetColumn(openFinance, 1);
        openFinance.Bind(Shape.FillProperty, new DynamicResourceExtension("SuccessBrush"));
        openFinance.Bind(Visual.IsVisibleProperty, new Binding("LigadaAoOpenFinance"));
        ToolTip.SetTip(openFinance, "Ligada ao Open Finance");
        AutomationProperties.SetAutomationId(openFinance, "arvore-of");
        grade.Children.Add(openFinance);

        // Column 2 is the star column, so the label gets whatever width is left, wrapping first
        // and then trimming with an ellipsis.
        var rotulo = new RotuloDaLateral
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(rotulo, 1);
        Grid.SetColumn(rotulo, 2);
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        rotulo.Bind(ToolTip.TipProperty, new Binding("DicaRotulo"));
        AutomationProperties.SetAutomationId(rotulo, "arvore-rotulo");
        grade.Children.Add(rotulo);

        // The values stack is hidden when TemValor is false, and its left margin of 10 keeps it
        // apart from the label.
        var valores = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetRow(valores, 1);
        Grid.SetColumn(valores, 3);
        valores.Bind(Visual.IsVisibleProperty, new Binding("TemValor"));
        grade.Children.Add(valores);

        var valor = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right
        };
        valor.Bind(TextBlock.TextProperty, new Binding("ValorTexto"));
        // The value and its note both take the "parcial" class from EhParcial, so they are styled
        // together.
        valor.BindClass("parcial", new Binding("EhParcial"), null);
        valor.Bind(ToolTip.TipProperty, new Binding("DicaValor"));
        AutomationProperties.SetAutomationId(valor, "arvore-valor");
        valores.Children.Add(valor);

        // MaxWidth 140 makes a long note wrap instead of widening the Auto column and squeezing
        // the label.
        var nota = new TextBlock
        {
            MaxWidth = 140,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right
        };
        nota.Bind(TextBlock.TextProperty, new Binding("NotaValor"));
        nota.Bind(Visual.IsVisibleProperty, new Binding("TemNotaValor"));
        nota.Classes.Add("footnote");
        nota.BindClass("parcial", new Binding("EhParcial"), null);
        nota.Bind(ToolTip.TipProperty, new Binding("DicaValor"));
        AutomationProperties.SetAutomationId(nota, "arvore-valor-nota");
        valores.Children.Add(nota);

        return botao;
    }
}
