using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.Views;

public partial class MainWindow : Window
{
    private Control? _focoAntesDaAjuda;

    public MainWindow()
    {

        InitializeComponent();
        LigarBarraAtualizacao();

        // Ajuda: acompanha o foco para saber em que campo o usuário está,
        // inclusive quando o evento já foi tratado por outro controle.
        AddHandler(
            InputElement.GotFocusEvent,
            AoFocar,
            RoutingStrategies.Bubble,
            handledEventsToo: true);

        // Enter aciona o botão primário e Esc fecha o que estiver aberto
        // dentro do hospedeiro das telas.
        if (this.FindControl<ContentControl>("Hospedeiro") is { } hospedeiro)
        {
            EnterAcionaOPrimario.Ligar(hospedeiro);
            EscFechaOQueAbriu.Ligar(hospedeiro);
        }

        // Transições da troca de tela; reaplicadas a cada ativação da janela.
        if (this.FindControl<TransitioningContentControl>("Hospedeiro") is { } trocas)
        {
            Transicoes.Hospedeiro(trocas);
            // Activation re-runs the same setup, so the transitions are applied again each time
            // the window regains focus.
            Activated += delegate { Transicoes.Hospedeiro(trocas); };
        }

        // F1 alterna a ajuda pelo mesmo comando do botão.
        KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.F1),
            Command = new RelayCommand(() =>
                (DataContext as MainWindowViewModel)?.Ajuda.AlternarCommand.Execute(null))
        });

        // Ao terminar de arrastar o puxador, grava a largura da lateral.
        (this.FindControl<GridSplitter>("PunhoDaLateral")!).DragCompleted +=
            delegate
            {
                if (DataContext is MainWindowViewModel vm
                    && this.FindControl<Grid>("GradeDoCasco") is { } g)
                {
                    // Saves the width actually laid out, which can differ from the value last set
                    // once the drag ends.
                    vm.GravarLarguraDaLateral(g.ColumnDefinitions[0].ActualWidth);
                }
            };

        // A largura da lateral acompanha a largura da janela.
        Opened += delegate { AplicarLarguraDaLateral(); };
        // Any change in client size recomputes the sidebar, so dragging the window edge resizes it
        // live.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == TopLevel.ClientSizeProperty)
            {
                AplicarLarguraDaLateral();
            }
        };

        // Foco ao abrir uma tela e ao abrir ou fechar a ajuda.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainWindowViewModel vm)
            {
                return;
            }

            AplicarLarguraDaLateral();

            // Handlers are attached on every DataContext change and never detached, so a view
            // model assigned twice gets two subscriptions.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(MainWindowViewModel.TelaAtiva))
                {
                    return;
                }
                // Post garante que a tela nova já esteja na árvore.
                Dispatcher.UIThread.Post(FocarOConteudo, DispatcherPriority.Loaded);
            };

            vm.Ajuda.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(vm.Ajuda.Aberto))
                {
                    return;
                }
                // Ao abrir, guarda o foco atual e foca o botão de recolher;
                // ao fechar, devolve o foco ao que estava antes.
                Dispatcher.UIThread.Post(() =>
                {
                    if (vm.Ajuda.Aberto)
                    {
                        // Runs after Aberto is already true, so whatever has focus now is still
                        // the control the user was in before the panel took focus.
                        _focoAntesDaAjuda = FocusManager?.GetFocusedElement() as Control;
                        this.FindControl<Button>("BotaoRecolherAjuda")
                            ?.Focus(NavigationMethod.Unspecified);
                        return;
                    }

                    // Read before clearing so the restore uses this snapshot; the field is always
                    // reset to null afterwards, so a stale control is never reused on a later
                    // close.
                    var antes = _focoAntesDaAjuda;
                    // A control that was hidden or removed while the panel was open is skipped,
                    // and focus falls back to the help tab instead.
                    if (antes is { IsEffectivelyVisible: true })
                    {
                        antes.Focus(NavigationMethod.Unspecified);
                    }
                    else
                    {
                        this.FindControl<Button>("AbaDaAjuda")
                            ?.Focus(NavigationMethod.Unspecified);
                    }
                    _focoAntesDaAjuda = null;
                }, DispatcherPriority.Loaded);
            };
        };
    }

    /// <summary>
    /// Aplica à primeira coluna da grade a largura da lateral calculada pelo
    /// view model para a largura atual da janela.
    /// </summary>
    private void AplicarLarguraDaLateral()
    {
        if (DataContext is not MainWindowViewModel vm
            || this.FindControl<Grid>("GradeDoCasco") is not { } g)
        {
            return;
        }

        // Before the window is laid out ClientSize can be zero; the requested Width is used then,
        // so the first call still passes a real width.
        var larguraDaJanela = ClientSize.Width > 0 ? ClientSize.Width : Width;
        g.ColumnDefinitions[0].Width = new GridLength(
            vm.LarguraDaLateralPara(larguraDaJanela), GridUnitType.Pixel);
    }

    private void FocarOConteudo()
    {
        // Só foca o hospedeiro se ele estiver de fato visível.
        if (this.FindControl<ContentControl>("Hospedeiro") is not { IsEffectivelyVisible: true } host)
        {
            return;
        }

        host.Focus(NavigationMethod.Unspecified);
    }

    private void AoFocar(object? sender, GotFocusEventArgs e)
    {
        // O DataContext pode ainda não ter sido atribuído.
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Focus can come from a non-Control source; such events give no help key.
        if (e.Source is not Control c)
        {
            return;
        }

        vm.Ajuda.FocouEm(ChaveDoFoco(c));
    }

    /// <summary>
    /// Chave de ajuda do controle: o AutomationId dele ou, subindo pelos
    /// donos de template, o primeiro que tiver um.
    /// </summary>
    public static string? ChaveDoFoco(Control c)
    {
        // Walks TemplatedParent, not the visual parent, so a template part such as the text box
        // inside a control reports the owning control's AutomationId.
        for (Control? atual = c;
             atual is not null;
             atual = atual.TemplatedParent as Control)
        {
            var chave = AutomationProperties.GetAutomationId(atual);
            // An empty AutomationId counts as missing and the walk goes on; null is returned only
            // when no owner in the chain has one.
            if (chave is { Length: > 0 })
            {
                return chave;
            }
        }

        return null;
    }
}
