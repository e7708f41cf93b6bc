using System;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Aba "Metas" do Patrimônio (Opção B do redesenho).
/// </summary>
public partial class MetasView : UserControl
{
    private Window? JanelaPai()
    {
        // Sobe a hierarquia visual atrás da `Window` raiz da janela em que o
        // UserControl atual está montado.
        Control? atual = this;
        while (atual is not null)
        {
            // MainWindow is checked first because the overlay call casts the result to MainWindow;
            // any other Window found here would make that cast throw.
            if (atual is MainWindow w) return w;
            if (atual is Window w2) return w2;
            atual = atual.Parent as Control;
        }
        // Null when the control is not attached to a window yet; callers then do nothing.
        return null;
    }

    // ----- Botões do header -----

    private async void OnOpenGerirObjetivos(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MetasViewModel vm) return;

        var window = JanelaPai();
        if (window is null) return;

        // Objectives load before the dialog is built so it starts from current data.
        await vm.CarregarObjetivosAsync();

        var dialog = new GerirObjetivosView();
        dialog.InicializarComModelos(vm);
        ((MainWindow)window).MostrarOverlay(dialog);
    }

    // ================================================================
    //  Hub: navegação entre drill-downs (Índice / Ilha / Painel)
    //
    //  Cada botão consulta o ViewModel pra achar o id do derivado, seta
    //  ObjetivoAtivoId, muda NavegacaoAtual. O overlay correspondente
    //  reaparece com o ContentControl já renderizando o VM certo.
    // ================================================================

    private void OnNavegarIndice(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MetasViewModel vm) return;
        // Only the first index derivative is used; with none, the click is ignored and navigation
        // stays as it was.
        var indice = vm.Derivados.OfType<ObjetivoIndiceViewModel>().FirstOrDefault();
        if (indice is null) return;

        // ObjetivoAtivoId is set before NavegacaoAtual so the overlay shown by the navigation
        // change already renders the right derivative.
        vm.ObjetivoAtivoId = indice.DerivadoId;
        vm.NavegacaoAtual  = MetasNavegacao.Indice;
    }

    private void OnNavegarIlha(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MetasViewModel vm) return;
        var ilha = vm.Derivados.OfType<ObjetivoIlhaViewModel>().FirstOrDefault();
        if (ilha is null) return;

        vm.ObjetivoAtivoId = ilha.DerivadoId;
        vm.NavegacaoAtual  = MetasNavegacao.Ilha;
    }

    private void OnNavegarPainel(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MetasViewModel vm) return;
        var painel = vm.Derivados.OfType<ObjetivoPainelViewModel>().FirstOrDefault();
        if (painel is null) return;

        vm.ObjetivoAtivoId = painel.DerivadoId;
        vm.NavegacaoAtual  = MetasNavegacao.Painel;
    }

    private void OnNavegarDetalhe(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MetasViewModel vm) return;
        // The grid needs no active derivative, so ObjetivoAtivoId is left unchanged.
        vm.NavegacaoAtual = MetasNavegacao.Grade;
    }

    // ================================================================
    //  Modelos de item das listas da aba
    // ================================================================

    private static readonly FuncDataTemplate<object> ModeloLinhaOrdem = new((_, _) =>
    {
        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        texto.Classes.Add("footnote");
        texto.Bind(TextBlock.TextProperty, new Binding());
        texto.Bind(AutomationProperties.NameProperty, new Binding());
        // Fixed id shared by every note row, so UI automation finds these rows by id and tells
        // them apart by their name, which is bound to the same text.
        AutomationProperties.SetAutomationId(texto, "metas-cabe-ordem-linha");
        return texto;
    });

    /// <summary>
    /// Reads the Nome property of each item on a single line.
    /// </summary>
    private static readonly FuncDataTemplate<object> ModeloNome = ModeloTexto("Nome", quebrarLinha: false);

    private static readonly FuncDataTemplate<object> ModeloRotuloSlug = new((_, _) =>
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding { Converter = RotuloDoSlug.Instancia });
        return texto;
    });

    private static readonly FuncTemplate<Panel?> PainelHorizontal =
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 });

    private static readonly FuncDataTemplate<object> ModeloAtalhoMeses = new((_, _) =>
    {
        var botao = new Button();
        botao.Classes.Add("muted");
        botao.Bind(ContentControl.ContentProperty, new Binding { StringFormat = "{0} meses" });
        // The row's own DataContext is the month count, so the command is looked up on the
        // DataContext of the nearest UserControl ancestor, where the list sits.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.UsarMesesReservaCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty binding passes the row item itself, the month count, as the parameter; with 6
        // the command gets 6 and the label reads "6 meses".
        botao.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(botao, "Usa este número de meses na conta da reserva");
        AutomationProperties.SetAutomationId(botao, "meta-reserva-atalho");
        botao.Bind(AutomationProperties.NameProperty, new Binding { StringFormat = "Usar {0} meses na conta da reserva" });
        return botao;
    });

    /// <summary>
    /// An empty path binds to the item itself, so free-text lists hold strings and show them whole,
    /// wrapped.
    /// </summary>
    private static readonly FuncDataTemplate<object> ModeloTextoLivre = ModeloTexto(string.Empty, quebrarLinha: true);

    private static FuncDataTemplate<object> ModeloTexto(string caminho, bool quebrarLinha) => new((_, _) =>
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        if (quebrarLinha) texto.TextWrapping = TextWrapping.Wrap;
        return texto;
    });
}
