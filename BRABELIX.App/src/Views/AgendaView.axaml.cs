/*
 * Keeps the agenda view's focus and scrolling in step with its view model. The view watches the
 * property changes of whichever AgendaViewModel is its DataContext. When a confirmation, a
 * response line or an occurrence being edited becomes set, it queues work on the UI thread. That
 * work finds controls by automation id, brings them into view, and focuses and selects the value
 * box.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AgendaView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be detached later; null
    /// whenever DataContext is not an AgendaViewModel.
    /// </summary>
    private AgendaViewModel? _vm;

    public AgendaView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detaching first stops a replaced view model from still driving this view.
            if (_vm != null) _vm.PropertyChanged -= AoMudar;
            _vm = DataContext as AgendaViewModel;
            if (_vm != null) _vm.PropertyChanged += AoMudar;
        };
    }

    private void AoMudar(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only non-null values act; clearing a property queues nothing.
        if (e.PropertyName == nameof(AgendaViewModel.BaixaEmConfirmacao)
            && _vm?.BaixaEmConfirmacao != null)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                TrazerAConfirmacaoAgora, Avalonia.Threading.DispatcherPriority.Loaded);

        if (e.PropertyName == nameof(AgendaViewModel.LinhaDaResposta)
            && _vm?.LinhaDaResposta != null)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                TrazerARespostaAgora, Avalonia.Threading.DispatcherPriority.Loaded);

        if (e.PropertyName == nameof(AgendaViewModel.OcorrenciaEmEdicao)
            && _vm?.OcorrenciaEmEdicao != null)
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Deferred work searches only visible TextBoxes, so hidden ones with the same id
                // are skipped; if none match, nothing happens.
                var valor = this.GetVisualDescendants()
                    .OfType<TextBox>()
                    .FirstOrDefault(t => Avalonia.Automation.AutomationProperties.GetAutomationId(t) == "ag-ocorrencia-valor"
                                         && t.IsEffectivelyVisible);
                if (valor is null) return;
                valor.BringIntoView();
                valor.Focus();
                valor.SelectAll();
            }, Avalonia.Threading.DispatcherPriority.Background);
    }

    public void TrazerAConfirmacaoAgora()
    {
        TrazerAVista.Trazer(TrazerAVista.Visivel(this, "ag-baixa-editor"));
        if (TrazerAVista.Visivel(this, "ag-baixa-valor") is TextBox valor)
        {
            valor.Focus();
            valor.SelectAll();
        }
    }

    public void TrazerARespostaAgora()
    {
        // The call question is targeted when TemPerguntaDaLigacao is true, otherwise the item
        // result.
        if (_vm?.TemPerguntaDaLigacao == true)
            TrazerAVista.Trazer(TrazerAVista.Visivel(this, "ag-pergunta-ligacao"));
        else
            TrazerAVista.Trazer(TrazerAVista.Visivel(this, "ag-item-resultado"));
    }
}
