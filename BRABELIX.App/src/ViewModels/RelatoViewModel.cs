using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Relato de problema/ideia ao suporte: categoria, descrição e contexto técnico; o envio leva
/// o <c>install_id</c> automaticamente e devolve um protocolo.</summary>
public sealed class RelatoViewModel : ViewModelBase
{
    private readonly NuvemConfigService _cfg;
    private readonly IRelatoEnvio _envio;
    private readonly IMeusRelatosFonte _status;
    private readonly PreferenciasService? _prefs;
    private readonly ICrashPing? _crashPing;
    private readonly Func<ContextoDoRelato.Pacote>? _contexto;
    private readonly Func<Exception, ContextoDoRelato.Pacote>? _contextoDaFalha;
    private int _categoriaEscolhida;
    private bool _enviando;
    private bool _podeGuardar;
    // Rascunho do relato: a chave é sorteada na hora da intenção e acompanha o texto; se o texto ou a
    // categoria mudarem, novo sorteio — uma chave para cada intenção distinta.
    private string? _chaveDoRascunho;
    /// <summary>
    /// Holds the exact text the current key was drawn for. When the text differs, a new key is
    /// drawn, so a saved pending report and a later successful send of the same text share one key.
    /// </summary>
    private string? _rascunhoDaChave;

    /// <summary>Pedido exibido quando a descrição é curta demais.</summary>
    private const string PecaODescricao = "Descreva o problema (ao menos 10 caracteres) — é o que a triagem lê.";

    private RelayCommand? _cmdEnviar;
    private RelayCommand? _cmdGuardar;
    private AsyncRelayCommand? _cmdAtualizarStatusCommand;

    /// <summary>Rótulos das categorias exibidos ao usuário; a chave enviada à nuvem vem de
    /// <see cref="ChavesDeCategoria"/> pelo mesmo índice.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Categorias { get; } =
        ["Erro de cálculo", "Tela/uso", "Dúvida", "Sugestão"];

    private string _descricao = "";

    /// <summary>Relatos já enviados, com protocolo e status consultado no suporte.</summary>
    public ObservableCollection<MeuRelatoVM> Meus { get; } = new();

    /// <summary>Ciclo do envio em curso (em segundo plano) — concluído até o primeiro envio e
    /// quando a resposta chega.</summary>
    public Task EnvioEmCurso { get; private set; } = Task.CompletedTask;

    /// <summary>Relógio usado ao guardar uma intenção (substituível em teste).</summary>
    public Func<DateTimeOffset> Agora { get; set; } = () => PerfilDoProcesso.Relogio().Agora;

