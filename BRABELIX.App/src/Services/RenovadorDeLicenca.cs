using System.Net.Http.Json;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>A resposta do servidor à renovação, já traduzida: o código HTTP e o que veio no corpo.</summary>
/// <remarks>Tudo opcional: cada campo volta do jeito que der — a licença nova, a janela, o que o
/// servidor avisou.</remarks>
public sealed record RespostaDaRenovacao(
    int Status,
    string? Jwt,
    long? Exp,
    string? TrialInicioUtc,
    string? Razao,
    int? MaquinasNaJanela = null)
{
    /// <summary>A frase do servidor, já pronta pra mostrar na tela.</summary>
    public string? Mensagem { get; init; }

    /// <summary>O motivo que acompanha a frase (<see cref="RenovadorDeLicenca.CausaMpNaoRespondeu"/>
    /// quando o MP não respondeu — aí o app não comemora o "conexão voltou").</summary>
    public string? Causa { get; init; }
}

/// <summary>
/// O que a resposta a um código de recuperação disse. <c>Status</c> 200 = a licença voltou; 0 = nem
/// chegou lá (sem internet, ou o servidor não respondeu).
/// </summary>
public sealed record RespostaDaRecuperacao(int Status, string? Jwt, string? Razao, string? Mensagem);

/// <summary>
/// A ponta HTTP da renovação, em volta do <see cref="HttpClient"/>. Fica separada do
/// <see cref="RenovadorDeLicenca"/> para que a lógica de hora e de resposta de lá seja testável sem
/// rede de verdade.
/// </summary>
public sealed class HttpClienteDeRenovacao : IClienteDeRenovacao
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpClienteDeRenovacao(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are trimmed so that appending "/v1/..." never produces a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<RespostaDaRenovacao> PerguntarAsync(
        string? jwtAtual,
        string installId,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Post,
            _baseUrl + "/v1/licenca/renovar")
        {
            Content = JsonContent.Create(new { install_id = installId }),
        };
        // A licença atual vai junto, quando há uma.
        if (!string.IsNullOrWhiteSpace(jwtAtual))
        {
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                jwtAtual);
        }

        using var r = await _http.SendAsync(req, ct);
        var corpo = await r.Content.ReadAsStringAsync(ct);
        // All fields start null. A JSON parse error halfway through keeps whatever was already
        // read.
        string? jwt = null, trial = null, razao = null, mens = null, causa = null;
        long? exp = null;
        int? maquinasNaJanela = null;
        try
        {
            // A non-object root makes TryGetProperty throw InvalidOperationException, which the
            // catch absorbs just like malformed JSON.
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            if (raiz.TryGetProperty("jwt", out var jp)
                && jp.ValueKind == JsonValueKind.String)
            {
                jwt = jp.GetString();
            }

            if (raiz.TryGetProperty("exp", out var ep)
                && ep.ValueKind == JsonValueKind.Number
                && ep.TryGetInt64(out var exL))
            {
                exp = exL;
            }

            if (raiz.TryGetProperty("trial_inicio_utc", out var tp)
                && tp.ValueKind == JsonValueKind.String)
            {
                trial = tp.GetString();
            }

            if (raiz.TryGetProperty("razao", out var rp)
                && rp.ValueKind == JsonValueKind.String)
            {
                razao = rp.GetString();
            }

            if (raiz.TryGetProperty("maquinas_na_janela", out var mp)
                && mp.ValueKind == JsonValueKind.Number
                && mp.TryGetInt32(out var mj))
            {
                maquinasNaJanela = mj;
            }

            // A frase que o servidor entrega pronta e o motivo técnico — só pra o aviso de
            // desconexão não dizer "conexão voltou" quando foi o MP que parou.
            if (raiz.TryGetProperty("mensagem", out var msp)
                && msp.ValueKind == JsonValueKind.String)
            {
                mens = msp.GetString();
            }

            if (raiz.TryGetProperty("causa", out var cap)
                && cap.ValueKind == JsonValueKind.String)
            {
                causa = cap.GetString();
            }
        }
        catch
        {
            // ignora: segue com o que já foi lido.
        }

        // The status is returned whatever it is. The HTTP layer does not treat non-2xx codes as
        // exceptions, and the renewer reads them.
        return new RespostaDaRenovacao(
            (int)r.StatusCode,
            jwt,
            exp,
            trial,
            razao,
            maquinasNaJanela)
        {
            Mensagem = mens,
            Causa = causa,
        };
    }

    public Task<RespostaDaRecuperacao> PedirCodigoAsync(
        string email,
        string installId,
        CancellationToken ct = default)
        => PostRecuperacao(
            "/v1/licenca/recuperar/pedir",
            new { email, install_id = installId },
            ct);

    public Task<RespostaDaRecuperacao> ConfirmarCodigoAsync(
        string email,
        string codigo,
        CancellationToken ct = default)
        => PostRecuperacao(
            "/v1/licenca/recuperar/confirmar",
            new { email, codigo },
            ct);

    private async Task<RespostaDaRecuperacao> PostRecuperacao(
        string rota,
        object corpoReq,
        CancellationToken ct)
    {
        // PostAsJsonAsync does not throw on error codes either. Only network failure or
        // cancellation escapes to the caller.
        using var r = await _http.PostAsJsonAsync(_baseUrl + rota, corpoReq, ct);
        var corpo = await r.Content.ReadAsStringAsync(ct);
        string? jwt = null, razao = null, mens = null;
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            if (raiz.TryGetProperty("jwt", out var jp)
                && jp.ValueKind == JsonValueKind.String)
            {
                jwt = jp.GetString();
            }

            if (raiz.TryGetProperty("razao", out var rp)
                && rp.ValueKind == JsonValueKind.String)
            {
                razao = rp.GetString();
            }

            if (raiz.TryGetProperty("mensagem", out var mp)
                && mp.ValueKind == JsonValueKind.String)
            {
                mens = mp.GetString();
            }
        }
        catch
        {
            // segue só com o Status.
        }

        return new RespostaDaRecuperacao((int)r.StatusCode, jwt, razao, mens);
    }
}

