using System.Globalization;
using System.Net.NetworkInformation;

namespace BRABELIX.App.Services;

/// <summary>
/// O motor da atualização ao abrir o BRABELIX (<see cref="BRABELIX.App.Services.IFonteDaAtualizacao"/>
/// e <see cref="BRABELIX.App.Services.AtualizadorDoInstalador"/> falam da fonte e do Velopack). Os
/// limites de espera são propriedades com padrão de produção, ajustáveis no init do inicializador
/// de objetos e nunca depois de entregue ao motor.
/// </summary>
public sealed class AtualizacaoNaAbertura
{
    /// <summary>A frase do rodapé quando a atualização não termina.</summary>
    public const string TextoFalhou =
        "Não deu para terminar a atualização agora; o BRABELIX tenta de novo na próxima abertura.";

    /// <summary>A linha apendada no registro de falhas quando a verificação não responde.</summary>
    public const string LinhaSemResposta = "a verificação de versão não respondeu";

    /// <summary>O que a janela diz quando a versão nova foi conferida e o BRABELIX vai reabrir.</summary>
    public const string TextoReabrindo =
        "Pronto. O BRABELIX vai fechar e abrir de novo na versão nova.";

    /// <summary>O nome do arquivo da marca da atualização pedida.</summary>
    public const string ArquivoDaMarca = "atualizacao-pedida.txt";

    /// <summary>O desfecho desta execução da atualização na abertura, publicado ao terminar.</summary>
    public DesfechoDaAtualizacao Desfecho { get; private set; }

    /// <summary>
    /// A versão que a execução achou na fonte, ou <c>null</c> em <see cref="DesfechoDaAtualizacao.EmDia"/>,
    /// <see cref="DesfechoDaAtualizacao.SemResposta"/>, <see cref="DesfechoDaAtualizacao.NaoSeAplica"/>.
    /// </summary>
    public string Versao { get; private set; }

    /// <summary>A frase que o rodapé mostra ao fim da execução, ou <c>null</c> quando não há nada a dizer.</summary>
    public string MensagemParaORodape
    {
        get
        {
            // A failed run always gets the retry sentence, even when no version was found yet.
            if (Desfecho == DesfechoDaAtualizacao.Falhou)
                return TextoFalhou;
            if (Desfecho == DesfechoDaAtualizacao.Recusada && Versao is { } recusada)
                return TextoRecusada(recusada);
            // The not-finished sentence is said only in the run that first marked the request as
            // told, so the footer repeats it once at most.
            if (Desfecho == DesfechoDaAtualizacao.NaoConcluida && _fraseDaNaoConcluida && Versao is { } naoConcluida)
                return TextoNaoConcluida(naoConcluida);
            return null;
        }
    }

    /// <summary>O último desfecho da atualização na abertura, lido depois pelo arranque.</summary>
    public static DesfechoDaAtualizacao UltimoDesfecho { get; private set; }

    // O aviso de «atualização não concluída», dito na janela pelo motor e relido pelo chamador do mesmo ciclo.
    private static bool _disseANaoConcluida;

    /// <summary>O aviso do dia ainda é preciso — o gancho da abertura o lê antes de escolhê-lo.</summary>
    public static bool PrecisaDoAvisoDoDia =>
        UltimoDesfecho is DesfechoDaAtualizacao.SemResposta or DesfechoDaAtualizacao.Pulou or DesfechoDaAtualizacao.Falhou
        || (UltimoDesfecho == DesfechoDaAtualizacao.NaoConcluida && !_disseANaoConcluida);

    /// <summary>Solta o aviso depois de dado.</summary>
    public static void Esquecer()
    {
        // Resetting to NaoSeAplica makes PrecisaDoAvisoDoDia false until the next run publishes a
        // new outcome.
        UltimoDesfecho = DesfechoDaAtualizacao.NaoSeAplica;
        _disseANaoConcluida = false;
    }

    /// <summary>A frase do dia: a versão nova foi pedida mas não se concluiu.</summary>
    public static string TextoNaoConcluida(string versao) =>
        $"Não deu para concluir a atualização para a versão {versao}; ela fica em Ajuda › Verificar atualização.";

