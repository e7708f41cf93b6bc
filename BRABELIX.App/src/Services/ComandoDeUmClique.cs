using System;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.Services;

/// <summary>
/// O botão que grava, carrega ou apaga é comando de um clique só: enquanto ele roda, não deixa o mesmo
/// botão disparar de novo. O clique reentrante é ignorado em vez de lançar exceção, e o comando fica
/// desabilitado enquanto a ação roda. Uso:
/// <code>
///   <![CDATA[GravarCommand = ComandoDeUmClique.Criar(Gravar);]]>
/// </code>
/// </summary>
public static class ComandoDeUmClique
{
    /// <summary>
    /// The lock is one captured variable per command, so two commands made by Criar never block
    /// each other; only the same command is guarded. An exception from the action still passes out,
    /// but the finally releases the lock first.
    /// </summary>
    public static RelayCommand Criar(Action acao, Func<bool>? pode = null)
    {
        bool ocupado = false;
        // It is assigned right below; the lambdas read cmd only when they run, by then it is
        // already set.
        RelayCommand cmd = null!;
        void LiberarNaPassadaSeguinte()
        {
            ocupado = false;
            cmd.NotifyCanExecuteChanged();
        }
        cmd = new RelayCommand(() =>
        {
            // A reentrant or queued click while busy is dropped silently rather than queued for
            // later.
            if (ocupado)
                return;
            ocupado = true;
            // Raised before running the action so the button shows as disabled during a long
            // synchronous action.
            cmd.NotifyCanExecuteChanged();
            try
            {
                acao();
            }
            finally
            {
                // Na interface de verdade a trava só se abre na passada seguinte do despachante, para que os
                // cliques que já estão na fila caiam no comando ainda ocupado.
                if (TemaDaCasa.NaMesaReal)
                    Dispatcher.UIThread.Post(LiberarNaPassadaSeguinte, DispatcherPriority.Background);
                else
                    LiberarNaPassadaSeguinte();
            }
        }, () => !ocupado && (pode?.Invoke() ?? true));
        // CanExecute also tests the caller's predicate, but this command never re-notifies when
        // that predicate changes; the caller has to do it.
        return cmd;
    }

    /// <summary>ICommand de um argumento, para o ProcurarCommand e o que mais receba parâmetro.</summary>
    public static RelayCommand<T> Criar<T>(Action<T> acao, Predicate<T>? pode = null)
    {
        // Same scheme as the parameterless version, with its own lock for each command instance.
        bool ocupado = false;
        RelayCommand<T> cmd = null!;
        void LiberarNaPassadaSeguinte()
        {
            ocupado = false;
            cmd.NotifyCanExecuteChanged();
        }
        cmd = new RelayCommand<T>(p =>
        {
            if (ocupado)
                return;
            ocupado = true;
            cmd.NotifyCanExecuteChanged();
            try
            {
                // The parameter is passed on as it came, null included; the action must handle a
                // null T.
                acao(p!);
            }
            finally
            {
                // Same deferred release as in the parameterless version, so clicks already queued
                // still find the command busy.
                if (TemaDaCasa.NaMesaReal)
                    Dispatcher.UIThread.Post(LiberarNaPassadaSeguinte, DispatcherPriority.Background);
                else
                    LiberarNaPassadaSeguinte();
            }
        }, p => !ocupado && (pode?.Invoke(p!) ?? true));
        return cmd;
    }
}
