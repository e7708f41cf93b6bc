using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Services;

/// <summary>
/// O cliente HTTP da camada gratuita do Open Finance. Cada chamada leva o
/// JWT da licença ou, sem ele, a prova da instalação. Erro de rede não é
/// exceção para quem chama: a resposta volta marcada como falha.
/// </summary>
public sealed class HttpClienteDeOpenFinance : IClienteDeOpenFinance
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<string?>? _prova;

    /// <summary>
    /// O nome do cabeçalho que leva a prova da posse da instalação.
    /// </summary>
    public const string CabecalhoDaProva = "X-BRABELIX-Prova-Instalacao";

    public HttpClienteDeOpenFinance(HttpClient http, string baseUrl, Func<string?>? prova = null)
    {
        _http = http;
        // The trailing slash is removed here so that joining it with paths that start with "/"
        // never gives "//".
        _baseUrl = baseUrl.TrimEnd('/');
        _prova = prova;
    }

    /// <summary>
    /// Monta o pedido ao núcleo: com JWT, autentica pela licença; sem ele,
    /// leva a prova da posse do aparelho.
    /// </summary>
    private HttpRequestMessage Pedido(HttpMethod metodo, string caminho, string? jwt, object? corpo = null)
    {
        // Todo caminho é relativo ("/v1/...") e começa com a barra; a base
        // chega sem a barra final.
        var r = new HttpRequestMessage(metodo, _baseUrl + caminho);
        // A JWT that is empty or only whitespace counts as missing, and the request falls back to
        // the device proof.
        if (!string.IsNullOrWhiteSpace(jwt))
        {
            r.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
        }
        else
        {
            // Sem licença, a prova da posse do aparelho viaja no cabeçalho.
            var prova = _prova?.Invoke();
            // A null or empty proof adds no header at all, so the request goes out with no
            // credentials.
            if (!string.IsNullOrEmpty(prova))
                r.Headers.TryAddWithoutValidation(CabecalhoDaProva, prova);
        }
        if (corpo is not null) r.Content = JsonContent.Create(corpo);
        return r;
    }

    /// <summary>
    /// Every value placed in a query string or path segment goes through this escape, so ids
    /// containing "&amp;", "/" or "?" cannot change the route.
    /// </summary>
    private static string Q(string s) => Uri.EscapeDataString(s);

    /// <summary>
    /// Baixa a imagem de um logo, só de endereços permitidos e no limite de
    /// 512 KiB. Melhor esforço: se não couber no limite ou algo falhar,
    /// devolve <c>null</c>.
    /// </summary>
    public async Task<ImagemBaixada?> BaixarImagemAsync(string url, CancellationToken ct = default)
    {
        // The allow-list check comes before any network call, so a URL outside it never reaches
        // the HttpClient.
        if (!LogosDasInstituicoes.UrlPermitida(url)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead returns as soon as the headers arrive, so Content-Length can be
            // checked before any of the body is read.
            using var resp = await _http.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return null;
            // 524288 is 512 × 1024, the 512 KiB cap. The header is only a first filter: it can be
            // missing or wrong, so the read loop below enforces the cap again.
            if (resp.Content.Headers.ContentLength is { } len && len > 524288L)
                return null;
            // Junta no máximo o limite e aborta se passar: um corpo chunked
            // não traz Content-Length.
            await using var fluxo = await resp.Content.ReadAsStreamAsync(ct);
            using var juntado = new MemoryStream();
            var buffer = new byte[16384];
            int n;
            while ((n = await fluxo.ReadAsync(buffer, ct)) > 0)
            {
                juntado.Write(buffer, 0, n);
                // The check runs after each write, so at most the limit plus one 16384-byte buffer
                // is held before giving up; a body of exactly 524288 bytes is still accepted.
                if (juntado.Length > 524288L) return null;
            }
            return new ImagemBaixada(juntado.ToArray(), resp.Content.Headers.ContentType?.MediaType);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }

    /// <summary>Fala com o núcleo e lê a resposta. O que o corpo diz é dos
    /// métodos adiante, cada um lendo só o que entende.</summary>
    private async Task<RespostaOf> IrAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try
        {
            using var r = await _http.SendAsync(req, ct);
            var json = await r.Content.ReadAsStringAsync(ct);
            // Any status from 200 to 299 counts as success and keeps the raw body. Only in that
            // case is Json non-null, which the callers' r.Json! depends on.
            var status = (int)r.StatusCode;
            if (status is >= 200 and < 300)
                return new RespostaOf(Ok: true, Status: status, Razao: null, Mensagem: null, Json: json, Url: null);
            // O envelope de erro diz qual porta recusou e o que fazer: a
            // interface traduz essa porta em mensagem para a pessoa.
            var (razao, mensagem) = RazaoDe(json);
            // A rejection with no readable "razao" still gets a fixed reason, so the interface
            // always has a gate to translate.
            return new RespostaOf(false, status, razao ?? "porta-desconhecida", mensagem, null, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Rede caída, núcleo parado: uma resposta marcada como falha,
            // distinta de um erro devolvido pelo servidor.
            return new RespostaOf(false, 0, "servidor-mudo", ex.GetType().Name, null, null);
        }
    }

    /// <summary>Lê razao/mensagem do corpo de erro do servidor, tolerando
    /// corpo vazio ou fora do padrão.</summary>
    private static (string? razao, string? mensagem) RazaoDe(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var el = doc.RootElement;
            return (el.TryGetProperty("razao", out var r) ? r.GetString() : null,
                    el.TryGetProperty("mensagem", out var m) ? m.GetString() : null);
        }
        catch { return (null, null); }
    }

    // ---- Camada gratuita: limite, consentimento, conectar, herdar ----

    public async Task<LimiteOf> LimiteAsync(string jwt, string installId, CancellationToken ct = default)
    {
        var r = await IrAsync(Pedido(HttpMethod.Get, $"/v1/of/limite?install_id={Q(installId)}", jwt), ct);
        // On failure every count is 0 and the consent flag is false, and the server's reason and
        // message are passed through.
        if (!r.Ok)
            return new LimiteOf(false, 0, 0, 0, null, false, r.Razao, r.Mensagem, 0, null, null);
        try
        {
            using var doc = JsonDocument.Parse(r.Json!);
            var el = doc.RootElement;
            return new LimiteOf(
                true, Int(el, "conexoes_contratadas"), Int(el, "conexoes_em_uso"), Int(el, "suspensas"),
                Str(el, "fase"),
                el.TryGetProperty("consentimento", out var c) && c.ValueKind == JsonValueKind.True,
                null, null,
                Int(el, "revogadas_por_licenca"),
                // A versão do consentimento que o servidor reconhece e a data
                // da revogação chegam por esta porta.
                Str(el, "consentimento_versao"),
                Str(el, "revogada_em"));
        }
        catch
        {
            // A body the client cannot read is reported as "porta-desconhecida", just like an
            // unlabeled server error.
            return new LimiteOf(false, 0, 0, 0, null, false, "porta-desconhecida", null, 0, null, null);
        }
    }

    public Task<RespostaOf> AceitarConsentimentoAsync(
        string jwt, string installId, string consentimentoVersao, string consentimentoHash,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Post, "/v1/of/consentimento", jwt,
            new { install_id = installId, consentimento_versao = consentimentoVersao, consentimento_hash = consentimentoHash }), ct);

    public Task<RespostaOf> ConectarAsync(
        string jwt, string installId, string consentimentoVersao, string consentimentoHash,
        CancellationToken ct = default) =>
        ConectarOuReautorizarAsync(jwt, installId, consentimentoVersao, consentimentoHash, null, ct);

    public Task<RespostaOf> ConectarNaInstituicaoAsync(
        string jwt, string installId, string consentimentoVersao, string consentimentoHash,
        long? conectorId, CancellationToken ct = default) =>
        ConectarOuReautorizarAsync(jwt, installId, consentimentoVersao, consentimentoHash, null, ct, conectorId);

    /// <summary>
    /// O pedido ao núcleo com a licença e, para quem está logado, também a
    /// prova da posse do aparelho.
    /// </summary>
    private HttpRequestMessage PedidoComLicencaEInstalacao(
        HttpMethod metodo, string caminho, string? jwt,
        object? corpo = null)
    {
        // When there is no JWT, Pedido already added the proof. This method adds it only in the
        // logged-in case, so the header is never sent twice.
        var r = Pedido(metodo, caminho, jwt, corpo);
        // Logado, a prova da posse do aparelho entra junto com o JWT.
        if (!string.IsNullOrWhiteSpace(jwt))
        {
            var prova = _prova?.Invoke();
            if (!string.IsNullOrEmpty(prova))
                r.Headers.TryAddWithoutValidation(CabecalhoDaProva, prova);
        }
        return r;
    }

    public async Task<(bool Disponivel, int Retidas, int Transferiveis)> HerdaveisAsync(
        string jwt, string installId, CancellationToken ct = default)
    {
        // Without a license the server is never called, and the result looks the same as a
        // failure: (false, 0, 0).
        if (string.IsNullOrWhiteSpace(jwt)) return (false, 0, 0); // herdar é de quem tem licença
        var r = await IrAsync(PedidoComLicencaEInstalacao(
            HttpMethod.Get, $"/v1/of/herdar?install_id={Q(installId)}", jwt), ct);
        if (!r.Ok) return (false, 0, 0);
        try
        {
            using var doc = JsonDocument.Parse(r.Json!);
            return (true, Int(doc.RootElement, "na_avaliacao"), Int(doc.RootElement, "cabem"));
        }
        catch { return (false, 0, 0); }
    }

    public Task<RespostaOf> HerdarAsync(
        string jwt, string installId, string consentimentoVersao, string consentimentoHash,
        CancellationToken ct = default) =>
        IrAsync(PedidoComLicencaEInstalacao(
                HttpMethod.Post, "/v1/of/herdar", jwt,
                new
                {
                    install_id = installId,
                    consentimento_versao = consentimentoVersao,
                    consentimento_hash = consentimentoHash,
                }), ct);

    public Task<RespostaOf> ReautorizarAsync(
        string jwt, string installId, string consentimentoVersao, string consentimentoHash, string itemId,
        CancellationToken ct = default) =>
        ConectarOuReautorizarAsync(jwt, installId, consentimentoVersao, consentimentoHash, itemId, ct);

    /// <summary>Conectar (sem item) e reautorizar (com o item já existente)
    /// são o mesmo POST /v1/of/conectar. Em caso de sucesso, a resposta traz
    /// o link que quem chama abre no navegador.</summary>
    private async Task<RespostaOf> ConectarOuReautorizarAsync(
        string jwt, string installId,
        string consentimentoVersao, string consentimentoHash,
        string? itemId, CancellationToken ct,
        long? conectorId = null)
    {
        var r = await IrAsync(Pedido(HttpMethod.Post, "/v1/of/conectar", jwt,
            new
            {
                install_id = installId,
                consentimento_versao = consentimentoVersao,
                consentimento_hash = consentimentoHash,
                item_id = itemId,
                conector_id = conectorId,
            }), ct);
        // A failed response is returned unchanged, so the server's reason reaches the caller. Only
        // a success is parsed for the link.
        if (!r.Ok) return r;
        try
        {
            using var doc = JsonDocument.Parse(r.Json!);
            // O link de autorização devolvido pelo núcleo.
            return r with { Url = Str(doc.RootElement, "url") };
        }
        catch { return new RespostaOf(false, r.Status, "porta-desconhecida", null, null, null); }
    }

    public async Task<ItensOf> ItensLevesAsync(string jwt, string installId, CancellationToken ct = default)
    {
        var r = await IrAsync(Pedido(HttpMethod.Get, $"/v1/of/itens/ids?install_id={Q(installId)}", jwt), ct);
        if (!r.Ok)
            return new ItensOf(false, 0, 0, 0, null, Array.Empty<ItemOf>(), r.Razao, r.Mensagem, null);
        try
        {
            using var doc = JsonDocument.Parse(r.Json!);
            List<ItemOf> itens = new();
            if (doc.RootElement.TryGetProperty("itens", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var i in arr.EnumerateArray())
                    // O método enxuto só traz a identificação do item.
                    itens.Add(new ItemOf(Str(i, "item_id") ?? "", Str(i, "conector"), Str(i, "criado_em"), Str(i, "suspenso_em"), null, null, null, null, null, null, null, null, null, null, null, null, null));
            }
            // A trilha das tentativas de conexão recentes e o estado de cada uma;
            // entradas sem estado são ignoradas.
            List<TentativaOf> tentativas = new();
            if (doc.RootElement.TryGetProperty("tentativas", out var trilha) && trilha.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in trilha.EnumerateArray())
                {
                    var estado = Str(t, "estado");
                    // A null or empty state drops the entry. Code, since and updated_at are
                    // optional, and the last two become "" when missing.
                    if (!string.IsNullOrEmpty(estado))
                        tentativas.Add(new TentativaOf(estado, Str(t, "codigo"), Str(t, "desde") ?? "", Str(t, "atualizado_em") ?? ""));
                }
            }
            // This route does not report counts or phase. The zeros here mean "not sent", not an
            // empty plan.
            return new ItensOf(true, 0, 0, 0, null, itens, null, null, tentativas);
        }
        catch
        {
            return new ItensOf(false, 0, 0, 0, null, Array.Empty<ItemOf>(), "porta-desconhecida", null, null);
        }
    }

    public async Task<ItensOf> ItensAsync(string jwt, string installId, CancellationToken ct = default)
    {
        var r = await IrAsync(Pedido(HttpMethod.Get, $"/v1/of/itens?install_id={Q(installId)}", jwt), ct);
        if (!r.Ok)
            return new ItensOf(false, 0, 0, 0, null, Array.Empty<ItemOf>(), r.Razao, r.Mensagem, null);
        try
        {
            using var doc = JsonDocument.Parse(r.Json!);
            var el = doc.RootElement;
            List<ItemOf> itens = new();
            // A single timestamp for the whole response is copied into every incident of every
            // item.
            var consultadoEm = Str(el, "incidentes_consultados_em");
            if (el.TryGetProperty("itens", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var i in arr.EnumerateArray())
                {
                    bool? oF = null;
                    // Only a real JSON boolean sets the flag. Anything else leaves it null,
                    // meaning unknown, which is different from false.
                    if (i.TryGetProperty("open_finance", out var of) &&
                        (of.ValueKind == JsonValueKind.True || of.ValueKind == JsonValueKind.False))
                        oF = of.GetBoolean();
                    List<string>? avisos = null;
                    if (i.TryGetProperty("avisos", out var av) && av.ValueKind == JsonValueKind.Array)
                        avisos = av.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString()!)
                            .ToList();
                    int? pendentes = null;
                    if (i.TryGetProperty("pendentes_de_autorizacao", out var pd) &&
                        pd.ValueKind == JsonValueKind.Number && pd.TryGetInt32(out var pn))
                        pendentes = pn;
                    // Até quando vale o consentimento; a data vem do servidor.
                    var ateIso = Str(i, "consentimento_ate");
                    // Os tipos de dado indisponíveis, com a sua contagem.
                    Dictionary<string, int>? indisponiveis = null;
                    // Counts that are not integers or do not fit in Int32 are skipped one by one,
                    // and the rest of the object is kept. A repeated name would make ToDictionary
                    // throw, and the outer catch handles that.
                    if (i.TryGetProperty("indisponiveis", out var indis) &&
                        indis.ValueKind == JsonValueKind.Object)
                        indisponiveis = indis.EnumerateObject()
                            .Where(x => x.Value.ValueKind == JsonValueKind.Number && x.Value.TryGetInt32(out _))
                            .ToDictionary(x => x.Name, x => x.Value.GetInt32());
                    // O id do conector que abriu esta conexão.
                    long? conectorIdDoItem = null;
                    // TryGetInt64 rejects fractions and out-of-range values, which leaves the id
                    // null.
                    if (i.TryGetProperty("conector_id", out var c) &&
                        c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out var cor))
                        conectorIdDoItem = cor;
                    itens.Add(new ItemOf(Str(i, "item_id") ?? "",
                                         Str(i, "conector"), Str(i, "criado_em"), Str(i, "suspenso_em"),
                                         Str(i, "status"), Str(i, "execucao"),
                                         Str(i, "atualizado_em"),
                                         oF, avisos, pendentes, ateIso, indisponiveis, conectorIdDoItem,
                                         Str(i, "conector_imagem"), Str(i, "conector_cor"), Str(i, "novidade_em"), IncidentesDe(i, consultadoEm)));
                }
            }
            return new ItensOf(true,
                Int(el, "conexoes_contratadas"), Int(el, "conexoes_em_uso"), Int(el, "suspensas"),
                Str(el, "fase"), itens, null, null, null);
        }
        catch
        {
            return new ItensOf(false, 0, 0, 0, null, Array.Empty<ItemOf>(), "porta-desconhecida", null, null);
        }
    }

    /// <summary>
    /// Lê o bloco de incidentes de um item. Só entram registros com título;
    /// sem bloco ou sem nenhum registro válido, devolve <c>null</c> e a faixa
    /// não aparece no item.
    /// </summary>
    private static IReadOnlyList<IncidenteOf>? IncidentesDe(JsonElement i, string? consultadoEm)
    {
        if (!i.TryGetProperty("incidentes", out var v) || v.ValueKind != JsonValueKind.Array)
            return null;
        // Records with no title are dropped. Severity defaults to "com problema" and state to
        // "aberto".
        var lista = v.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Object && !string.IsNullOrEmpty(Str(x, "titulo")))
            .Select(x => new IncidenteOf(Str(x, "titulo"), Str(x, "gravidade") ?? "com problema",
                Str(x, "estado") ?? "aberto", Str(x, "desde"), consultadoEm))
            .ToList();
        // An empty list is returned as null, so that "no incidents" and "no block" look the same
        // to the interface.
        return lista.Count > 0 ? lista : null;
    }

    public Task<RespostaOf> DesconectarAsync(string jwt, string installId, string itemId, CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Delete, $"/v1/of/item/{Q(itemId)}?install_id={Q(installId)}", jwt), ct);

    // ---- Dados dos itens: o envelope volta intacto para quem chama ----

    public Task<RespostaOf> ContasAsync(string jwt, string installId, string itemId,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/contas?install_id={Q(installId)}&item={Q(itemId)}", jwt), ct);

    public Task<RespostaOf> TransacoesAsync(
        string jwt, string installId, string itemId, string contaId,
        string deIso, string ateIso, int page,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/transacoes?install_id={Q(installId)}&item={Q(itemId)}" +
            $"&conta={Q(contaId)}&de={Q(deIso)}&ate={Q(ateIso)}&pageSize=500&page={page}", jwt), ct);

    public Task<RespostaOf> TransacoesCriadasDesdeAsync(
        string jwt, string installId, string itemId, string contaId,
        string desdeInstante, CancellationToken ct = default) =>
        // A mesma rota das transações, filtrada pelo instante da criação:
        // só as criadas depois de desdeInstante.
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/transacoes?install_id={Q(installId)}&item={Q(itemId)}" +
            $"&conta={Q(contaId)}&criadas_desde={Q(desdeInstante)}", jwt), ct);

    public Task<RespostaOf> FaturasAsync(string jwt, string installId, string itemId, string contaId,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/faturas?install_id={Q(installId)}&item={Q(itemId)}&conta={Q(contaId)}", jwt), ct);

    public Task<RespostaOf> InvestimentosAsync(string jwt, string installId, string itemId,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/investimentos?install_id={Q(installId)}&item={Q(itemId)}", jwt), ct);

    public Task<RespostaOf> MovimentosDoInvestimentoAsync(string jwt, string installId, string itemId,
        string investimentoId, int page,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/investimentos/movimentos?install_id={Q(installId)}&item={Q(itemId)}" +
            $"&investimento={Q(investimentoId)}&page={Math.Max(1, page)}", jwt), ct);

    public Task<RespostaOf> EmprestimosAsync(string jwt, string installId, string itemId,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/emprestimos?install_id={Q(installId)}&item={Q(itemId)}", jwt), ct);

    public Task<RespostaOf> IdentidadeAsync(string jwt, string installId, string itemId,
        CancellationToken ct = default) =>
        IrAsync(Pedido(HttpMethod.Get,
            $"/v1/of/identidade?install_id={Q(installId)}&item={Q(itemId)}", jwt), ct);

    public Task<RespostaOf> AtualizarAsync(string jwt, string installId, string itemId,
        CancellationToken ct = default) =>
        // Pede uma coleta nova de uma conexão; isto é o pedido, não os dados.
        IrAsync(Pedido(HttpMethod.Post, "/v1/of/atualizar", jwt,
            new { install_id = installId, item_id = itemId }), ct);

    private static int Int(JsonElement e, string nome) =>
        e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    private static string? Str(JsonElement e, string nome) =>
        e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