    /// <summary>Cancelado quando o atendente pede para pular.</summary>
    private readonly CancellationTokenSource _pulo = new();

    /// <summary>
    /// Quanto espera a conferência da fonte.
    /// </summary>
    public TimeSpan PrazoDaProcura { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Quanto um passo do download pode demorar sem dar sinal (<c>CancelAfter</c> reiniciado a cada notificação).
    /// </summary>
    public TimeSpan PrazoSemProgresso { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Quanto um passo pode demorar na montagem do delta no computador. Os passos da montagem chegam
    /// entre <see cref="InicioDaMontagem"/> e 99.
    /// </summary>
    public TimeSpan PrazoDaMontagem { get; init; } = TimeSpan.FromMinutes(6);

    /// <summary>Quanto a frase da recusa fica na janela antes de a execução terminar.</summary>
    public TimeSpan PausaDaRecusa { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// O que a janela diz durante o download.
    /// </summary>
    public static string TextoAtualizando(string versao) =>
        $"Atualizando o BRABELIX para a versão {versao}…";

    /// <summary>O download já chegou na montagem do delta: o computador está preparando o programa novo.</summary>
    public static string TextoMontando(string versao) =>
        $"Preparando a versão {versao} no seu computador. O antivírus pode levar até um minuto para liberar.";

    /// <summary>A fase da conferência da assinatura depois do pacote baixado.</summary>
    public static string TextoConferindo(string versao) =>
        $"Conferindo a assinatura digital da versão {versao}…";

    /// <summary>O pacote baixado não passou na conferência da assinatura: não se instalou.</summary>
    public static string TextoRecusada(string versao) =>
        $"A versão {versao} não foi instalada por segurança: a assinatura digital dela não confere. O BRABELIX segue na versão atual.";

    /// <summary>
    /// O caminho do arquivo da marca (<c>null</c>: sem marca).
    /// </summary>
    private readonly string _marca;

    /// <summary>O relógio da marca — injetável para o teste.</summary>
    private readonly Func<DateTimeOffset> _agora;

    /// <summary>Se a frase do rodapé de <see cref="DesfechoDaAtualizacao.NaoConcluida"/> deve ser dita nesta execução.</summary>
    private bool _fraseDaNaoConcluida;

    /// <summary>Quanto do percentual o download entrega antes de começar a montagem do delta no computador.</summary>
    public const int InicioDaMontagem = 70;

    /// <summary>Se há rede — sem ela a fonte nem é tocada.</summary>
    private readonly Func<bool> _temRede;

    /// <param name="naInterface">Para onde os callbacks do download vão (o <c>Dispatcher.UIThread.Post</c> no chamador).</param>
    /// <param name="anotar">Escreve no registro de falhas (<c>RegistroDeFalhas.Anotar</c>); o teste o injeta.</param>
    /// <param name="temRede">Se há rede — sem ela a fonte nem é tocada.</param>
    public AtualizacaoNaAbertura(
        IFonteDaAtualizacao fonte,
        IPainelDaAtualizacao painel,
        Action<Action> naInterface = null,
        Action<string> anotar = null,
        Func<bool> temRede = null,
        string arquivoDaMarca = null,
        Func<DateTimeOffset> agora = null)
    {
        _fonte = fonte;
        _painel = painel;
        _marca = arquivoDaMarca;
        // Defaults keep production behaviour: the local clock, callbacks run inline, the shared
        // failure log and a real network probe.
        _agora = agora ?? (() => DateTimeOffset.Now);
        _naInterface = naInterface ?? (a => a());
        _anotar = anotar ?? (linha => RegistroDeFalhas.Anotar(linha, "atualização"));
        _temRede = temRede ?? HaRede;
        // Skipping is only possible while a panel exists; ExecutarAsync removes this handler again
        // when it ends.
        if (_painel != null)
            _painel.PediuParaPular += Pular;
    }

    /// <summary>
    /// Sem adaptador de rede que conduza tráfego, a busca nem é tentada.
    /// </summary>
    private static bool HaRede()
    {
        // If the probe throws, the search still runs and the time limits bound it.
        try { return NetworkInterface.GetIsNetworkAvailable(); }
        catch { return true; } // sondagem falha: tenta, os prazos seguram o resto
    }

    /// <summary>
    /// Pula a atualização em andamento (<see cref="ExecutarAsync"/> retorna <see cref="DesfechoDaAtualizacao.Pulou"/>).
    /// </summary>
    public void Pular()
    {
        // A skip that arrives after the run has ended is ignored rather than thrown back to the
        // window.
        try { _pulo.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private readonly IFonteDaAtualizacao _fonte;
    private readonly IPainelDaAtualizacao _painel;
    private readonly Action<Action> _naInterface;
    private readonly Action<string> _anotar;

    /// <summary>Fala na janela pela fila da interface; a atualização continua se a janela já não está lá.</summary>
    private void Painel(Action<IPainelDaAtualizacao> a)
    {
        var p = _painel;
        if (p == null) return;
        // Both the queue and the panel call are guarded, so a closed window never stops the
        // download, the check or the install.
        try { _naInterface(() => { try { a(p); } catch { /* a janela já não responde */ } }); }
        catch { /* a fila da interface recusou */ }
    }

    /// <summary>Anotar nunca falha na operação em curso.</summary>
    private void Anotar(string linha)
    {
        try { _anotar(linha); } catch { /* o registro nunca derruba a operação */ }
    }

    /// <summary>A parte numérica da versão, sem o sufixo de pré-lançamento ou de build; <c>null</c> se não for número.</summary>
    internal static Version VersaoDeComparacao(string s)
    {
        // Only the part before the first '-' or '+' is parsed, so "2.3.1-beta+7" compares as
        // 2.3.1; text like "v2" gives null.
        var texto = s.Trim();
        var corte = texto.IndexOfAny(new[] { '-', '+' });
        return Version.TryParse(corte >= 0 ? texto[..corte] : texto, out var versao) ? versao : null;
    }

    /// <summary>
    /// Procura, carrega, confere e instala a versão nova (quando houver), ao abrir o BRABELIX:
    /// o desfecho é devolvido ao chamador e publicado em <see cref="Desfecho"/> e em
    /// <see cref="UltimoDesfecho"/>; o rodapé lê a frase em <see cref="MensagemParaORodape"/>.
    /// </summary>
    public async Task<DesfechoDaAtualizacao> ExecutarAsync()
    {
        // Desfecho and UltimoDesfecho are set only after Correr returns, so readers never see a
        // half-finished run.
        Desfecho = await Correr();
        UltimoDesfecho = Desfecho;
        // The panel is folded only for outcomes that leave the program open without a new version;
        // for Reiniciando the program is closing.
        if (Desfecho is DesfechoDaAtualizacao.Pulou or DesfechoDaAtualizacao.Falhou or DesfechoDaAtualizacao.Recusada)
            Painel(p => p.Recolher());
        // Unsubscribing here stops a later skip click from cancelling a run that has already
        // finished.
        if (_painel != null) _painel.PediuParaPular -= Pular;
        return Desfecho;
    }

    private async Task<DesfechoDaAtualizacao> Correr()
    {
        bool instalado;
        try { instalado = _fonte.Instalado; }
        catch { instalado = false; }
        // Without an installation nothing else is touched: no marker, no network, no log line.
        if (!instalado) return DesfechoDaAtualizacao.NaoSeAplica;

        // The marker holds the version a previous run asked to install before restarting.
        var marca = LerMarca();
        if (marca != null)
        {
            string instalada;
            try { instalada = _fonte.VersaoInstalada; }
            catch { instalada = null; }
            // A versão pedida já está instalada: a marca cumpriu o papel.
            if (instalada != null && CompararVersoes(instalada, marca.Versao) >= 0)
            {
                ApagarMarca();
                marca = null;
            }
        }

        string versao;
        try
        {
            if (!_temRede())
            {
                Anotar(LinhaSemResposta + " (sem rede)");
                return DesfechoDaAtualizacao.SemResposta;
            }
            var procura = _fonte.ProcurarAsync();
            // The search is not cancelled when the limit runs out; it is left running and only its
            // result is ignored.
            if (await Task.WhenAny(procura, Task.Delay(PrazoDaProcura)) != procura)
            {
                // a procura que chegar tarde não deixa exceção sem observador
                _ = procura.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                Anotar(LinhaSemResposta + $" (prazo de {PrazoDaProcura.TotalSeconds:0.#} s)");
                return DesfechoDaAtualizacao.SemResposta;
            }
            versao = await procura;
        }
        catch (Exception e)
        {
            Anotar($"{LinhaSemResposta} ({e.GetType().Name})");
            return DesfechoDaAtualizacao.SemResposta;
        }

        // A null version from the feed means this computer already has the newest one.
        if (versao == null) return DesfechoDaAtualizacao.EmDia;

        // When the feed still offers the requested version or an older one and the marker is still
        // there, the last install did not take effect, so this run does not download it again. A
        // newer version on the feed goes on to a normal download.
        if (marca != null && CompararVersoes(versao, marca.Versao) <= 0)
        {
            Versao = versao;
            string instalada;
            try { instalada = _fonte.VersaoInstalada; }
            catch { instalada = null; }
            Anotar($"a atualização para a versão {marca.Versao}, pedida em {marca.Quando}, não se concluiu (o BRABELIX abriu na versão {instalada ?? "anterior"}): a abertura não tenta de novo esta versão");
            // The user is told once per marker; later openings only log the line and set
            // _disseANaoConcluida to false so the daily notice can cover it.
            if (!marca.Dita)
            {
                _fraseDaNaoConcluida = true;
                _disseANaoConcluida = true;
                GravarMarca(marca with { Dita = true });
            }
            else
            {
                _disseANaoConcluida = false;
            }
            return DesfechoDaAtualizacao.NaoConcluida;
        }

        Versao = versao;
        // The linked source is cancelled by a skip or when progress stalls, and only that token
        // reaches the download.
        var parado = CancellationTokenSource.CreateLinkedTokenSource(_pulo.Token);
        var largado = false;
        try
        {
            bool monta;
            try { monta = _fonte.MontaNoComputador; }
            catch { monta = false; }
            var ultimo = -1;
            // The stall timer starts before the first progress report, so a download that never
            // reports is still cancelled after PrazoSemProgresso.
            parado.CancelAfter(PrazoSemProgresso);
            Painel(p => p.Mostrar(TextoAtualizando(versao), 0, true));
            var baixar = _fonte.BaixarAsync(n =>
            {
                // o percentual que volta atrás é um download novo, não a montagem
                if (n < ultimo) monta = false;
                ultimo = n;
                // Between InicioDaMontagem and 99 the deltas are being assembled on this computer,
                // which can take far longer than a network step, so the longer PrazoDaMontagem
                // applies. For example, with monta true, 85 uses PrazoDaMontagem, while 40 or 100
                // use PrazoSemProgresso.
                var montando = monta && n >= InicioDaMontagem && n < 100;
                try { parado.CancelAfter(montando ? PrazoDaMontagem : PrazoSemProgresso); }
                catch (ObjectDisposedException) { }
                // After a skip, no more progress text is sent, so the panel does not show activity
                // again.
                if (_pulo.IsCancellationRequested) return;
                var texto = montando ? TextoMontando(versao) : TextoAtualizando(versao);
                Painel(p => p.Mostrar(texto, Math.Clamp(n, 0, 100), true));
            }, parado.Token);
            var pulou = Task.Delay(Timeout.Infinite, _pulo.Token);
            // A skip returns at once, without waiting for the download to notice the cancelled
            // token.
            if (await Task.WhenAny(baixar, pulou) != baixar)
            {
                // Once the download is abandoned, its continuation owns the linked source and
                // disposes it when the download ends, so finally must not dispose it too.
                largado = true;
                _ = baixar.ContinueWith(b =>
                {
                    // Reading Exception marks a late failure as observed.
                    _ = b.Exception;
                    parado.Dispose();
                }, TaskScheduler.Default);
                return DesfechoDaAtualizacao.Pulou;
            }
            await baixar;
            // A skip that came in just as the download finished still counts as Pulou and is
            // caught below.
            _pulo.Token.ThrowIfCancellationRequested();
            Painel(p => p.Mostrar(TextoConferindo(versao), 100, true));
            // The signature check runs on a worker thread so a skip can still win the race while
            // it is working; any error becomes a refusal, not a failure.
            var conferir = Task.Run(() =>
            {
                try { return _fonte.ConferirAssinatura(); }
                catch (Exception e) { return ResultadoDaConferencia.Recusado($"a conferência falhou ({e.GetType().Name})"); }
            });
            if (await Task.WhenAny(conferir, pulou) != conferir)
                return DesfechoDaAtualizacao.Pulou;
            var resultado = await conferir;
            if (!resultado.Aprovada)
            {
                Anotar($"a atualização para a versão {versao} foi recusada por segurança: {resultado.Motivo}");
                Painel(p => p.Mostrar(TextoRecusada(versao), 100, false));
                // The pause keeps the refusal sentence visible before the window is folded.
                if (PausaDaRecusa > TimeSpan.Zero)
                    await Task.Delay(PausaDaRecusa);
                return DesfechoDaAtualizacao.Recusada;
            }
            Painel(p => p.Mostrar(TextoReabrindo, 100, false));
            // The marker is written before applying: if the restart does not bring up the new
            // version, the next opening finds the marker and reports it instead of retrying. The
            // timestamp uses the invariant culture so it reads the same in any language.
            GravarMarca(new Marca(versao, _agora().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture), false));
            _fonte.AplicarEReiniciar();
            return DesfechoDaAtualizacao.Reiniciando;
        }
        catch (OperationCanceledException) when (_pulo.IsCancellationRequested)
        {
            return DesfechoDaAtualizacao.Pulou;
        }
        catch (Exception e)
        {
            // On failure the marker is cleared so the next opening tries this version again.
            ApagarMarca();
            Anotar($"a atualização para a versão {versao} não terminou ({e.GetType().Name})");
            return DesfechoDaAtualizacao.Falhou;
        }
        finally
        {
            // The linked source is disposed here only when no abandoned download still uses it.
            if (!largado) parado.Dispose();
        }
    }

    /// <summary>
    /// Ordena <paramref name="a"/> frente a <paramref name="b"/> pela parte numérica, comparada pelo
    /// <see cref="Version"/> (o sufixo de pré-lançamento é ignorado). Quando um dos lados não é
    /// número nenhum, a comparação segue ordinal pelo texto de origem.
    /// </summary>
    public static int CompararVersoes(string a, string b)
    {
        Version va = VersaoDeComparacao(a), vb = VersaoDeComparacao(b);
        // If either side has no numeric part, the whole trimmed text is compared ordinally, so
        // "10" sorts before "9".
        if (va is null || vb is null) return string.CompareOrdinal(a.Trim(), b.Trim());
        return va.CompareTo(vb);
    }

    /// <summary>As três linhas da marca — a versão, a data (relógio do computador) e se o aviso já foi dado.</summary>
    private sealed record Marca(string Versao, string Quando, bool Dita);

    /// <summary>Lê a marca; <c>null</c> sem arquivo, sem versão ou quando a leitura falha.</summary>
    private Marca LerMarca()
    {
        try
        {
            if (_marca == null || !File.Exists(_marca)) return null;
            var linhas = File.ReadAllLines(_marca);
            // A missing or blank first line means no marker; a missing date becomes empty and Dita
            // is true only when the third line is exactly "dita".
            return linhas.Length >= 1 && linhas[0].Trim().Length > 0
                ? new Marca(linhas[0].Trim(), linhas.Length > 1 ? linhas[1].Trim() : "", linhas.Length > 2 && linhas[2].Trim() == "dita")
                : null;
        }
        catch { return null; }
    }

    /// <summary>As três linhas da marca: a versão pendente, o dia da execução que a pediu e se já foi dita.</summary>
    private void GravarMarca(Marca m)
    {
        try
        {
            if (_marca == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_marca));
            File.WriteAllLines(_marca, new[] { m.Versao, m.Quando, m.Dita ? "dita" : "" });
        }
        catch { }
    }

    /// <summary>Esvazia o arquivo da marca; o <see cref="LerMarca"/> devolve nulo sem a versão.</summary>
    private void ApagarMarca()
    {
        try
        {
            if (_marca != null && File.Exists(_marca))
                File.WriteAllText(_marca, "");
        }
        catch { }
    }
}
