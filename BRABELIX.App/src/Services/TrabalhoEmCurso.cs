using CommunityToolkit.Mvvm.ComponentModel;

namespace BRABELIX.App.Services;

/// <summary>
/// O que o BRABELIX está fazendo <b>agora</b> — e dá para cancelar?
///
/// <para>Um trabalho de cada vez: quem começa recebe um <see cref="Andamento"/>, informa os passos
/// concluídos por ele e o descarta ao terminar. O texto do cartão é montado aqui, por exemplo
/// "Trazendo o que foi lançado lá fora (passo 2 de 3: gravando os lançamentos)" ou
/// "Trazendo o que foi lançado lá fora — cancelando…".</para>
///
/// <para>Notificação por evento, nada de relógio: cada mudança avisa as propriedades e dispara
/// <see cref="Mudou"/>.</para>
/// </summary>
public sealed class TrabalhoEmCurso : ObservableObject
{
    // O número da série descarta avisos de um trabalho anterior que cheguem atrasados: um
    // Terminar de uma geração velha não apaga o aviso de quem começou depois.
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Generation counter: bumped by each Iniciar and carried by its Andamento; PassoConcluido and
    /// Terminar act only while it still matches, so a replaced job cannot touch the card of the job
    /// after it.
    /// </summary>
    private int _serie;

    /// <summary>O que está sendo feito, por escrito.</summary>
    public string OQueFaz { get; private set; } = "";

    public bool Ativo { get; private set; }

    /// <summary>0 até o primeiro passo concluir.</summary>
    public int Passo { get; private set; }

    /// <summary>0 quando o trabalho não tem passos contáveis.</summary>
    public int Passos { get; private set; }

    /// <summary>O rótulo do último passo informado — em branco enquanto o primeiro não termina.</summary>
    public string? RotuloDoPasso { get; private set; }

    public bool Cancelando { get; private set; }

    /// <summary>Quando começou (UTC).</summary>
    public DateTime InicioUtc { get; private set; }

    /// <summary>O texto que o cartão mostra.</summary>
    public string Texto
    {
        get
        {
            if (!Ativo) return "";
            if (Cancelando) return OQueFaz + " — cancelando…";
            // With counted steps, Passo 0 is shown as "passo 1" by Max, so three steps before any
            // report read "passo 1 de 3" and never "passo 0 de 3".
            return Passos <= 0
                ? OQueFaz + "…"
                : $"{OQueFaz} (passo {System.Math.Max(Passo, 1)} de {Passos}{(RotuloDoPasso == null ? "" : ": " + RotuloDoPasso)})";
        }
    }

    public bool Determinado => Passos > 0;

    /// <summary>
    /// Percentage from 0 to 100, for example Passo 2 of Passos 3 gives 66.67; with no counted steps
    /// it stays 0, so a step count of 0 never causes a division by zero.
    /// </summary>
    public double Progresso => Passos <= 0 ? 0 : 100.0 * Passo / Passos;

    public event System.Action? Mudou;

    /// <returns>
    /// O andamento que o trabalho leva consigo; ele ignora avisos de uma geração que já foi
    /// substituída por outro trabalho.
    /// </returns>
    public Andamento Iniciar(string oQueFaz, int passos = 0, DateTime? agora = null)
    {
        // Disposing the previous source first keeps only one live source; a token already held by
        // the old job stops receiving cancellations from here on.
        _cts?.Dispose();                 // cancelamento de quem já terminou não importa mais
        _cts = new System.Threading.CancellationTokenSource();
        Ativo = true;
        OQueFaz = oQueFaz;
        Passos = passos;
        Passo = 0;
        RotuloDoPasso = null;
        Cancelando = false;
        InicioUtc = agora ?? DateTime.UtcNow;
        // The generation is bumped before Notificar, so any late notice from the previous job is
        // already rejected once the card shows the new job.
        var serie = ++_serie;
        Notificar();
        return new Andamento(this, serie, _cts.Token);
    }

    public void Cancelar()
    {
        // With nothing running, there is no token to cancel and Cancelando stays false.
        if (!Ativo) return;
        Cancelando = true;
        _cts?.Cancel();
        Notificar();
    }

    /// <summary>
    /// Do trabalho para o cartão: um passo se completou. Pode vir de uma thread de fundo, por
    /// isso a mudança desce na thread da UI do Avalonia antes de mexer no cartão.
    /// </summary>
    internal void PassoConcluido(int serie, int n, string? rotulo)
    {
        // The generation is checked on the calling thread before posting; a job that is replaced
        // after the post can still write its step once.
        if (serie != _serie) return;
        NaThreadDaUi(() =>
        {
            Passo = n;
            RotuloDoPasso = rotulo;
            Notificar();
        });
    }

    /// <summary>
    /// Only the current generation clears the card; Dispose on an Andamento that was replaced does
    /// nothing.
    /// </summary>
    internal void Terminar(int serie)
    {
        if (serie != _serie) return;
        NaThreadDaUi(() =>
        {
            Ativo = false;
            Cancelando = false;
            Notificar();
        });
    }

    /// <summary>Roda na hora se já estiver na thread da UI; senão, manda para ela.</summary>
    private static void NaThreadDaUi(System.Action a)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            a();
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(a);
    }

    /// <summary>
    /// Texto, Determinado and Progresso are computed, so they are raised here along with the stored
    /// values; RotuloDoPasso and InicioUtc are not raised.
    /// </summary>
    private void Notificar()
    {
        OnPropertyChanged(nameof(Ativo));
        OnPropertyChanged(nameof(Texto));
        OnPropertyChanged(nameof(Passo));
        OnPropertyChanged(nameof(Passos));
        OnPropertyChanged(nameof(Determinado));
        OnPropertyChanged(nameof(Progresso));
        OnPropertyChanged(nameof(Cancelando));
        OnPropertyChanged(nameof(OQueFaz));
        Mudou?.Invoke();
    }

    /// <summary>
    /// O andamento do trabalho: fala pelo número da geração (quem já foi substituído não mexe no
    /// cartão de quem veio depois) e traz o token para o trabalho que quiser ser cancelável.
    /// </summary>
    public sealed class Andamento : System.IDisposable
    {
        private readonly TrabalhoEmCurso _dono;
        private readonly int _serie;

        public System.Threading.CancellationToken Token { get; }

        internal Andamento(TrabalhoEmCurso dono, int serie, System.Threading.CancellationToken token)
        {
            _dono = dono;
            _serie = serie;
            Token = token;
        }

        public void Passo(int n, string? rotulo = null) => _dono.PassoConcluido(_serie, n, rotulo);

        /// <summary>
        /// Disposing is what ends the job on the card, so a job that never disposes leaves Ativo
        /// true until the next Iniciar.
        /// </summary>
        public void Dispose() => _dono.Terminar(_serie);
    }
}
