using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App.ViewModels;
using System.Linq;

namespace BRABELIX.App.Views;

/// <summary>
/// Aplicações: cabeçalho (<see cref="CabecalhoDaTela"/>) e o gráfico
/// resumo da carteira.
/// </summary>
public partial class AplicacoesView : UserControl
{
    private AplicacoesViewModel? _vm;
    private AplicacoesViewModel? _ligado;

    public AplicacoesView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the previous VM before switching, otherwise it would keep calling
            // this view.
            if (_vm is not null) _vm.PropertyChanged -= AoMudarOVm;
            _vm = DataContext as AplicacoesViewModel;
            if (_vm is not null) _vm.PropertyChanged += AoMudarOVm;
            // _ligado keeps the last VM the chart was bound to, so returning to the same VM does
            // not bind it again.
            if (_vm is not null && _vm != _ligado)
            {
                _ligado = _vm;
                // Gráfico resumo da carteira, ligado uma vez por VM.
                Desenhador.Ligar(this, nameof(TelaResumoDaCarteira), _vm.GraficoResumo, 280);
            }
        };
    }

    // Quando o VM muda LinhaDoResgate, foca e seleciona a caixa de valor
    // do resgate que estiver visível.
    private void AoMudarOVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AplicacoesViewModel.LinhaDoResgate) || _vm?.LinhaDoResgate is null)
            return;

        // Posted at Background priority so the row's template is built and laid out first;
        // searching right away could miss the new amount box or find it still hidden.
        Dispatcher.UIThread.Post(() =>
        {
            var caixa = this.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => AutomationProperties.GetAutomationId(t) == "apl-linha-resgate-valor"
                                     && t.IsEffectivelyVisible);
            if (caixa is null) return;
            caixa.Focus();
            caixa.SelectAll();
        }, DispatcherPriority.Background);
    }
}
