/*
 * Code-behind for a review list whose rows carry a category ComboBox. Category choices are
 * confirmed on the row's item, either when the dropdown closes or when the selection changes while
 * it is closed. The list's selected rows are pushed to the view model, and a plain C key opens the
 * focused row's category dropdown. The tunnelling KeyDown and TextInput handlers share _engolirC:
 * the key handler sets it, and the text handler consumes that same C and then clears it.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ARevisarView : UserControl
{
    public ARevisarView()
    {
        InitializeComponent();
        // Tunnel routing lets the view see the key before the focused row or its children handle
        // it.
        AddHandler(KeyDownEvent, AoTeclarNaLinha, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, (object? _, TextInputEventArgs e) =>
        {
            if (_engolirC && e.Text is "c" or "C")
            {
                e.Handled = true;
            }

            // The flag is cleared after every text input, so only the C right after the opening
            // key is swallowed.
            _engolirC = false;
        }, RoutingStrategies.Tunnel);
    }

    private void AoFecharACategoria(object? s, EventArgs e)
    {
        if (s is ComboBox combo && combo.DataContext is ItemARevisarVM item)
        {
            item.ConfirmarEscolha();
        }
    }

    private void AoEscolherACategoria(object? s, SelectionChangedEventArgs e)
    {
        // While the dropdown is open, confirmation is left to AoFecharACategoria, so browsing the
        // open list does not confirm each entry.
        if (s is ComboBox combo && !combo.IsDropDownOpen &&
            combo.DataContext is ItemARevisarVM item)
        {
            item.ConfirmarEscolha();
        }
    }

    private void AoMudarAsMarcadas(object? s, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the row ComboBoxes too, so only events raised by the
        // list itself count.
        if (s is not ListBox lista || e.Source != lista ||
            DataContext is not ARevisarViewModel vm)
        {
            return;
        }

        // A null SelectedItems yields an empty set, which unmarks every row.
        vm.DefinirMarcados(lista.SelectedItems?.OfType<ItemARevisarVM>()
            ?? Enumerable.Empty<ItemARevisarVM>());
    }

    private void AoDesmarcarAsLinhas(object? s, RoutedEventArgs e)
        => this.FindControl<ListBox>("lista")?.SelectedItems?.Clear();

    // C (sem Ctrl): abre a lista Categoria da linha em que está o foco, para escolher sem o rato.
    // A tecla que abre a lista deixa _engolirC ligado, para que o TextInput do mesmo C seja
    // engolido e não chegue à lista aberta. Em caixas de texto e combos o C segue o seu caminho.
    private bool _engolirC;

    private void AoTeclarNaLinha(object? s, KeyEventArgs e)
    {
        // Cleared on each key so a flag left from an earlier C cannot swallow unrelated text.
        _engolirC = false;

        if (e.Key != Key.C || e.KeyModifiers != KeyModifiers.None ||
            e.Source is not Control origem)
        {
            return;
        }

        if (origem is TextBox || origem is ComboBox ||
            origem.FindAncestorOfType<ComboBox>() is not null ||
            origem.FindAncestorOfType<TextBox>() is not null)
        {
            return;
        }

        var linha = origem as ListBoxItem ?? origem.FindAncestorOfType<ListBoxItem>();
        // Only rows whose item asks for a category react to C.
        if (linha?.DataContext is not ItemARevisarVM { PedeCategoria: true })
        {
            return;
        }

        var combo = linha.GetVisualDescendants().OfType<ComboBox>()
            .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "a-revisar-item-categoria");
        if (combo is null || !combo.IsEffectivelyVisible || !combo.IsEffectivelyEnabled)
        {
            return;
        }

        // Focus comes first so the opened dropdown takes keyboard input, and Handled keeps the row
        // from also processing the key.
        combo.Focus(NavigationMethod.Directional);
        combo.IsDropDownOpen = true;
        _engolirC = true;
        e.Handled = true;
    }
}
