using Avalonia.Controls;
using Avalonia.Threading;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CalendarioView : UserControl
{
    // O View-Model pede comportamento aqui (a vista nao invade o VM): sempre que chega uma
    // baixa em confirmacao, uma resposta de retorno ou uma pergunta de ligacao, garantimos que
    // o passo correspondente esta visivel e que o cursor segue para o sitio certo.
    private CalendarioViewModel? _vm;

    public CalendarioView()
    {
        InitializeComponent();
        MontarLayout();
        // O DataContext chega por vezes depois do anexo ao separador da vista (o separador
        // pede o CalendarioViewModel ao criar-se). Ligamos pelos tres momentos conhecidos
        // para o reatamento ter sempre eco na interface.
        DataContextChanged += (_, _) => Ligar(DataContext as CalendarioViewModel);
        // Dropping the subscription on detach lets a hidden view stop moving focus; reattaching
        // restores it from the current DataContext.
        DetachedFromVisualTree += (_, _) => Ligar(null);
        AttachedToVisualTree += (_, _) => Ligar(DataContext as CalendarioViewModel);
    }

    private void Ligar(CalendarioViewModel? vm)
    {
        // Attach and visual-tree events can report the same view model more than once; returning
        // early keeps the handler subscribed exactly once, so one change never posts twice.
        if (ReferenceEquals(vm, _vm)) return;
        // Unsubscribe from the previous view model before replacing it, otherwise a detached view
        // would keep reacting to it.
        if (_vm != null) _vm.PropertyChanged -= AoMudar;
        _vm = vm;
        if (_vm != null) _vm.PropertyChanged += AoMudar;
    }

    // Os anexos de vista sao montados ao serem pedidos: a confirmacao da baixa e a resposta de
    // retorno so existem na arvore quando o calendario as pede. Por isso o movimento e adiado
    // para a prioridade Loaded, quando a montagem ja esta feita.
    private void AoMudar(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a newly set settlement triggers the move; clearing it to null scrolls nothing.
        if (e.PropertyName == nameof(CalendarioViewModel.BaixaEmConfirmacao)
            && _vm?.BaixaEmConfirmacao.HasValue == true)
            Dispatcher.UIThread.Post(TrazerAConfirmacaoAgora, DispatcherPriority.Loaded);
        // Both panels hang off Resultado changes, so a follow-up question alone also scrolls into
        // view.
        if (e.PropertyName == nameof(CalendarioViewModel.Resultado)
            && _vm != null
            && (_vm.TemResultado || _vm.TemPerguntaDaLigacao))
            Dispatcher.UIThread.Post(TrazerARespostaAgora, DispatcherPriority.Loaded);
    }

    // Confirmacao = contentor visivel + cursor no campo de valor.
    public void TrazerAConfirmacaoAgora()
    {
        TrazerAVista.Trazer(TrazerAVista.Visivel(this, "cal-baixa-editor"));
        if (TrazerAVista.Visivel(this, "cal-baixa-valor") is TextBox tb) { tb.Focus(); tb.SelectAll(); }
    }

    // Resposta de retorno = o anexo do item (resposta + anotacao + botoes), o da pergunta da
    // ligacao quando esta esta aberta, ou o do proprio resultado quando nao ha item aberto.
    public void TrazerARespostaAgora()
    {
        // The first visible panel wins: open item, then the open question, then the bare result.
        TrazerAVista.Trazer(
            TrazerAVista.Visivel(this, "cal-item-retorno")
            ?? TrazerAVista.Visivel(this, "cal-pergunta-ligacao")
            ?? TrazerAVista.Visivel(this, "cal-resultado"));
    }
}