/// <summary>
/// A renovação da licença do app: pergunta ao servidor de licenças se a assinatura segue paga e
/// guarda a licença que ele devolver.
/// </summary>
/// <remarks>
/// Pergunta-se no dia do vencimento ou nos cinco dias que o antecedem, ou quando o cliente pede.
/// Fora a janela, o app não pergunta nada. O que volta vira um <see cref="ResultadoDaRenovacao"/>.
/// </remarks>
public sealed class RenovadorDeLicenca
{
    /// <summary>Quantos dias antes do vencimento o app começa a perguntar (a janela inclui o próprio dia).</summary>
    public const int RenovarAntesDias = 5;

    private readonly PoliticaLicenca _politica;
    private readonly NuvemConfigService _cfg;
    private readonly IClienteDeRenovacao _cliente;
    private readonly IClockApp _relogio;
    private readonly Func<string> _identidade;
    private readonly Func<Task<bool>>? _internetOk;
    /// <summary>
    /// One permit: at most one renewal is in flight per instance.
    /// </summary>
    private readonly SemaphoreSlim _umaPorVez = new(1, 1);

    /// <summary>A razão do servidor quando a assinatura ainda está dentro do prazo mas o retorno do
    /// Mercado Pago atrasou: não é conexão caída, é o MP segurando o retorno — o aviso do app não
    /// pode comemorar "conexão voltou" logo depois da pergunta ser respondida.</summary>
    public const string CausaMpNaoRespondeu = "mp-nao-respondeu";

    public RenovadorDeLicenca(
        PoliticaLicenca politica,
        NuvemConfigService cfg,
        IClienteDeRenovacao cliente,
        IClockApp? relogio = null,
        Func<string>? identidade = null,
        Func<Task<bool>>? internetOk = null)
    {
        _politica = politica;
        _cfg = cfg;
        _cliente = cliente;
        _relogio = relogio ?? new RelogioDoSistema();
        _identidade = identidade ?? IdentidadeDaInstalacao.Derivar;
        _internetOk = internetOk;
    }

