/*
 * Drives the connection of a new institution through the Open Finance server, and the follow-up of
 * manual refresh requests. Connecting runs ConectarAsync's checks and may first ask which
 * institution is being linked. AbrirOWidgetAsync then opens the server's page in the browser, and
 * EsperarItemNovoAsync polls for a connection whose id was not in the snapshot taken beforehand,
 * moving _etapaDaConexao through the stages that EtapasDaConexao and ProximoPassoDaConexao render.
 * Static helpers turn the server's attempt state and codes into on-screen sentences. Manual
 * refreshes go through a two-click confirmation in PedirAgoraAsync, are logged per connection in
 * the preference store for a rolling 24 hours, and are read back after a wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>Conecta outra instituição mesmo já havendo conexão ativa.</summary>
    public AsyncRelayCommand AbrirOutraInstituicaoCommand => _cmdOutraInstituicao ??= new AsyncRelayCommand(async () =>
    {
        // Closes the institution chooser before the page opens; the null connector id makes
        // AbrirOWidgetAsync use the general connect call rather than the per-institution one.
        EscolhendoInstituicao = false;
        await AbrirOWidgetAsync(conectorId: null);
    });

    /// <summary>Responde que é a mesma pessoa (ou empresa) que está conectada: não abre outra conexão, indica a que já existe.</summary>
    public RelayCommand MesmaPessoaCommand => _cmdMesmaPessoa ??= new RelayCommand(() =>
    {
        // The chosen name is read before InstituicaoEscolhida is set to null below, so the message
        // can still name the existing connection.
        var nome = _instituicaoEscolhida;
        EscolhendoInstituicao = false;
        InstituicaoEscolhida = null;
        Resultado = $"Nada foi conectado: use a conexão de {nome} que já existe. Para trazer o que falta, «Atualizar tudo»; se ela pedir nova autorização, «Reautorizar» no cartão dela.";
    });

    /// <summary>
    /// Leaves the chooser without connecting anything and without changing Resultado.
    /// </summary>
    public RelayCommand CancelarEscolhaCommand => _cmdCancelarEscolha ??= new RelayCommand(() =>
    {
        EscolhendoInstituicao = false;
        InstituicaoEscolhida = null;
    });

    /// <summary>
    /// Entry point of the connect button: each guard below stops with an explanation in Resultado,
    /// in this order, so the first unmet condition is what the user reads.
    /// </summary>
    private async Task ConectarAsync()
    {
        if (!PodeConectarOf)
        { Resultado = PorQueNao; return; }
        if (_cliente is null) { Resultado = "Sem cliente do servidor nesta sessão."; return; }
        if (PrecisaAceitarConsentimento && !AceitouConsentimento)
        { Resultado = "Leia o texto do consentimento e marque «Li e aceito» antes de conectar."; return; }
        // With at least one connection present, the user is first asked which institution is being
        // linked, unless the license is exhausted; with 3 contracted and 3 in use esgotada is true
        // and the chooser is skipped. With _contratadas at 0, esgotada is always false.
        if (InstituicoesConectadas().Count > 0)
        {
            var esgotada = _contratadas > 0 && _emUso >= _contratadas;
            if (!esgotada)
            {
                InstituicaoEscolhida = null;
                EscolhendoInstituicao = true;
                Resultado = "Qual instituição você vai conectar? Se já estiver conectada, o BRABELIX pergunta se é outra pessoa ou empresa.";
                return;
            }
        }
        await AbrirOWidgetAsync(conectorId: null);
    }

    private async Task AbrirOWidgetAsync(long? conectorId)
    {
        if (_cliente is null) { Resultado = "Sem cliente do servidor nesta sessão."; return; }
        // A null conectorId uses the general connect call; any other value uses the
        // per-institution call with that connector. Both send the hash of the consent text.
        var r = conectorId is null
            ? await _cliente.ConectarAsync(Jwt, InstallId, "2", ConsentimentoOf.Hash, CancellationToken.None)
            : await _cliente.ConectarNaInstituicaoAsync(Jwt, InstallId, "2", ConsentimentoOf.Hash, conectorId, CancellationToken.None);
        // An Ok reply with a blank URL also counts as failure. Known reasons get a fixed sentence,
        // the listed policy reasons pass the server's own message through, and anything else shows
        // the message, the reason or "sem razão".
        if (!r.Ok || string.IsNullOrWhiteSpace(r.Url))
        {
            Resultado = r.Razao switch
            {
                "limite-de-conexoes" => $"Você já usa {_emUso} de {_contratadas} conexões: desconecte uma ou contrate uma faixa maior em «Licença e assinatura» — a contratação nova entra nos 7 dias finais do prazo atual; antes disso, cancele e contrate de novo (Termo 5.14).",
                "sem-open-finance" or "sem-identidade" or "open-finance-desligado" or "agregador-indisponivel"
                    => r.Mensagem ?? $"O servidor recusou: {r.Razao}",
                "servidor-mudo"          => "Sem conexão com o servidor agora — tente de novo daqui a pouco.",
                _                        => $"Não deu para iniciar a conexão: {r.Mensagem ?? r.Razao ?? "sem razão"}"
            };
            return;
        }
        // Ids of the connections known before the browser opens; any id the server later lists
        // that is not in this ordinal set is taken as the new connection.
        var antes = Itens.Select(i => i.ItemId).ToHashSet(StringComparer.Ordinal);
        (AbrirNavegador ?? AbrirNavegadorPadrao)(r.Url);
        Resultado = VozDaEspera;
        // Kept so «Conferir de novo» can resume polling against the same snapshot after the first
        // wait ends.
        _antesDaConexao = antes;
        // Stage 1 means the page was opened; the polling loop moves it to 2 on its first pass.
        DefinirEtapa(etapa: 1, segundos: 0);
        // O titular conclui a autorização no navegador devagar: a conexão aparecendo conclui sem ele clicar em «Atualizar tudo».
        UltimaEspera = EsperarItemNovoAsync(antes);
        await UltimaEspera;
    }

    public int EtapaDaConexao => _etapaDaConexao;
    public bool MostraEtapas => _etapaDaConexao != 0;
    /// <summary>
    /// Formats the elapsed seconds: 45 gives "há 45 s", 120 gives "há 2 min" and 125 gives "há 2
    /// min 5 s"; the seconds part is dropped when the remainder is zero.
    /// </summary>
    public string TempoDaEspera => _segundosDaEspera >= 60
        ? $"há {_segundosDaEspera / 60} min" + (_segundosDaEspera % 60 > 0 ? $" {_segundosDaEspera % 60} s" : "")
        : $"há {_segundosDaEspera} s";
    /// <summary>As quatro etapas da conexão, com o estado de cada uma (feita/agora/adiante), para o quadro da tela.</summary>
    public IReadOnlyList<string> EtapasDaConexao
    {
        get
        {
            // Stage 6 means polling gave up: step 1 done, step 2 without answer, the rest ahead.
            // Otherwise stage 5 or higher marks all four done, and below it earlier steps are
            // done, the current one "agora" and later ones ahead; with stage 3, steps 1 and 2 read
            // "feita", 3 "agora", 4 "adiante". At stage 0 every step reads "adiante", while
            // MostraEtapas hides the panel.
            string Estado(int n) => _etapaDaConexao == 6
                ? (n < 2 ? "feita" : n == 2 ? "sem resposta" : "adiante")
                : (_etapaDaConexao >= 5 || n < _etapaDaConexao ? "feita" : n == _etapaDaConexao ? "agora" : "adiante");
            return new[]
            {
                "1. Página aberta no navegador · " + Estado(1),
                "2. Esperando você na instituição" + (_etapaDaConexao is 2 or 6 ? " " + TempoDaEspera : "") + " · " + Estado(2),
                "3. Contas chegando · " + Estado(3),
                "4. Lendo o histórico · " + Estado(4),
            };
        }
    }
    /// <summary>O que fazer agora, na etapa atual — para o titular não ficar olhando a tela parar.</summary>
    public string ProximoPassoDaConexao => _etapaDaConexao switch
    {
        1 or 2 => "Conclua o login e a autorização na página da instituição, no navegador ou no celular.",
        3      => "Nada a fazer: a instituição está preparando as contas.",
        4      => "Nada a fazer: o BRABELIX está lendo as contas e o histórico.",
        5      => _conclusaoDaConexao,
        6      => "Se você concluiu a autorização na página da instituição, clique em «Conferir de novo».",
        _      => "",
    };
    /// <summary>
    /// Retry is offered only after polling gave up and while no poll runs; EsperarItemNovoAsync
    /// raises this property's change itself when it toggles Esperando.
    /// </summary>
    public bool PodeConferirDeNovo => _etapaDaConexao == 6 && !Esperando;
    public AsyncRelayCommand ConferirDeNovoCommand => _cmdConferirDeNovo ??= new AsyncRelayCommand(async () =>
    {
        // Does nothing when no connection attempt has left a snapshot in this session, or when a
        // poll is already running.
        if (_antesDaConexao is not { } antes || Esperando) return;
        Resultado = "Conferindo de novo se a conexão chegou.";
        // Restarts at stage 2 with the timer at zero and polls against the old snapshot, so a
        // connection that arrived after the first wait ended is still seen as new.
        DefinirEtapa(2, 0);
        UltimaEspera = EsperarItemNovoAsync(antes);
        await UltimaEspera;
    });

    /// <summary>
    /// Single place that changes the stage and the elapsed seconds; every property derived from
    /// them is notified together, so the panel never mixes old and new values.
    /// </summary>
    private void DefinirEtapa(int etapa, int segundos)
    {
        _etapaDaConexao = etapa;
        _segundosDaEspera = segundos;
        foreach (var p in new[] { nameof(EtapaDaConexao), nameof(MostraEtapas), nameof(TempoDaEspera), nameof(EtapasDaConexao), nameof(ProximoPassoDaConexao), nameof(PodeConferirDeNovo) })
            OnPropertyChanged(p);
    }

    /// <summary>Frase do que o servidor sabe da tentativa de conexão.</summary>
    public static string VozDaTentativa(TentativaOf t, string? hojeIso = null)
    {
        // Parses the attempt's start time as ISO text and shows it in local HH:mm; a null or
        // unparseable value yields an empty string, which drops the "desde as" clause.
        static string Hora(string? iso)
            => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind, out var d)
                ? d.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) : "";

        var desde = Hora(t.Desde) is { Length: > 0 } h ? $" desde as {h}" : "";
        // Unknown states return an empty string, which the polling loop treats as nothing to show.
        // "recusada" splits three ways: a pending authorization is not a failure, an already
        // existing connection gets its reason without the retry hint, and other refusals add the
        // retry hint plus, for some codes, the antivirus tip. For "sem-vaga", codes other than the
        // two named ones are read as a license without Open Finance.
        return t.Estado switch
        {
            "esperando-acao" => $"A instituição espera a sua ação na página dela{desde}: conclua o login e a autorização no navegador.",
            "autenticada"    => "Login aceito pela instituição: ela está preparando as contas…",
            "em-andamento"   => "A conexão começou na instituição: siga os passos na página dela.",
            "recusada" when AutorizacaoPendente(t.Codigo) =>
                $"A instituição espera a autorização{desde}: conclua no celular ou na página dela; a coleta continua sozinha alguns minutos depois — não precisa conectar de novo.",
            "recusada" when string.Equals((t.Codigo ?? "").Trim(), "ITEM_USER_ALREADY_EXISTS", StringComparison.OrdinalIgnoreCase) =>
                "A conexão não foi feita: " + MotivoDaRecusa(t.Codigo),
            "recusada"       => $"A instituição recusou a conexão: {MotivoDaRecusa(t.Codigo)} Tente de novo com «Conectar instituição»." + DicaDoAntivirus(t.Codigo),
            "concluida"      => "A instituição concluiu a conexão; estou lendo as contas…",
            "sem-vaga"       => t.Codigo switch
            {
                "LIMITE_DE_CONEXOES" => "as conexões da sua licença já estão em uso. Desconecte uma, ou assine uma faixa maior, e conecte de novo.",
                "SEM_CONSENTIMENTO"  => "o texto do consentimento não está aceito. Leia, aceite e conecte de novo.",
                _                    => "a licença ou a avaliação não inclui o Open Finance agora. Assine um produto com Open Finance e conecte de novo.",
            } is var motivo ? $"A instituição concluiu a conexão, mas ela não entrou no BRABELIX: {motivo}" : "",
            _ => ""
        };
    }

    /// <summary>Dica do antivírus: se a página da instituição deu erro, pode ser o bloqueio dele.</summary>
    public static string DicaDoAntivirus(string? codigo)
        => (codigo ?? "").Trim().ToUpperInvariant() switch
        {
            "" or "ERROR" or "SITE_NOT_AVAILABLE" or "CONNECTION_ERROR" =>
                " Se a página da instituição mostrou erro ou abriu outra página durante a autorização, o antivírus pode estar bloqueando o endereço dela: libere-o nas exceções do antivírus e tente de novo.",
            _ => ""
        };

    /// <summary>O usuário concluiu o login mas a instituição espera um passo mais: a coleta continua sozinha minutos depois.</summary>
    public static bool AutorizacaoPendente(string? codigo)
        => string.Equals(codigo?.Trim(), "USER_AUTHORIZATION_PENDING", StringComparison.OrdinalIgnoreCase);

    /// <summary>Código do agregador traduzido em termo da tela: a instituição fala, o BRABELIX só retransmite.</summary>
    public static string MotivoDaRecusa(string? codigo)
        => (codigo ?? "").Trim().ToUpperInvariant() switch
        {
            "ERROR" or "" => "a página da instituição deu erro.",
            "SITE_NOT_AVAILABLE"                    => "a página da instituição está fora do ar (ela mesma disse «tente novamente mais tarde»).",
            "INVALID_CREDENTIALS"                   => "login ou senha recusados pela instituição.",
            "USER_INPUT_TIMEOUT"                    => "a página da instituição esperou a sua ação e o tempo acabou.",
            "USER_AUTHORIZATION_NOT_GRANTED"        => "a autorização não foi concedida na instituição.",
            "USER_AUTHORIZATION_PENDING"            => "a autorização ainda não foi concluída na instituição.",
            "ACCOUNT_LOCKED"                        => "a instituição informa que o acesso está bloqueado.",
            "CONNECTION_ERROR"                      => "a instituição não respondeu.",
            "MERGE_ERROR"                           => "os dados vieram, mas não foram guardados do lado do Open Finance — tente de novo daqui a pouco.",
            "ALREADY_LOGGED_IN"                     => "já há uma sessão aberta e a instituição não permite outra — saia da sessão dela e tente de novo.",
            "INVALID_CREDENTIALS_MFA"               => "o código de verificação estava errado ou venceu.",
            "ACCOUNT_NEEDS_ACTION"                  => "a instituição pede uma ação sua na conta (entre pelo celular ou pela página dela).",
            "USER_NOT_SUPPORTED"                    => "este tipo de conta não é atendido para esta instituição.",
            "ACCOUNT_CREDENTIALS_RESET"             => "a instituição pede que você troque a senha antes.",
            "USER_AUTHORIZATION_REVOKED"            => "a autorização de compartilhamento foi revogada na instituição.",
            "ITEM_USER_ALREADY_EXISTS"              => "esta instituição já está conectada no BRABELIX com o mesmo CPF ou CNPJ. Use a conexão que já existe; para outra pessoa ou empresa, conecte com o documento dela.",
            { } c                                   => $"erro «{c}» na página da instituição.",
        };

    /// <summary>
    /// Picks the attempt with the greatest AtualizadoEm by ordinal text comparison, which orders
    /// ISO-8601 timestamps in one format chronologically; yields null when the list is null or
    /// empty.
    /// </summary>
    private static TentativaOf? TentativaMaisRecente(ItensOf itens)
        => itens.Tentativas?.OrderByDescending(t => t.AtualizadoEm, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>Confere no servidor, de tempos em tempos, se a conexão nova chegou; mostra a voz da tentativa enquanto espera.</summary>
    private async Task EsperarItemNovoAsync(HashSet<string> antes)
    {
        // The Esperando flag keeps a second poll from starting while one runs, whether it comes
        // from a new connection or from «Conferir de novo».
        if (_cliente is null || Esperando) return;
        Esperando = true;
        OnPropertyChanged(nameof(PodeConferirDeNovo));
        try
        {
            // At most 45 polls, each after one IntervaloDaEspera; with a 10 s interval the loop
            // would give up after 450 s.
            for (var i = 0; i < 45; i++)
            {
                await Esperar(IntervaloDaEspera, CancellationToken.None);
                // Stages 3 and 4, reached once the institution accepted the login, are kept on
                // later passes; any other stage becomes 2. Elapsed time comes from the pass count:
                // with a 10 s interval the third pass shows 30 s.
                DefinirEtapa(_etapaDaConexao >= 3 && _etapaDaConexao < 5 ? _etapaDaConexao : 2,
                    (i + 1) * (int)IntervaloDaEspera.TotalSeconds);
                ItensOf leves;
                // A failed request is skipped but still uses up one of the 45 passes, as does a
                // reply that is not Ok.
                try { leves = await _cliente.ItensLevesAsync(Jwt, InstallId, CancellationToken.None); }
                catch { continue; }
                if (!leves.Ok) continue;
                // The first listed connection whose id is not in the snapshot counts as the new
                // one.
                var novo = leves.Itens.FirstOrDefault(x => !antes.Contains(x.ItemId));
                if (novo is null)
                {
                    // No new connection yet: the latest attempt's sentence, if any, is shown so
                    // the user sees what the institution is waiting for.
                    if (TentativaMaisRecente(leves) is { } tentativa && VozDaTentativa(tentativa) is { Length: > 0 } voz)
                    {
                        // A refused or no-slot attempt ends the wait at once and hides the stage
                        // panel.
                        if (tentativa.Estado is "recusada" or "sem-vaga")
                        {
                            Resultado = voz;
                            DefinirEtapa(0, 0);
                            return;
                        }
                        Resultado = VozDaEspera + " " + voz;
                        // Login accepted or connection concluded moves the panel to step 3 and
                        // keeps the timer; the check at the top of the loop holds it there on
                        // later passes.
                        if (tentativa.Estado is "autenticada" or "concluida")
                            DefinirEtapa(3, _segundosDaEspera);
                    }
                    continue;
                }
                // New connection found: reload the list, select it, read only the new data, and,
                // if it has a new link, fetch everything for it before the panel is read again.
                DefinirEtapa(3, _segundosDaEspera);
                await CarregarAsync();
                // The new connection is matched by id in the reloaded Itens, so the selection
                // points at an item from the current list.
                ItemSelecionado = Itens.FirstOrDefault(x => x.ItemId == novo.ItemId);
                DefinirEtapa(4, _segundosDaEspera);
                await LerSoAsNovasAsync();
                // Looked up again after LerSoAsNovasAsync, so the flags and accounts read below
                // come from the item as it stands after that read.
                var chegou = Itens.FirstOrDefault(x => x.ItemId == novo.ItemId);
                if (chegou is not null && chegou.TemLigacaoNova)
                {
                    // The flag is cleared before the fetch, so it stays off even when
                    // TrazerTudoAsync throws.
                    chegou.TemLigacaoNova = false;
                    // Any failure other than running out of memory becomes a storage message in
                    // AvisoDoFim, and the flow still reads the panel and reports the connection.
                    try { await TrazerTudoAsync(chegou); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    { AvisoDoFim = MensagemDeErroDaBase.Para(ex, "gravação"); }
                    await LerPainelAsync();
                }
                var contas = chegou?.ContasEncontradas.Count ?? 0;
                // With no accounts found the advice says there is nothing to do, worded for
                // accounts already linked when TemLigadasSozinhas is set. One account gives "a
                // conta encontrada" and 3 give "as 3 contas encontradas", both asking the user to
                // confirm under the connector's panel, which is named "Instituição" when the
                // connector is null.
                _conclusaoDaConexao = contas <= 0
                    ? (chegou is not null && chegou.TemLigadasSozinhas
                        ? "Nada a fazer: as contas foram ligadas como você escolheu ao criá-las, e os lançamentos estão chegando."
                        : "Nada a fazer agora.")
                    : $"Confira {(contas == 1 ? "a conta encontrada" : $"as {contas} contas encontradas")} no quadro de «{novo.Conector ?? "Instituição"}», logo abaixo, e clique em «Confirmar e trazer os lançamentos».";
                // Stage 5 shows all steps done, and ProximoPassoDaConexao returns this closing
                // advice.
                DefinirEtapa(5, _segundosDaEspera);
                Resultado = $"«{novo.Conector ?? "Instituição"}» conectada. {_conclusaoDaConexao}";
                ReavaliarPainel();
                return;
            }
            // All passes used without a new connection: the hint is appended to whatever the last
            // pass left in Resultado, and stage 6 enables «Conferir de novo».
            Resultado += " A conexão nova ainda não chegou. Se você concluiu a autorização na página da instituição, clique em «Conferir de novo».";
            DefinirEtapa(6, _segundosDaEspera);
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions, so a later retry is
            // not blocked by a stale flag.
            Esperando = false;
            OnPropertyChanged(nameof(PodeConferirDeNovo));
        }
    }

    /// <summary>Pedido de atualização manual no servidor: 1 por hora e 4 por dia por conexão.</summary>
    public async Task AtualizarAsync(string itemId)
    {
        // Blank ids and a missing server client are ignored without a message.
        if (_cliente is null || string.IsNullOrWhiteSpace(itemId)) return;
        var r = await _cliente.AtualizarAsync(Jwt, InstallId, itemId, CancellationToken.None);
        if (r.Ok)
        {
            // Only accepted requests are logged; refused ones do not count toward the 24-hour
            // list.
            RegistrarPedido(itemId);
            // O Item.Id do agregador é uma string longa e crua: o titular não reconhece uma conexão por ele. A tela que pediu sabe do que se trata.
            var item = Itens.FirstOrDefault(i => i.ItemId == itemId);
            // The wait is shown in whole minutes, truncated by the int cast: 2.5 minutes reads as
            // 2.
            Resultado = $"Pedido feito à instituição. Em {(int)EsperaDepoisDoPedido.TotalMinutes} minutos o BRABELIX lê " +
                (item is null ? "esta instituição" : $"«{item.Conector}»") +
                " sozinho; pode seguir usando o BRABELIX.";
            if (item is not null)
            {
                item.MostrarEstado(
                    $"Pedido feito à instituição: a leitura começa em {(int)EsperaDepoisDoPedido.TotalMinutes} minutos.",
                    "Nada a fazer: o BRABELIX lê sozinho.",
                    "nada");
                // Ler as contas agora traria o que a instituição ainda não tem pronto.
                await Esperar(EsperaDepoisDoPedido, CancellationToken.None);
                // Reload, then up to 3 more waits while the connection still reports UPDATING; the
                // longest wait is EsperaDepoisDoPedido plus three EsperaExtraDepoisDoPedido.
                await CarregarAsync();
                for (var t = 0; t < 3 && AindaAtualizando(itemId); t++)
                {
                    await Esperar(EsperaExtraDepoisDoPedido, CancellationToken.None);
                    await CarregarAsync();
                }
                // Still updating after the extra waits: stop here and leave the read to the next
                // «Atualizar tudo».
                if (AindaAtualizando(itemId))
                {
                    Resultado = $"«{item.Conector}» ainda está atualizando na instituição. O BRABELIX lê o que chegar no próximo «Atualizar tudo».";
                    return;
                }
                // Uses the item from the reloaded list when it is still there, falling back to the
                // one captured before the wait.
                await TrazerTudoAsync(Itens.FirstOrDefault(i => i.ItemId == itemId) ?? item);
                await LerPainelAsync();
                Resultado = $"«{item.Conector}» lida depois do pedido. {AvisoDoFim}";
                await RodarAFilaAsync();
            }
            return;
        }
        // For a refused request, the server's text is preferred for the rate limit, with a fixed
        // fallback.
        Resultado = r.Razao switch
        {
            "limite-de-atualizacoes" => r.Mensagem ?? "O limite de atualizações manuais (1 por hora, 4 por dia) foi alcançado.",
            "conexao-suspensa"       => "Esta conexão está suspensa: contrate um produto com Open Finance para religar.",
            _                        => $"Não deu para atualizar: {r.Mensagem ?? r.Razao ?? "sem razão"}",
        };
    }

    /// <summary>
    /// True only when the connection is listed and its Item.Status equals "UPDATING", ignoring
    /// case; a missing item gives false.
    /// </summary>
    private bool AindaAtualizando(string itemId)
        => string.Equals(Itens.FirstOrDefault(i => i.ItemId == itemId)?.Item.Status, "UPDATING", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each connection's request log lives under its own preference key, built from the id.
    /// </summary>
    public static string ChaveDosPedidos(string itemId) => "of.pedidos." + itemId;

    /// <summary>Pedidos manuais desta conexão nas últimas 24 horas, do mais antigo ao mais novo.</summary>
    public IReadOnlyList<DateTimeOffset> PedidosRecentes(string itemId)
    {
        // Entries at or before this instant, 24 hours back, are discarded.
        var limite = Agora().AddHours(-24);
        try
        {
            // The stored value is a semicolon-separated list of round-trip timestamps; empty parts
            // and unparseable entries are skipped, and a missing key gives an empty list.
            return (new PreferenciaRepository(_conn, null).Obter(ChaveDosPedidos(itemId)) ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
                    ? d : (DateTimeOffset?)null)
                .Where(d => d is { } v && v > limite)
                .Select(d => d!.Value)
                .OrderBy(d => d)
                .ToList();
        }
        catch (SqliteException)
        {
            // A database error is treated as no recent requests.
            return Array.Empty<DateTimeOffset>();
        }
    }

    private void RegistrarPedido(string itemId)
    {
        // Nothing is written while Barrado reports true.
        if (Barrado(out _)) return;
        // The new list is the recent entries plus now, so each write also drops entries older than
        // 24 hours: entries from 30 and 2 hours ago plus a request now store two timestamps.
        var datas = PedidosRecentes(itemId).Append(Agora())
            .Select(d => d.ToString("o", CultureInfo.InvariantCulture));
        try
        {
            // A database error while saving is swallowed: the request stays accepted but is not
            // counted locally.
            new PreferenciaRepository(_conn, null).Definir(ChaveDosPedidos(itemId), string.Join(";", datas));
        }
        catch (SqliteException)
        {
        }
    }

    /// <summary>Aviso mostrado antes de confirmar o pedido à instituição: quantos pedidos já foram feitos e quando cabe o próximo.</summary>
    public string AvisoDoPedido(ConexaoOfVM item)
    {
        // Requests are gathered from every listed connection plus this one, with ids deduplicated
        // ordinally, and sorted oldest first so the first and last entries give the limits below.
        var pedidos = Itens.Select(i => i.ItemId).Append(item.ItemId).Distinct(StringComparer.Ordinal)
            .SelectMany(id => PedidosRecentes(id))
            .OrderBy(d => d)
            .ToList();
        static string Hora(DateTimeOffset d) => d.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
        var agora = Agora();
        var feitos = (pedidos.Count == 0 ? "nenhum pedido foi feito"
            : pedidos.Count == 1 ? "1 pedido foi feito"
            : $"{pedidos.Count} pedidos foram feitos") + " nas últimas 24 horas";
        // When the institution limited this month's queries, the note gives the date from
        // AvisosDaInstituicao.VoltaDoLimite; _hojeIso must be yyyy-MM-dd or ParseExact throws.
        var limiteDoMes = item.LimiteDoMes
            ? $" Atenção: a instituição limitou as consultas deste mês; até {AvisosDaInstituicao.VoltaDoLimite(DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture)):dd/MM/yyyy} o pedido não traz nada novo."
            : "";
        // With four or more requests, the next one is allowed 24 hours after the oldest: requests
        // at 08:00, 10:00, 12:00 and 14:00 give 08:00 of the next day.
        if (pedidos.Count >= 4)
            return $"Você já fez {pedidos.Count} pedidos nas últimas 24 horas (o servidor aceita 4): o próximo pedido é aceito a partir de {Hora(pedidos[0].AddHours(24))}. Até lá, o BRABELIX lê sozinho ao abrir a base." + limiteDoMes;
        // If the last request was less than an hour ago, the next is allowed one hour after it: a
        // request at 09:40 gives 10:40.
        if (pedidos.Count > 0 && pedidos[^1] > agora.AddHours(-1))
            return $"O último pedido foi às {Hora(pedidos[^1])}: o servidor aceita 1 por hora, o próximo a partir de {Hora(pedidos[^1].AddHours(1))}; {feitos}." + limiteDoMes;
        // Otherwise the text states the cost and asks for the second click that PedirAgoraAsync
        // expects.
        return $"Pedir agora gasta 1 dos 4 pedidos de 24 horas ({feitos}); os dados novos chegam em alguns minutos e o BRABELIX os lê sozinho."
            + limiteDoMes + " Clique de novo em «Pedir à instituição agora» para confirmar.";
    }

    public RelayCommand<string> PedirAgoraCommand => _cmdPedirAgora ??= new RelayCommand<string>(async itemId =>
    {
        await PedirAgoraAsync(itemId!);
    });

    /// <summary>O primeiro clique mostra o aviso; o segundo, na mesma conexão, confirma o pedido.</summary>
    public async Task PedirAgoraAsync(string itemId)
    {
        var item = Itens.FirstOrDefault(i => i.ItemId == itemId);
        if (item is null) return;
        // A first click, or a click on another connection, clears every shown warning, remembers
        // this id and shows its warning without contacting the server.
        if (_pedidoAConfirmar != itemId)
        {
            foreach (var outro in Itens)
                outro.AvisoAntesDeAtualizar = "";
            _pedidoAConfirmar = itemId;
            item.AvisoAntesDeAtualizar = AvisoDoPedido(item);
            return;
        }
        // Second click on the same connection: the pending id is cleared first, so a later click
        // starts over with a new warning.
        _pedidoAConfirmar = null;
        item.AvisoAntesDeAtualizar = "";
        // Rechecked at confirmation with this connection's own log; at 4 or more the warning is
        // shown again and nothing is sent.
        if (PedidosRecentes(item.ItemId).Count >= 4)
        {
            item.AvisoAntesDeAtualizar = AvisoDoPedido(item);
            return;
        }
        // AvaliarConexao runs only after AtualizarAsync finishes, including its waits and its
        // read.
        await AtualizarAsync(itemId);
        AvaliarConexao(item);
    }
}
