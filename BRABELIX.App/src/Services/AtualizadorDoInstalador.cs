using Velopack;
using Velopack.Locators;

namespace BRABELIX.App.Services;

/// <summary>
/// A atualização ao abrir o programa, pelo mecanismo do instalador do Velopack: procura a versão
/// nova na fonte de autoatualizações (<see cref="Fonte"/>), baixa, confere a assinatura do pacote
/// e, conferido, aplica e reinicia. Não instala o que não passa na conferência.
///
/// <para>Fora de uma instalação do Velopack nada disto roda.</para>
/// </summary>
public sealed class AtualizadorDoInstalador : IFonteDaAtualizacao
{
    /// <summary>A base da fonte de autoatualizações (o canal entra como sufixo da URL).</summary>
    public const string Fonte = "https://atualizacoes.example/atualizacoes";

    /// <summary>O aplicativo instalado e, nele, a versão encontrada na fonte (uma por vez — a execução é única).</summary>
    private readonly UpdateManager _um;
    /// <summary>
    /// Set by ProcurarAsync and used by download, check and apply; a new search replaces it.
    /// </summary>
    private UpdateInfo _pendente;

    /// <summary>A versão conferida por último e o resultado da conferência.</summary>
    private (string Versao, ResultadoDaConferencia Resultado)? _conferida;

    public AtualizadorDoInstalador(string fonte = null, CanalDeAtualizacao? canal = null)
    {
        Canal = canal ?? AmbienteDaInstalacao.Canal;
        try
        {
            // O canal escolhe a fonte e as opções do Velopack.
            var um = new UpdateManager(fonte ?? AmbienteDaInstalacao.FonteDasAtualizacoes(Canal),
                                       AmbienteDaInstalacao.OpcoesDoVelopack(Canal));
            // A Velopack manager that is not installed, or whose channel and app id may not
            // update, is dropped, so Instalado is false and every operation stops early.
            _um = um.IsInstalled && AmbienteDaInstalacao.PodeAtualizar(Canal, um.AppId) ? um : null;
        }
        catch { _um = null; }
    }

    /// <summary>O canal que vale para esta instalação (<see cref="AmbienteDaInstalacao"/>).</summary>
    public CanalDeAtualizacao Canal { get; }

    /// <summary>Há instalação do aplicativo (sem ela a atualização não roda).</summary>
    public bool Instalado => _um != null;

    /// <summary>
    /// A versão atual do aplicativo instalado.
    /// </summary>
    public string VersaoInstalada => _um?.CurrentVersion?.ToString();

    /// <summary>
    /// Se a versão encontrada sai de um encadeamento de deltas montado no computador (há pacote
    /// completo de base e deltas até a versão pedida).
    /// </summary>
    public bool MontaNoComputador => _pendente != null && _pendente.BaseRelease != null
        && _pendente.DeltasToTarget is { Length: > 0 };

    /// <summary>Procura a versão nova na fonte; <c>null</c> = este computador já está na mais nova.</summary>
    public async Task<string> ProcurarAsync()
    {
        if (_um == null) return null;
        _pendente = await _um.CheckForUpdatesAsync();
        return _pendente?.TargetFullRelease.Version.ToString();
    }

    /// <summary>
    /// A procura de uma vez por dia na partida: havendo versão nova, avisa no canal de avisos.
    /// </summary>
    public static async Task ProcurarNaPartidaAsync(
        PreferenciasService prefs, CanalAvisos avisos, string hojeIso,
        AtualizadorDoInstalador atualizador = null)
    {
        try
        {
            // The date is an ISO day string, so at most one search is made per day.
            if (prefs.Atual.UltimaProcuraDeAtualizacao == hojeIso) return;
            var um = atualizador ?? new AtualizadorDoInstalador();
            if (!um.Instalado) return; // sem instalação do Velopack: nada
            // The day is recorded before the search, so a search that fails or hangs is not
            // repeated the same day.
            prefs.Mutar(p => p.UltimaProcuraDeAtualizacao = hojeIso);
            var nova = await um.ProcurarAsync();
            if (nova != null)
                avisos.Info($"Há uma versão nova do BRABELIX ({nova}). Para instalar: Ajuda › Verificar atualização.");
        }
        catch { /* a procura nunca atrapalha a partida */ }
    }

    /// <summary>
    /// Baixa a versão encontrada e reinicia o BRABELIX aplicando-a — só depois de a assinatura
    /// passar na conferência (<see cref="ConferirAssinatura"/>).
    /// </summary>
    public async Task BaixarEReiniciarAsync(Action<int> progresso = null)
    {
        if (_um == null || _pendente == null)
            throw new InvalidOperationException("nenhuma versão nova foi encontrada antes de baixar");
        await _um.DownloadUpdatesAsync(_pendente, progresso);
        // Nothing is applied unless the downloaded package passes the check; a refusal is logged
        // and thrown.
        if (ConferirAssinatura() is ResultadoDaConferencia { Aprovada: false } nao)
        {
            try { RegistroDeFalhas.Anotar($"a atualização para a versão {_pendente.TargetFullRelease.Version} foi recusada: {nao.Motivo}", "atualização"); }
            catch { /* o aviso nunca atrapalha a recusa */ }
            throw new PacoteRecusadoException(nao.Motivo);
        }
        AplicarEReiniciar();
    }

    /// <summary>
    /// Baixa o que <see cref="ProcurarAsync"/> encontrou na fonte, sem aplicar.
    /// </summary>
    /// <param name="progresso">O progresso de zero a cem do pacote sendo baixado.</param>
    public async Task BaixarAsync(Action<int> progresso, CancellationToken ct)
    {
        if (_um == null || _pendente == null)
            throw new InvalidOperationException("nenhuma versão nova foi encontrada antes de baixar");
        await _um.DownloadUpdatesAsync(_pendente, progresso, ct);
    }

    /// <summary>Aplica o que foi baixado e reinicia.</summary>
    public void AplicarEReiniciar()
    {
        if (_um == null || _pendente == null)
            throw new InvalidOperationException("nenhuma versão baixada para aplicar");
        // Só se aplica a versão que passou na última conferência.
        if (_conferida is not (var v, { Aprovada: true }) || v != _pendente.TargetFullRelease.Version.ToString())
            throw new PacoteRecusadoException(_conferida?.Resultado.Motivo ?? "a assinatura da versão baixada não foi conferida");
        _um.ApplyUpdatesAndRestart(_pendente);
    }

    /// <summary>
    /// Confere a assinatura do pacote baixado e guarda o resultado para <see cref="AplicarEReiniciar"/>.
    /// </summary>
    public ResultadoDaConferencia ConferirAssinatura()
    {
        // The previous result is cleared first, so if this check fails, an older approval cannot
        // be used by AplicarEReiniciar.
        _conferida = null;
        if (_um == null || _pendente == null)
            return ResultadoDaConferencia.Recusado("nenhuma versão baixada para conferir");
        var versao = _pendente.TargetFullRelease.Version.ToString();
        ResultadoDaConferencia resultado;
        try
        {
            // The package is looked for in Velopack's packages folder under the file name of the
            // full release for the target version.
            var caminho = Path.Combine(VelopackLocator.Current.PackagesDir, _pendente.TargetFullRelease.FileName);
            resultado = new ConferenciaDoPacote(AppContext.BaseDirectory).Conferir(caminho, versao);
        }
        catch (Exception e) // o pacote foi apagado entre o baixar e o conferir
        {
            resultado = ResultadoDaConferencia.Recusado($"o pacote baixado não foi encontrado ({e.GetType().Name})");
        }
        _conferida = (versao, resultado);
        return resultado;
    }
}
