/*
 * Wires this view's keyboard, focus and pointer handling, and builds one editable row for a part
 * of a split entry. The constructor attaches tunnelling key handlers for Esc and Tab, a focus
 * handler and a tunnelling pointer handler. It also hooks data context changes to Ligar.
 * CriarLinhaDaParte is static and keeps no state: it returns a WrapPanel whose labeled fields and
 * remove button bind by relative paths. Those paths resolve against whatever data context the
 * returned control ends up with.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// O tronco do extrato: a UMA linha escolhida e suas partes -- recortar
/// ("Dividir...") quebra na hora em filhos para pôr categoria em cada pedaço.
/// </summary>
public partial class ExtratoTroncoView : UserControl
{
    public ExtratoTroncoView()
    {
        InitializeComponent();
        // The list follows its view model (ExtratoTroncoView.xaml.cs: Ligar) and Esc closes the
        // inclusion in the row.
        DataContextChanged += (_, _) => Ligar();
        // Tunnel routing runs this handler on the way down from the view, before the focused child
        // control sees the Esc key.
        AddHandler(KeyDownEvent, AoApertarEscNaInclusao, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Tab walks the rows in visual order; focus and scroll are remembered so a rebuild of the
        // list gives them back (ExtratoTroncoView.xaml.cs).
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // The pattern needs the modifiers to equal None or Shift exactly, so Ctrl+Tab or
            // Ctrl+Shift+Tab are left to default handling.
            if (e.Key == Key.Tab && (e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)) TabNaOrdemDasLinhas(e);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Registered with the default routing, so focus arriving in any descendant control bubbles
        // up to this handler.
        AddHandler(GotFocusEvent, LembrarOFocoNaLinha);
        // Tunnelling lets the scroll position be recorded on press, before the pressed control
        // handles the pointer itself.
        AddHandler(PointerPressedEvent, (_, _) => LembrarARolagemDaLista(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Uma linha de parte da divisão: valor, categoria, para quem, etiqueta e remover.
    /// </summary>
    internal static Control CriarLinhaDaParte()
    {
        // A WrapPanel lets the fields flow onto another line when the row is narrower than their
        // fixed widths, 120 + 220 + 200 + 160 plus the button.
        var linha = new WrapPanel();
        linha.Classes.Add("linha");

        var campoValor = new StackPanel();
        linha.Children.Add(campoValor);
        campoValor.Classes.Add("campo");
        var rotuloValor = new TextBlock();
        campoValor.Children.Add(rotuloValor);
        rotuloValor.Classes.Add("rotulo");
        rotuloValor.Text = "Valor da parte";
        var valor = new TextBox();
        campoValor.Children.Add(valor);
        MascaraDeDinheiro.SetLigada(valor, true);
        // None of the bindings set a Source, so each path is looked up on the returned row's data
        // context; the same method serves every part.
        valor.Bind(TextBox.TextProperty, new Binding("Valor"));
        valor.Width = 120d;
        valor.Watermark = "ex.: 100,00";
        // Every row built here gets these same automation ids, so they name the kind of field
        // rather than a particular part.
        AutomationProperties.SetAutomationId(valor, "tronco-parte-valor");
        AutomationProperties.SetName(valor, "Valor desta parte do lançamento");

        var campoCategoria = new StackPanel();
        linha.Children.Add(campoCategoria);
        campoCategoria.Classes.Add("campo");
        var rotuloCategoria = new TextBlock();
        campoCategoria.Children.Add(rotuloCategoria);
        rotuloCategoria.Classes.Add("rotulo");
        rotuloCategoria.Text = "Categoria da parte";
        var categoria = new SeletorDeCategoria();
        campoCategoria.Children.Add(categoria);
        categoria.Bind(SeletorDeCategoria.PertinenciaProperty, new Binding("Pertinencia"));
        categoria.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categorias"));
        categoria.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Categoria"));
        categoria.Width = 220d;
        categoria.Classes.Add("arvore");
        AutomationProperties.SetAutomationId(categoria, "tronco-parte-categoria");
        AutomationProperties.SetName(categoria, "Categoria desta parte do lançamento");

        var campoParaQuem = new StackPanel();
        linha.Children.Add(campoParaQuem);
        campoParaQuem.Classes.Add("campo");
        // Binding visibility on the field's panel hides the label and the combo together, while
        // the ParaQuem binding stays attached.
        campoParaQuem.Bind(Visual.IsVisibleProperty, new Binding("MostrarParaQuem"));
        var rotuloParaQuem = new TextBlock();
        campoParaQuem.Children.Add(rotuloParaQuem);
        rotuloParaQuem.Classes.Add("rotulo");
        rotuloParaQuem.Text = "Para quem foi esta parte";
        var paraQuem = new ComboBox();
        campoParaQuem.Children.Add(paraQuem);
        paraQuem.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pessoas"));
        paraQuem.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ParaQuem"));
        paraQuem.Width = 200d;
        AutomationProperties.SetAutomationId(paraQuem, "tronco-parte-para-quem");
        AutomationProperties.SetName(paraQuem, "Para quem foi esta parte da despesa");

        var campoEtiqueta = new StackPanel();
        linha.Children.Add(campoEtiqueta);
        campoEtiqueta.Classes.Add("campo");
        var rotuloEtiqueta = new TextBlock();
        campoEtiqueta.Children.Add(rotuloEtiqueta);
        rotuloEtiqueta.Classes.Add("rotulo");
        rotuloEtiqueta.Text = "Etiqueta da parte";
        var etiqueta = new TextBox();
        campoEtiqueta.Children.Add(etiqueta);
        etiqueta.Bind(TextBox.TextProperty, new Binding("Etiqueta"));
        etiqueta.Width = 160d;
        etiqueta.Watermark = "opcional";
        AutomationProperties.SetAutomationId(etiqueta, "tronco-parte-etiqueta");
        AutomationProperties.SetName(etiqueta, "Etiqueta desta parte do lançamento (opcional)");

        var remover = new Button();
        linha.Children.Add(remover);
        remover.Content = "Remover a parte";
        remover.Classes.Add("secondary");
        // No CommandParameter is set, so the row's data context must supply a RemoverCommand that
        // already knows which part it removes.
        remover.Bind(Button.CommandProperty, new Binding("RemoverCommand"));
        // Bottom alignment puts the button level with the input boxes instead of the labels
        // stacked above them.
        remover.VerticalAlignment = VerticalAlignment.Bottom;
        AutomationProperties.SetAutomationId(remover, "tronco-parte-remover");
        AutomationProperties.SetName(remover, "Remover esta parte da divisão");

        return linha;
    }
}
