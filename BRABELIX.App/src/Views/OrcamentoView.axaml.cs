using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// <c>OrcamentoView</c>: code-behind APENAS de
/// ecrã — liga o gráfico do orçamento-uso à <see cref="Canvas"/> via
/// <see cref="Desenhador"/>.
/// </summary>
public partial class OrcamentoView : UserControl
{
    public OrcamentoView()
    {
        InitializeComponent();
        // Tunnel routing lets the view see Enter before the TextBox handles it, so an editor that
        // consumes Enter cannot stop the save.
        AddHandler(
            InputElement.KeyDownEvent,
            AoTeclar,
            RoutingStrategies.Tunnel,
            handledEventsToo: false
        );
        // The chart is bound again on each DataContext change.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is OrcamentoViewModel vm)
                Desenhador.Ligar(
                    this,
                    nameof(TelaUsoOrcamento),
                    vm.GraficoDeUso,
                    280
                );
        };
    }

    /// <summary>
    /// Enter no campo editável do orçamento (orc-valor)
    /// grava o TETO da linha — via comando, se este o permitir
    /// (CanExecute).
    /// </summary>
    private void AoTeclar(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.Source is not Control fonte)
            return;
        // Source may be an inner template part of the TextBox, so the nearest TextBox ancestor is
        // used.
        var celula = fonte as TextBox ??
            fonte.FindAncestorOfType<TextBox>();
        // The automation id "orc-valor" is what picks out the amount field; any other TextBox is
        // ignored.
        if (celula == null ||
            Avalonia.Automation.AutomationProperties.GetAutomationId(
                celula) != "orc-valor")
            return;
        if (celula.DataContext is LinhaOrcamentoVM linha &&
            linha.GravarTetoCommand is { } cmd &&
            cmd.CanExecute(linha))
        {
            cmd.Execute(linha);
            // Handled is set only when the command actually ran.
            e.Handled = true;
        }
    }
}