    /// <summary>Se a internet está de pé; sem quem verifique, ou se a verificação falha, <c>false</c>.</summary>
    private async Task<bool> InternetOkAsync()
    {
        // With no checker wired in, this is always false, so failed requests never record the
        // service as down.
        if (_internetOk is null)
        {
            return false;
        }

        try
        {
            return await _internetOk();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// É hora de perguntar quando não há espera pedida pelo servidor nem pela licença, e a licença
    /// não tem validade ou está a <see cref="RenovarAntesDias"/> dias do vencimento (ou já venceu).
    /// </summary>
    public bool EhHora()
    {
        var agora = _relogio.Agora;

        // O servidor pode pedir pra esperar mais: respeita até o fim do que ele pediu antes de
        // perguntar de novo.
        var proxima = _cfg.Atual.ProximaTentativaUtc;
        // An unparseable stored timestamp is ignored rather than blocking, so a corrupt value
        // cannot stop renewals for good.
        if (proxima is not null
            && DateTimeOffset.TryParse(proxima, out var tarde)
            && agora < tarde)
        {
            return false;
        }

        var estado = _politica.Estado();

        // A licença pode pedir pra esperar até um instante: até lá, não pergunta.
        if (estado.EsperaAteUnix is { } espera
            && agora < DateTimeOffset.FromUnixTimeSeconds(espera))
        {
            return false;
        }

        // With no expiry known, for example with no licence at all, it is always time to ask.
        if (estado.ExpUnix is not { } exp)
        {
            return true;
        }

        var vence = DateTimeOffset.FromUnixTimeSeconds(exp);
        // Example: with exp at day 10 00:00 UTC, asking starts at day 5 00:00. An already expired
        // licence always passes this check.
        return agora >= vence.AddDays(-RenovarAntesDias);
    }
    /// <summary>O nº de máquinas na janela, segundo a última pergunta que o trouxe (senão <c>null</c>).</summary>
    public int? MaquinasNaJanela { get; private set; }

    /// <summary>A frase do servidor na última recusa/demora (senão <c>null</c>).</summary>
    public string? UltimaVozDoServidor { get; private set; }

    /// <summary>
    /// O motivo técnico que acompanha essa frase: <see cref="CausaMpNaoRespondeu"/> quando o MP
    /// segurou o retorno, ou o que mais o servidor mandar (senão <c>null</c>).
    /// </summary>
    public string? UltimaCausaDoServidor { get; private set; }

    /// <summary>
    /// <c>true</c> quando a última tentativa foi cortada por um
    /// <see cref="System.OperationCanceledException"/> que não veio do cancelamento pedido
    /// pelo chamador — ou seja, esgotou o prazo de espera.
    /// </summary>
    public bool UltimaEsgotouOPrazo { get; private set; }

    /// <summary>
    /// Pede ao servidor um código de recuperação para o e-mail. Qualquer falha vira a resposta
    /// <c>sem-conexao</c>, pra a tela mostrar UMA frase pronta.
    /// </summary>
    public async Task<RespostaDaRecuperacao> PedirCodigoAsync(string email, CancellationToken ct = default)
    {
        try
        {
            return await _cliente.PedirCodigoAsync(email.Trim(), _identidade(), ct);
        }
        catch
        {
            // Status 0 marks a call that never got an HTTP answer, matching the
            // RespostaDaRecuperacao contract.
            return new RespostaDaRecuperacao(0, null, "sem-conexao", null);
        }
    }

    /// <summary>
    /// Prova o código no servidor; se o e-mail ainda tem licença, ela é colada e guardada, e a
    /// frase pra a tela de licença volta junto.
    /// </summary>
    public async Task<(ResultadoDaRenovacao, string? Frase)> ConfirmarCodigoAsync(
        string email,
        string codigo,
        CancellationToken ct = default)
    {
        RespostaDaRecuperacao r;
        try
        {
            r = await _cliente.ConfirmarCodigoAsync(email.Trim(), codigo.Trim(), ct);
        }
        catch
        {
            // A thrown exception, timeouts included, becomes ServidorMudo with no phrase. The
            // caller supplies its own text.
            return (ResultadoDaRenovacao.ServidorMudo, null);
        }

        if (r.Status == 200 && r.Jwt is not null)
        {
            // O estado anterior decide a frase quando a licença colada já venceu.
            var anterior = _politica.Estado().Estado;
            var res = _politica.RegistrarLicencaColada(r.Jwt);
            if (res.Estado == EstadoLicenca.Ativa)
            {
                // Revocation is cleared only against the new expiry. Without an exp the revoked
                // mark stays untouched.
                if (res.ExpUnix is { } expNovo)
                {
                    _cfg.LimparRevogadaSe(expNovo);
                    _politica.Notificar();
                }

                _cfg.RegistrarConversaOk(_relogio.Agora);
                return (ResultadoDaRenovacao.Renovada, null);
            }

            // An expired pasted licence is still a valid server answer, so the conversation counts
            // as OK even though the result is RespostaInvalida.
            if (res.Estado == EstadoLicenca.Expirada)
            {
                _cfg.RegistrarConversaOk(_relogio.Agora);
                return anterior == EstadoLicenca.Ativa
                    ? (ResultadoDaRenovacao.RespostaInvalida,
                        $"A licença deste e-mail venceu em {res.ValidadeIso} — "
                        + "a licença válida desta máquina foi mantida; "
                        + "nada foi alterado.")
                    : (ResultadoDaRenovacao.RespostaInvalida,
                            $"Este e-mail foi reconhecido, mas a licença dele venceu em "
                            + $"{res.ValidadeIso}. Para voltar a gravar, "
                            + "renove a assinatura.");
            }

            // Any other state, such as a signature that does not verify, changes no stored record.
            return (
                ResultadoDaRenovacao.RespostaInvalida,
                "A licença recebida não conferiu com a chave do BRABELIX — nada foi alterado.");
        }

        // Reached for any non-200 status or a 200 without a token. The server's phrase, possibly
        // null, is passed straight to the screen.
        return (ResultadoDaRenovacao.RespostaInvalida, r.Mensagem);
    }

    /// <summary>Uma pergunta por vez; se já há uma em andamento, volta sem esperar.</summary>
    /// <param name="pedidoDoUsuario">
    /// O clique do cliente no "buscar licença": não passa na checagem de hora. A trava de
    /// um-por-vez continua valendo: dois cliques, uma pergunta.
    /// </param>
    public async Task<ResultadoDaRenovacao> TentarAsync(
        CancellationToken ct = default,
        bool pedidoDoUsuario = false)
    {
        // Zero timeout means a second caller never queues: it gets NaoEraHora right away while
        // another attempt holds the lock. A token that is already cancelled makes WaitAsync throw
        // here, before the try, so Release is never reached without a matching acquire.
        if (!await _umaPorVez.WaitAsync(0, ct))
        {
            return ResultadoDaRenovacao.NaoEraHora;
        }

        try
        {
            return await TentarDentroDaTravaAsync(ct, pedidoDoUsuario);
        }
        finally
        {
            _umaPorVez.Release();
        }
    }

    private async Task<ResultadoDaRenovacao> TentarDentroDaTravaAsync(
        CancellationToken ct,
        bool pedidoDoUsuario)
    {
        if (!pedidoDoUsuario && !EhHora())
        {
            return ResultadoDaRenovacao.NaoEraHora;
        }

        // O instante é tomado dentro da trava e vale para todos os registros desta tentativa.
        var agora = _relogio.Agora;
        UltimaEsgotouOPrazo = false;
        RespostaDaRenovacao r;
        try
        {
            // A licença atual acompanha a pergunta.
            r = await _cliente.PerguntarAsync(_cfg.Atual.LicencaJwt, _identidade(), ct);
        }
        catch (Exception orig)
        {
            // Esgotou o prazo quando o corte não veio do cancelamento pedido pelo chamador.
            UltimaEsgotouOPrazo = orig is OperationCanceledException && !ct.IsCancellationRequested;

            // Com a internet de pé, a falha é do serviço: fica registrada à parte.
            if (await InternetOkAsync())
            {
                _cfg.RegistrarServicoFora(agora);
            }

            // Recorded on every exception, after the optional service-down mark.
            _cfg.RegistrarConversaFalhou(agora);
            return ResultadoDaRenovacao.ServidorMudo;
        }

        if (r.MaquinasNaJanela is { } m)
        {
            MaquinasNaJanela = m;
        }

        // Cleared before the switch so that only 402 and 429 leave a server phrase and cause
        // behind. Every other outcome of this attempt reports null.
        UltimaVozDoServidor = null;
        UltimaCausaDoServidor = null;
        // O início do trial vem do servidor: o app guarda o carimbo quando ele muda.
        if (r.TrialInicioUtc is { } trialSrv
            && DateTimeOffset.TryParse(trialSrv, out _)
            && _cfg.Atual.TrialInicioServidorUtc != trialSrv)
        {
            _cfg.RegistrarTrialDoServidor(trialSrv);
            _politica.Notificar();
        }

        switch (r.Status)
        {
            case 200:
                // O servidor respondeu: o serviço voltou; um bloco ilegível é refeito.
                _cfg.RegistrarServicoVoltou();
                // Any 200 counts as a live service, even one without a token, so an unreadable
                // block is rebuilt before the token is looked at.
                if (_cfg.BlocoIlegivel)
                {
                    _cfg.RefazerBloco();
                    _politica.Notificar();
                }

                if (r.Jwt is null)
                {
                    // Sem licença nova: a corrente continua valendo. A próxima pergunta fica
                    // para depois da janela sem licença.
                    _cfg.RegistrarConversaOk(agora);
                    // Example: an answer without a token at 14:00 makes EhHora return false until
                    // 15:00, even inside the renewal window.
                    _cfg.AgendarProximaTentativa(agora + JanelaSemLicenca);
                    return ResultadoDaRenovacao.Vigente;
                }

                // Plain string equality with the stored token. A byte-identical licence skips
                // re-registration and does not touch the next-attempt schedule.
                if (r.Jwt == _cfg.Atual.LicencaJwt)
                {
                    // A licença que já está é a mesma que o servidor devolve: nada a recolocar.
                    _cfg.RegistrarConversaOk(agora);
                    return ResultadoDaRenovacao.Vigente;
                }

                var res = _politica.RegistrarLicencaDoServidor(r.Jwt);
                // An expired licence from the server still counts as Renovada: it was accepted and
                // stored, and only its state differs.
                if (res.Estado is EstadoLicenca.Ativa or EstadoLicenca.Expirada)
                {
                    _cfg.RegistrarConversaOk(agora);
                    return ResultadoDaRenovacao.Renovada;
                }

                // A token the policy rejects as invalid still means the server answered. The
                // conversation is recorded as OK and the current licence is kept, so the result is
                // Vigente.
                if (res.Estado == EstadoLicenca.Invalida)
                {
                    _cfg.RegistrarConversaOk(agora);
                    return ResultadoDaRenovacao.Vigente;
                }

                // Any other state the policy returns is treated as a failed conversation, not as a
                // server answer.
                _cfg.RegistrarConversaFalhou(agora);
                return ResultadoDaRenovacao.RespostaInvalida;
            case 403:
                if (r.Razao == "revogada")
                {
                    // The revocation is marked only when the current licence has an expiry.
                    // Without one, only the conversation is recorded before Revogada is returned.
                    if (_politica.Estado().ExpUnix is { } exp)
                    {
                        _cfg.MarcarRevogada(exp);
                        _politica.Notificar();
                    }

                    _cfg.RegistrarConversaOk(agora);
                    return ResultadoDaRenovacao.Revogada;
                }

                // A 403 with any other reason leaves the switch. It then takes the generic path
                // below: not 5xx, so the service counts as up but the conversation as failed.
                break;
            case 410:
                // A corrente de licenças se rompeu: não é erro de conexão.
                _cfg.RegistrarConversaOk(agora);
                return ResultadoDaRenovacao.CorrenteArrebentada;
            case 401:
                // O servidor não aceitou a licença enviada.
                _cfg.RegistrarConversaOk(agora);
                return ResultadoDaRenovacao.RespostaInvalida;
            case 402:
                // Ciclo sem pagamento: a frase do servidor vira o aviso da tela.
                UltimaVozDoServidor = r.Mensagem;
                UltimaCausaDoServidor = r.Causa;
                // Only this exact cause marks the service as down. Any other 402 cause, or none,
                // marks it as back, because the server itself answered.
                if (r.Causa == CausaMpNaoRespondeu)
                {
                    _cfg.RegistrarServicoFora(agora);
                }
                else
                {
                    _cfg.RegistrarServicoVoltou();
                }

                _cfg.RegistrarConversaOk(agora);
                return ResultadoDaRenovacao.CicloNaoPago;
            case 429:
                UltimaVozDoServidor = r.Mensagem;
                UltimaCausaDoServidor = r.Causa;

                // O servidor está ocupado: o app não pressiona e espera um pouco antes da
                // próxima pergunta.
                _cfg.RegistrarServicoFora(agora);
                // Example: a 429 at 10:00:00 blocks EhHora until 10:02:00. A user request bypasses
                // EhHora and can still ask earlier.
                _cfg.AgendarProximaTentativa(agora + EsperaDoServidorOcupado);
                return ResultadoDaRenovacao.ServidorOcupado;
        }

        // 5xx do servidor → o serviço conta como fora; o resto, como de pé.
        if (r.Status >= 500)
        {
            _cfg.RegistrarServicoFora(agora);
        }
        else
        {
            _cfg.RegistrarServicoVoltou();
        }

        _cfg.RegistrarConversaFalhou(agora);
        return ResultadoDaRenovacao.ServidorMudo;
    }

    /// <summary>A espera depois de uma resposta sem licença: uma hora.</summary>
    public static readonly TimeSpan JanelaSemLicenca = TimeSpan.FromHours(1);

    /// <summary>A espera quando o servidor responde que está ocupado.</summary>
    public static readonly TimeSpan EsperaDoServidorOcupado = TimeSpan.FromMinutes(2);
}