    /// <summary>Teto da consulta de status por relato guardado (uso no teste).</summary>
    public TimeSpan TetoPorRelato { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Ciclo de atualização do status em curso — concluído até a primeira atualização e
    /// quando os protocolos voltam com o seu status cada um.</summary>
    public Task ConsultaEmCurso { get; private set; } = Task.CompletedTask;

    public RelatoViewModel(NuvemConfigService cfg, IRelatoEnvio envio, IMeusRelatosFonte status,
        PreferenciasService? prefs = null,
        ICrashPing? crashPing = null,
        Func<ContextoDoRelato.Pacote>? contexto = null,
        Func<Exception, ContextoDoRelato.Pacote>? contextoDaFalha = null)
    {
        _cfg = cfg;
        _envio = envio;
        _status = status;
        _prefs = prefs;
        _crashPing = crashPing;
        _contexto = contexto;
        _contextoDaFalha = contextoDaFalha;
    }

    /// <summary>Envia um relato e registra o protocolo localmente.</summary>
    public string Reportar(string categoria, string descricao, string? assinaturaId = null)
    {
        ContextoDoRelato.Pacote? pacote = null;
        try { pacote = _contexto?.Invoke(); } catch { }
        var pedido = new RelatoPedido(_cfg.Atual.InstallId, categoria, descricao, assinaturaId,
            null, pacote?.Contexto, pacote?.Versao, pacote?.Tela, null);
        string protocolo = _envio.Enviar(pedido);
        _cfg.RegistrarRelato(new RelatoLocal(protocolo, assinaturaId, categoria, 0));
        return protocolo;
    }

    /// <summary>Índice da categoria escolhida (0..3) — padrão 0.</summary>
    public int CategoriaEscolhida
    {
        get => _categoriaEscolhida;
        set => SetProperty(ref _categoriaEscolhida, value);
    }

    public string Descricao
    {
        get => _descricao;
        set => SetProperty(ref _descricao, value);
    }

    /// <summary>Texto de resultado exibido ao usuário após enviar.</summary>
    public string? ResultadoEnvio { get; private set; }

    /// <summary>Envio em curso — o botão «Enviar relato» fica impedido de segundo clique.</summary>
    public bool Enviando
    {
        get => _enviando;
        private set
        {
            if (!SetProperty(ref _enviando, value))
                return;
            OnPropertyChanged(nameof(TextoDoEnviar));
            _cmdEnviar?.NotifyCanExecuteChanged();
            _cmdGuardar?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Rótulo do botão: durante o envio mostra que o envio está em curso.</summary>
    public string TextoDoEnviar
        => Enviando ? "Enviando…" : "Enviar relato";

    /// <summary>Aparece depois de um envio que falhou: permite guardar o relato para o envio de fundo.</summary>
    public bool PodeGuardar
    {
        get => _podeGuardar;
        private set => SetProperty(ref _podeGuardar, value);
    }

    /// <summary>Chave do ciclo de intenção atual — a mesma até o conteúdo mudar, nova depois.</summary>
    private string ChaveDoRascunho(string categoria, string texto)
    {
        string rascunho = categoria + "\n" + texto;
        if (_chaveDoRascunho is null || _rascunhoDaChave != rascunho)
        {
            _chaveDoRascunho = Guid.NewGuid().ToString("N");
            _rascunhoDaChave = rascunho;
        }

        return _chaveDoRascunho;
    }

    /// <summary>Zera o ciclo de intenção — a próxima leva com o mesmo texto sorteia uma chave nova.</summary>
    private void EsquecerRascunho()
    {
        _chaveDoRascunho = null;
        _rascunhoDaChave = null;
    }

    /// <summary>Monta o pedido da intenção atual (contexto técnico e chave de rascunho inclusos).</summary>
    private RelatoPedido MontarPedido(string categoria, string descricao, string chave)
    {
        ContextoDoRelato.Pacote? pacote = null;
        try { pacote = _contexto?.Invoke(); } catch { }
        return new RelatoPedido(_cfg.Atual.InstallId, categoria, descricao, null,
            null, pacote?.Contexto, pacote?.Versao, pacote?.Tela, chave);
    }

    /// <summary>Chave da categoria escolhida — a mesma lista de <see cref="Categorias"/> por índice.</summary>
    private string CategoriaEscolhidaChave
        => ChavesDeCategoria[Math.Clamp(_categoriaEscolhida, 0, ChavesDeCategoria.Length - 1)];

    /// <summary>Texto curto demais — os dois botões (agora e guardar) exigem a mesma peça.</summary>
    private bool TextoCurto
        => string.IsNullOrWhiteSpace(Descricao) || Descricao.Trim().Length < 10;

    public RelayCommand EnviarCommand => _cmdEnviar
        ??= new RelayCommand(() => { if (!Enviando) EnvioEmCurso = EnviarAsync(); }, () => !Enviando);

    /// <summary>Envio em segundo plano: monta a intenção com a chave do rascunho e a envia; com
    /// protocolo, registra o relato, retira o pendente de mesma chave e recarrega «Meus relatos»;
    /// sem resposta, mostra a frase de <see cref="FraseDaFalha"/> e permite guardar o relato.</summary>
    private async Task EnviarAsync()
    {
        if (TextoCurto)
        {
            ResultadoEnvio = PecaODescricao;
            Notificar();
            return;
        }

        string categoria = CategoriaEscolhidaChave;
        // Both the key and the request use the trimmed text. Edits that only add or remove
        // surrounding whitespace keep the same key.
        RelatoPedido pedido = MontarPedido(categoria, Descricao.Trim(), ChaveDoRascunho(categoria, Descricao.Trim()));
        // The request is built before Enviando is set, so the context callback runs on the calling
        // thread before any background work starts.
        Enviando = true;
        PodeGuardar = false;
        ResultadoEnvio = "Enviando o relato… pode levar alguns segundos.";
        Notificar();
        string protocolo;
        try
        {
            // The send is synchronous, so it runs on the thread pool to keep the UI responsive.
            // The result is awaited back on the caller's context before any properties change.
            protocolo = await Task.Run(() => _envio.Enviar(pedido));
            // A nuvem pode responder sem protocolo: o relato não foi registrado, então conta
            // como falha de envio, com a mesma caixa das falhas de conexão.
            if (string.IsNullOrWhiteSpace(protocolo))
                throw new InvalidOperationException("o servidor respondeu sem protocolo");
        }
        catch (Exception ex)
        {
            // Falha de envio — o texto fica no campo: o usuário pode tentar de novo ou guardar o
            // relato para o envio de fundo.
            RegistroDeFalhas.Gravar(ex, "relato");
            ResultadoEnvio = FraseDaFalha(ex);
            PodeGuardar = true;
            // PodeGuardar is raised before Enviando is cleared. Clearing Enviando re-evaluates
            // GuardarCommand, so the save button shows up already enabled.
            Enviando = false;
            Notificar();
            return;
        }

        // Order matters: record the protocol, then remove the pending entry with the same key,
        // then forget the draft. A report saved earlier with identical text is removed from the
        // queue instead of being sent twice.
        _cfg.RegistrarRelato(new RelatoLocal(protocolo, null, categoria, 0));
        // The key is never null here, because MontarPedido always receives the value of
        // ChaveDoRascunho.
        _cfg.RetirarRelatoPendente(pedido.Chave!);
        EsquecerRascunho();
        Enviando = false;
        ResultadoEnvio = $"Enviado — protocolo {protocolo}. Resposta em até 10 dias úteis (Termo, cláusula 7.4); acompanhe abaixo em «Meus relatos».";
        Descricao = "";
        OnPropertyChanged(nameof(Guardados));
        OnPropertyChanged(nameof(TemGuardados));
        OnPropertyChanged(nameof(TextoDosGuardados));
        // The reload runs without being awaited. The result message is already final, and status
        // lookups each have their own time limit.
        _ = RecarregarMeusAsync();
        Notificar();
    }

    /// <summary>A fala de uma falha de envio (nunca o texto da exceção): o texto não se perde e o
    /// relato pode ser guardado.</summary>
    public static string FraseDaFalha(Exception ex) => ex switch
    {
        TaskCanceledException or TimeoutException or OperationCanceledException
            => "O servidor não respondeu a tempo. O texto ficou aqui no campo: tente de novo daqui a pouco, ou guarde o relato para o BRABELIX enviar sozinho na próxima abertura.",
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.TooManyRequests }
            => "Muitos relatos em pouco tempo. O texto ficou aqui no campo: aguarde um minuto e tente de novo.",
        HttpRequestException { StatusCode: not null }
            => "O servidor recusou o envio agora. O texto ficou aqui no campo: tente de novo daqui a pouco, ou guarde o relato para o BRABELIX enviar sozinho na próxima abertura.",
        HttpRequestException
            => "Não consegui falar com o servidor (sem conexão agora?). O texto ficou aqui no campo: tente de novo, ou guarde o relato para o BRABELIX enviar sozinho na próxima abertura.",
        _ => "Não consegui enviar agora. O texto ficou aqui no campo: tente de novo, ou guarde o relato para o BRABELIX enviar sozinho na próxima abertura.",
    };

    /// <summary>Guarda a intenção atual em disco como relato pendente (com a mesma chave do rascunho),
    /// para o envio de fundo na próxima abertura.</summary>
    public RelayCommand GuardarCommand => _cmdGuardar
        ??= new RelayCommand(() =>
        {
            if (Enviando)
                return;
            if (TextoCurto)
            {
                ResultadoEnvio = PecaODescricao;
                Notificar();
                return;
            }

            string categoria = CategoriaEscolhidaChave;
            RelatoPedido pedido = MontarPedido(categoria, Descricao.Trim(), ChaveDoRascunho(
                categoria, Descricao.Trim()));
            // The timestamp uses the round-trip "O" format, which keeps the offset and full
            // precision, so the save time can be parsed back exactly.
            _cfg.GuardarRelatoPendente(new RelatoPendente(pedido.Chave!, pedido.Categoria, pedido.Descricao,
                pedido.Contexto, pedido.Versao, pedido.Tela, Agora().ToString("O")));
            // Forgetting the key after saving means that retyping the same text later counts as a
            // new report. It no longer collides with the queued one.
            EsquecerRascunho();
            PodeGuardar = false;
            Descricao = "";
            ResultadoEnvio = "Relato guardado. O BRABELIX envia sozinho na próxima abertura, e o protocolo aparece abaixo em «Meus relatos».";
            OnPropertyChanged(nameof(Guardados));
            OnPropertyChanged(nameof(TemGuardados));
            OnPropertyChanged(nameof(TextoDosGuardados));
            Notificar();
        }, () => !Enviando);

    /// <summary>Relatos guardados e ainda não confirmados pelo suporte (fila de saída).</summary>
    public int Guardados => _cfg.RelatosPendentes.Count;

    public bool TemGuardados => Guardados > 0;

    /// <summary>Aviso de quantos relatos estão guardados à espera do envio de fundo.</summary>
    public string TextoDosGuardados => Guardados switch
    {
        0 => "",
        1 => $"1 relato guardado: o BRABELIX envia sozinho na próxima abertura.",
        _ => $"{Guardados} relatos guardados: o BRABELIX envia sozinho na próxima abertura.",
    };

    /// <summary>Reenvio da fila: só as chaves confirmadas saem da fila, e os protocolos
    /// recém-confirmados passam para «Meus Relatos».</summary>
    public async Task ReenviarGuardadosAsync()
    {
        if (Guardados == 0)
            return;
        // Only confirmed keys leave the queue, so the count is refreshed even when nothing was
        // confirmed; a partial send still lowers Guardados.
        int confirmados = await CaixaDeSaidaDoRelato.ReenviarAsync(_cfg, _envio);
        OnPropertyChanged(nameof(Guardados));
        OnPropertyChanged(nameof(TemGuardados));
        OnPropertyChanged(nameof(TextoDosGuardados));
        if (confirmados == 0)
            return;
        // Com um envio em curso, a frase do resultado fica com ele.
        if (!Enviando)
        {
            ResultadoEnvio = confirmados == 1
                ? "O relato guardado foi enviado; o protocolo está abaixo em «Meus relatos»."
                : $"Os {confirmados} relatos guardados foram enviados; os protocolos estão abaixo em «Meus relatos».";
            OnPropertyChanged(nameof(ResultadoEnvio));
        }
        // The reload is awaited here, unlike after a manual send. Callers of
        // ReenviarGuardadosAsync can then wait until the newly confirmed protocols are listed.
        await RecarregarMeusAsync();
    }

    /// <summary>Atualiza o status de todos os relatos (botão «Atualizar status»); falha de rede aparece
    /// no rótulo de cada linha.</summary>
    public AsyncRelayCommand AtualizarStatusCommand => _cmdAtualizarStatusCommand
        ??= new AsyncRelayCommand(() => RecarregarMeusAsync());

    /// <summary>Rótulo provisório de cada relato enquanto a consulta no suporte não volta.</summary>
    public const string Consultando = "consultando o servidor…";

    /// <summary>Recarrega a lista: cada linha aparece logo como «consultando o servidor…» e as
    /// consultas correm em paralelo, cada uma com seu teto.</summary>
    public Task RecarregarMeusAsync()
    {
        // The list is copied before Meus is cleared. Results are later matched by index against
        // this snapshot, not against the live config.
        var relatos = _cfg.Atual.Relatos.ToList();
        Meus.Clear();
        // Cada linha mostra «consultando o servidor…» até a sua consulta voltar.
        foreach (var r in relatos)
            Meus.Add(new MeuRelatoVM(r.Protocolo, r.Categoria, Consultando));
        OnPropertyChanged(nameof(SemRelatos));
        // ConsultaEmCurso is stored so tests and callers can await the latest refresh. An empty
        // list completes at once, and the notifications from ConsultarAsync are not raised.
        return ConsultaEmCurso = relatos.Count == 0 ? Task.CompletedTask : ConsultarAsync(relatos);
    }

    /// <summary>Consulta o status de cada protocolo em paralelo (cada espera com seu teto) e troca as
    /// linhas que ainda correspondem ao mesmo protocolo.</summary>
    private async Task ConsultarAsync(System.Collections.Generic.List<RelatoLocal> relatos)
    {
        var consultas = relatos.Select(r => this.ConsultarUmAsync(r.Protocolo)).ToArray();
        var resultados = await Task.WhenAll(consultas);
        // A later reload may have cleared or refilled Meus while this one was waiting. The index
        // bound and the protocol check keep stale results from overwriting rows of another
        // refresh.
        for (int i = 0; i < relatos.Count && i < Meus.Count; i++)
        {
            if (Meus[i].Protocolo == relatos[i].Protocolo)
                Meus[i] = MontarLinha(relatos[i], resultados[i].Status, resultados[i].Respostas);
        }

        OnPropertyChanged(nameof(RespostasNovas));
        OnPropertyChanged(nameof(TemRespostaNova));
        OnPropertyChanged(nameof(AvisoDeRespostaNova));
    }

    /// <summary>Uma consulta de um protocolo com os rótulos de falha daqui (o status fala; a lista de
    /// respostas fica disponível quando o suporte responde).</summary>
    private async Task<(string Status, System.Collections.Generic.IReadOnlyList<RespostaDoRelato>? Respostas)> ConsultarUmAsync(string protocolo)
    {
        try
        {
            // WaitAsync only stops waiting; the Status call keeps running on the pool. A timeout
            // raises TimeoutException, and it is caught before the general handler.
            var r = await Task.Run(() => _status.Status(protocolo)).WaitAsync(TetoPorRelato);
            // A null response is shown as no server reply instead of failing the line.
            return (r?.Status ?? "sem resposta do servidor — toque «Atualizar status»", r?.Respostas);
        }
        catch (TimeoutException) { return ("sem resposta do servidor no prazo — toque «Atualizar status»", null); }
        catch { return ("sem conexão agora — toque «Atualizar status»", null); }
    }

    /// <summary>Linha de um relato com o status e as respostas do suporte; as respostas novas são
    /// marcadas como vistas.</summary>
    private MeuRelatoVM MontarLinha(RelatoLocal r, string status, System.Collections.Generic.IReadOnlyList<RespostaDoRelato>? respostas)
    {
        if (respostas is null)
            return new MeuRelatoVM(r.Protocolo, r.Categoria, status);
        // Math.Max guards against the server returning fewer replies than already marked as seen.
        // For example, with 2 replies and 3 seen, novas is 0, not -1.
        int novas = Math.Max(0, respostas.Count - r.RespostasVistas);
        if (novas > 0)
        {
            // The full reply count is recorded, so the next refresh computes zero new replies. For
            // example, with 5 replies and 3 seen, novas is 2 and 5 is stored.
            try { _cfg.MarcarRespostasVistas(r.Protocolo, respostas.Count); }
            catch { /* sem a marca o aviso reaparece, sem perder as respostas */ }
        }
        return new MeuRelatoVM(r.Protocolo, r.Categoria, status)
        {
            Respostas = respostas.Select(RespostaDoRelatoVM.De).ToList(),
            RespostasNovas = novas,
        };
    }

    /// <summary>Respostas ainda não vistas em nenhum dos relatos — um aviso no topo da tela.</summary>
    public int RespostasNovas
    {
        get
        {
            int total = 0;
            foreach (var r in Meus)
                total += r.RespostasNovas;
            return total;
        }
    }

    public bool TemRespostaNova => RespostasNovas > 0;

    public string AvisoDeRespostaNova => RespostasNovas switch
    {
        0 => "",
        1 => "O suporte respondeu a um relato seu: a resposta está abaixo.",
        _ => $"O suporte respondeu {RespostasNovas} vezes aos seus relatos: as respostas estão abaixo.",
    };

    /// <summary>
    /// This is the synchronous variant: each protocol is queried in sequence on the calling thread,
    /// with no time limit.
    /// </summary>
    public void RecarregarMeus()
    {
        Meus.Clear();
        foreach (var r in MeusRelatos())
            Meus.Add(r);
        OnPropertyChanged(nameof(SemRelatos));
    }

    public bool SemRelatos => Meus.Count == 0;

    private void Notificar()
    {
        foreach (var p in new[] { nameof(ResultadoEnvio), nameof(Descricao) })
            OnPropertyChanged(p);
    }

    /// <summary>Monta (sem enviar) o relato de um erro inesperado: só assinatura + diagnóstico geral;
    /// nulo sem o consentimento de comunicação de falhas.</summary>
    public RelatoPedido? OfertaDeCrash(Exception ex)
    {
        // Without a PreferenciasService, consent counts as not given, so nothing is built.
        if (!(_prefs?.Atual.ConsentimentoComunicacaoFalha ?? false))
            return null;
        ContextoDoRelato.Pacote? pacote = null;
        // The injected builder is tried first. If it throws or returns null, the generic builder
        // is used, and a failure there still yields a request without context.
        try { pacote = _contextoDaFalha?.Invoke(ex); } catch { }
        if (pacote is null)
        {
            try { pacote = ContextoDoRelato.MontarDaFalha(ex, Array.Empty<string>()); } catch { pacote = null; }
        }
        return new RelatoPedido(_cfg.Atual.InstallId, "crash",
            "Relato automático de erro (sem dados do usuário).",
            CrashAssinatura.De(ex), null, pacote?.Contexto, pacote?.Versao, pacote?.Tela, null);
    }

    /// <summary>Envia (sem confirmar de novo) o relato de uma falha inesperada e, se conseguir,
    /// registra o protocolo e dá o ping da falha; null sem consentimento ou sem rede.</summary>
    public string? RelatarCrash(Exception ex)
    {
        try
        {
            var pedido = OfertaDeCrash(ex);
            if (pedido is null)
                return null;
            string protocolo = _envio.Enviar(pedido);
            _cfg.RegistrarRelato(new RelatoLocal(protocolo, pedido.AssinaturaId, pedido.Categoria, 0));
            // The ping runs only after the protocol is recorded. Its failure does not undo the
            // report.
            try { _crashPing?.Ping(pedido.AssinaturaId); } catch { }
            return protocolo;
        }
        catch
        {
            // Falha sem relato é aceitável (sem consentimento, sem rede, servidor fora).
            return null;
        }
    }

    /// <summary>Consulta o status de cada relato e o expõe como texto por relato (ou «sem
    /// conexão»).</summary>
    public ObservableCollection<MeuRelatoVM> MeusRelatos()
    {
        var lista = new ObservableCollection<MeuRelatoVM>();
        foreach (var r in _cfg.Atual.Relatos)
        {
            string status;
            System.Collections.Generic.IReadOnlyList<RespostaDoRelato>? respostas = null;
            try
            {
                var resp = _status.Status(r.Protocolo);
                status = resp?.Status ?? "sem resposta do servidor — toque «Atualizar status»";
                respostas = resp?.Respostas;
            }
            catch
            {
                status = "sem conexão agora — toque «Atualizar status»";
            }
            lista.Add(MontarLinha(r, status, respostas));
        }
        return lista;
    }

    /// <summary>Categorias enviadas à nuvem — a mesma lista de <see cref="Categorias"/> por índice.</summary>
    private static readonly string[] ChavesDeCategoria = ["calculo", "tela", "duvida", "sugestao"];
}
