/*
 * Handles keyboard and focus behaviour for the assistant view and builds a row of controls for a
 * recurrence entry. Ctrl+Enter on the view starts the view model's save, and focusing or typing in
 * an AutoCompleteBox opens its dropdown after a short delay, but only when its items source yields
 * at least one item. The row builder binds its inputs and texts by name to the row's data context,
 * so it only shows data where that context exposes those property names.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AssistenteView : UserControl
{
    /// <summary>
    /// Stays null until the view is attached to a visual tree, where the top-level is looked up.
    /// </summary>
    private TopLevel? _janela;

    public AssistenteView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _janela = TopLevel.GetTopLevel(this);
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The Control check uses HasFlag, so Ctrl+Shift+Enter also passes, not only plain
        // Ctrl+Enter.
        if (e.Key != Avalonia.Input.Key.Enter) return;
        if (!e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)) return;

        if (DataContext is ViewModels.Assistente.AssistenteViewModel vm)
        {
            // The key is marked handled only when the data context is this view model; otherwise
            // it keeps bubbling.
            e.Handled = true;
            // The save task is discarded, so any exception it throws is not observed here and the
            // key handler returns at once.
            _ = vm.SalvarComandoAsync();
        }
    }

    private async void OnComboFocus(object? sender, Avalonia.Input.GotFocusEventArgs e)
    {
        if (sender is AutoCompleteBox acb)
            await AbrirDropdownQuandoPopulado(acb);
    }

    private async void OnComboKeyUp(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (sender is not AutoCompleteBox acb) return;
        // Skipping these keys leaves arrow navigation, Escape and Enter/Tab commits to the box
        // without the dropdown being forced open again afterwards.
        if (e.Key is Avalonia.Input.Key.Up or Avalonia.Input.Key.Down or Avalonia.Input.Key.Escape
            or Avalonia.Input.Key.Enter or Avalonia.Input.Key.Tab)
            return;
        await AbrirDropdownQuandoPopulado(acb);
    }

    /// <summary>
    /// Called from async void handlers, so its continuation after the delay resumes on the UI
    /// thread that raised the event.
    /// </summary>
    private async Task AbrirDropdownQuandoPopulado(AutoCompleteBox acb)
    {
        if (acb.ItemsSource is not System.Collections.IEnumerable) return;

        // Only the first MoveNext is tried: one item is enough to count as populated, and an empty
        // source returns before the delay.
        var enumerator = acb.ItemsSource is System.Collections.IEnumerable e
            ? e.GetEnumerator()
            : null;
        bool temItens = enumerator?.MoveNext() ?? false;
        if (!temItens) return;

        // The dropdown opens 200 ms after the focus or key-up event.
        await Task.Delay(200);
        acb.IsDropDownOpen = true;
    }

    private static Control CriarLinhaRecorrencia()
    {
        // Three columns: checkbox (Auto), stacked texts taking the remaining width (*), and the
        // value text (Auto).
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var marcar = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        marcar.Bind(CheckBox.IsCheckedProperty, new Binding("Selecionado"));
        // The checkbox's accessible name comes from Descricao, the same text shown as the title.
        marcar.Bind(AutomationProperties.NameProperty, new Binding("Descricao"));
        grade.Children.Add(marcar);

        var textos = new StackPanel { Spacing = 1, Margin = new Thickness(4, 0, 12, 0) };
        Grid.SetColumn(textos, 1);
        grade.Children.Add(textos);

        var titulo = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        textos.Children.Add(titulo);

        var detalhe = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detalhe.Classes.Add("muted");
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        textos.Children.Add(detalhe);

        var repetir = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 0)
        };
        AutomationProperties.SetAutomationId(repetir, "assist-rec-repetir");
        textos.Children.Add(repetir);

        repetir.Children.Add(new TextBlock
        {
            Text = "Repetir:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });

        // The three radio buttons set no group name but share the repetir panel as their parent,
        // so Avalonia treats them as one exclusive group. Each also binds its own view-model flag.
        var porMeses = new RadioButton { Content = "por", VerticalAlignment = VerticalAlignment.Center };
        porMeses.Bind(RadioButton.IsCheckedProperty, new Binding("RepetirPorMeses"));
        AutomationProperties.SetAutomationId(porMeses, "assist-rec-por-meses");
        AutomationProperties.SetName(porMeses, "Repetir por um número de meses");
        repetir.Children.Add(porMeses);

        var meses = new TextBox
        {
            Width = 56,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        // Meses is bound as text, so converting the typed text to the property's type is left to
        // the binding.
        meses.Bind(TextBox.TextProperty, new Binding("Meses"));
        AutomationProperties.SetAutomationId(meses, "assist-rec-meses");
        AutomationProperties.SetName(meses, "Repetir por quantos meses");
        repetir.Children.Add(meses);

        repetir.Children.Add(new TextBlock
        {
            Text = "meses",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });

        var ateDezembro = new RadioButton
        {
            Content = "até dezembro",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        ateDezembro.Bind(RadioButton.IsCheckedProperty, new Binding("RepetirAteDezembro"));
        AutomationProperties.SetAutomationId(ateDezembro, "assist-rec-ate-dezembro");
        AutomationProperties.SetName(ateDezembro, "Repetir até dezembro");
        repetir.Children.Add(ateDezembro);

        var semFim = new RadioButton { Content = "sem fim", VerticalAlignment = VerticalAlignment.Center };
        semFim.Bind(RadioButton.IsCheckedProperty, new Binding("RepetirSemFim"));
        AutomationProperties.SetAutomationId(semFim, "assist-rec-sem-fim");
        AutomationProperties.SetName(semFim, "Repetir sem fim");
        repetir.Children.Add(semFim);

        var valor = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valor, 2);
        valor.Bind(TextBlock.TextProperty, new Binding("ValorTexto"));
        grade.Children.Add(valor);

        return grade;
    }
}
