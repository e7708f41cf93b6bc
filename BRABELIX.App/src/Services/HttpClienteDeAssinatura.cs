using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace BRABELIX.App.Services;

public sealed class HttpClienteDeAssinatura : IClienteDeAssinatura
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    public HttpClienteDeAssinatura(HttpClient http, string baseUrl) { _http = http; _baseUrl = baseUrl.TrimEnd('/'); }

    public Task<RespostaDaAssinatura> PedirLinkAsync(string email, CancellationToken ct = default)
        => PedirLinkAsync(email, 0, ct);

    // Passo 1: passa o e-mail por códigos (servidor carimba "código confere" no formulário de assinatura).
    public Task<(bool ok, string? porta, string? mensagem)> PedirCodigoDoEmailAsync(string email, string prova, CancellationToken ct = default)
        => PostSimples("/v1/assinatura/email/pedir", new Dictionary<string, object?> { ["email"] = email, ["prova"] = prova }, ct);

    public Task<(bool verificado, string? porta, string? mensagem)> ConfirmarCodigoDoEmailAsync(string email, string codigo, string prova, CancellationToken ct = default)
        => PostSimples("/v1/assinatura/email/confirmar", new Dictionary<string, object?> { ["email"] = email, ["codigo"] = codigo, ["prova"] = prova }, ct);

    // Troca de e-mail já verificado: pede jwt + e-mail novo, recebe código verificado no e-mail NOVO, confirma e recebe jwt NOVO (retorna ⇒ re-assina).
    public Task<(bool ok, string? porta, string? mensagem)> PedirCodigoDaTrocaDeEmailAsync(string jwt, string emailNovo, string prova, CancellationToken ct = default)
        => PostSimples("/v1/licenca/trocar-email/pedir", new Dictionary<string, object?> { ["jwt"] = jwt, ["email_novo"] = emailNovo, ["prova"] = prova }, ct);

    public async Task<(bool ok, string? porta, string? mensagem, string? jwt)> ConfirmarTrocaDeEmailAsync(string jwt, string emailNovo, string codigo, string prova, CancellationToken ct = default)
    {
        var (ok, razao, mensagem, campos) = await PostComCampos("/v1/licenca/trocar-email/confirmar", new Dictionary<string, object?> { ["jwt"] = jwt, ["email_novo"] = emailNovo, ["codigo"] = codigo, ["prova"] = prova }, ct, "jwt");
        // A 200 without a string "jwt" field still returns Ok true with a null Jwt, so callers
        // must check both before replacing the stored token.
        return (ok, razao, mensagem, campos.GetValueOrDefault("jwt"));
    }

    private async Task<(bool Ok, string? Razao, string? Mensagem)> PostSimples(string rota, Dictionary<string, object?> pedido, CancellationToken ct)
    {
        var (ok, razao, mensagem, _) = await PostComCampos(rota, pedido, ct);
        return (ok, razao, mensagem);
    }

    // POST genérico que visita o corpo da resposta: devolve Ok/razão/mensagem + os campos `nomes` quando presentes.
    // Qualquer falha de rede devolve o MESMO servidor-mudo: a pessoa entende "o servidor não respondeu" (já escrito na UI), e o app não
    // distingue indício de defeito de licença para impor favor (invariantes sagrados, IV-3).
    private async Task<(bool Ok, string? Razao, string? Mensagem, Dictionary<string, string> Campos)> PostComCampos(string rota, Dictionary<string, object?> pedido, CancellationToken ct, params string[] nomes)
    {
        // Created before the try so the catch can still return an empty dictionary rather than
        // null; callers index into it without a null check.
        var campos = new Dictionary<string, string>();
        try
        {
            var conteudo = new StringContent(JsonSerializer.Serialize(pedido), Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(_baseUrl + rota, conteudo, ct);
            var txt = await resp.Content.ReadAsStringAsync(ct);
            string? razao = null, mensagem = null;
            try
            {
                using var doc = JsonDocument.Parse(txt);
                if (doc.RootElement.TryGetProperty("razao", out var rz)) razao = rz.GetString();
                if (doc.RootElement.TryGetProperty("mensagem", out var ms)) mensagem = ms.GetString();
                foreach (var n in nomes)
                    if (doc.RootElement.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String) campos[n] = v.GetString()!;
            }
            catch (JsonException) { /* corpo não-JSON (500 cru): sem razão, sem mensagem */ }
            // Success means exactly 200, not any 2xx: a 201 or 204 reports failure. On failure the
            // server's "razao" wins; without one the numeric status stands in, e.g. a raw 500 with
            // an HTML body yields "500" and no message.
            return (resp.StatusCode == System.Net.HttpStatusCode.OK, resp.StatusCode == System.Net.HttpStatusCode.OK ? null : (razao ?? ((int)resp.StatusCode).ToString()), mensagem, campos);
        }
        catch (Exception) { return (false, "servidor-mudo", null, campos); }
    }

    // O preço que nos cobram e o próximo, com a data em que o próximo passa a valer.
    // Mudo/com falha ⇒ (null, null, null): o app segura o preço antigo e volta a calar.
    public async Task<(decimal? preco, decimal? setup, string? moeda)> PrecoAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_baseUrl + "/v1/preco", ct);
            if (!resp.IsSuccessStatusCode) return (null, null, null);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            string? quando = doc.RootElement.TryGetProperty("preco_novo_de", out var dq) && dq.ValueKind == JsonValueKind.String ? dq.GetString() : null;
            return (PrecoDe(doc, "preco_mensal"), PrecoDe(doc, "preco_novo"), quando);
        }
        catch { return (null, null, null); }
    }

    /// <summary>
    /// Only JSON numbers are accepted; a price sent as a string such as "19.90" reads as null
    /// rather than being parsed.
    /// </summary>
    private static decimal? PrecoDe(JsonDocument doc, string nome)
        => doc.RootElement.TryGetProperty(nome, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : null;

    // O programa de indicação (§HH.17): a licença se apresenta com o jwt dela (fluxo da GIST008).
    // Mudo/recusado ⇒ (false, null, razão): a tela diz "servidor mudo"/"licença não reconhecida" e segura o botão.
    public async Task<(bool ok, string? codigo, string? raza)> MeuCodigoDeIndicacaoAsync(string jwt, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/v1/indicacao/meu-codigo");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
            using var resp = await _http.SendAsync(req, ct);
            // Parsing happens before the status check, so an error response with a non-JSON body
            // is reported as "servidor-mudo" rather than its status code.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (resp.IsSuccessStatusCode && doc.RootElement.TryGetProperty("codigo", out var c) && c.ValueKind == JsonValueKind.String)
                return (true, c.GetString(), null);
            // A "razao" that is not a string or null makes GetString throw and the result becomes
            // "servidor-mudo".
            return (false, null, doc.RootElement.TryGetProperty("razao", out var r) ? r.GetString() : ((int)resp.StatusCode).ToString());
        }
        catch { return (false, null, "servidor-mudo"); }
    }

    // Pré-visualização do convite: o código é válido? Mudo/recusado ⇒ false + razão (a tela segura o botão da assinatura).
    public async Task<(bool valido, string raza)> ValidarCodigoDeIndicacaoAsync(string codigo, CancellationToken ct = default)
    {
        try
        {
            // A null code is sent as an empty string rather than throwing, leaving the server to
            // reject it.
            var body = new StringContent(JsonSerializer.Serialize(new { codigo = (codigo ?? "").Trim().ToUpperInvariant() }), Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(_baseUrl + "/v1/indicacao/validar", body, ct);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Only a JSON true counts as valid; "true" as a string or 1 reads as invalid.
            if (resp.IsSuccessStatusCode && doc.RootElement.TryGetProperty("valido", out var v) && v.ValueKind == JsonValueKind.True) return (true, "ok");
            return (false, doc.RootElement.TryGetProperty("razao", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : ((int)resp.StatusCode).ToString());
        }
        catch { return (false, "servidor-mudo"); }
    }

    // O caderno de preços que os explicadores medem (GFP160 §HH.27, §HH.33 d): o GET /v1/preco ganha o bloco `produtos` (PA290/R117).
    // Mudo / falho ⇒ vazio: o explicador "Informar produto" cai no BRABELIX e o conector diz a verdade (a licença não o conhece). Nunca o cache da licença.
    public async Task<IReadOnlyList<ProdutoInformado>> ProdutosAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_baseUrl + "/v1/preco", ct);
            // This repeats the GET of PrecoAsync; each method issues its own request, and neither
            // caches the result.
            if (!resp.IsSuccessStatusCode) return Array.Empty<ProdutoInformado>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("produtos", out var lista) || lista.ValueKind != JsonValueKind.Array) return Array.Empty<ProdutoInformado>();
            var adiante = new List<ProdutoInformado>();
            foreach (var p in lista.EnumerateArray())
            {
                string? sku = p.TryGetProperty("sku", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                // Entries without a non-blank string SKU are skipped, so the list can be shorter
                // than the server's array.
                if (string.IsNullOrWhiteSpace(sku)) continue;
                // Missing or non-integer values default to 0 connections and 0 extra cost, while a
                // missing total stays null so callers can tell it apart from zero.
                int conexoes = p.TryGetProperty("conexoes", out var c) && c.TryGetInt32(out var ci) ? ci : 0;
                decimal adicional = p.TryGetProperty("adicional", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal() : 0m;
                decimal? total = p.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDecimal() : null;
                // O nome de venda (R293, §25): servidor novo manda o campo; o antigo não manda e o conector cai no seu espelho.
                string? nome = p.TryGetProperty("nome", out var n) && n.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(n.GetString()) ? n.GetString() : null;
                adiante.Add(new ProdutoInformado(sku, conexoes, adicional, total, nome));
            }
            return adiante;
        }
        catch { return Array.Empty<ProdutoInformado>(); }
    }

    // "Comprei mas a ativação não entrou" — a venda sabe das compras dela; o app não acusa ninguém de onde a ausência veio.
    public Task<(bool conectou, string? jwt, string? porta)> VerificarCompraAsync(string email, CancellationToken ct = default)
        => VerificarCompraAsync(email, null, ct);

    public async Task<(bool conectou, string? jwt, string? porta)> VerificarCompraAsync(string email, string? prova, CancellationToken ct = default)
    {
        try
        {
            // Sem prova: a chamada que o app mandava antes da licença entrar no cofre (o código de 6) — retrocompat.
            object corpo = prova is not null ? new { email, prova } : new { email };
            var json = JsonSerializer.Serialize(corpo);
            var conteudo = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(_baseUrl + "/v1/assinatura/verificar", conteudo, ct);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var raiz = doc.RootElement;
            // The status code is ignored: any response whose JSON has "tem": true counts as a
            // purchase, and an error body without it reads as no purchase.
            return (raiz.TryGetProperty("tem", out var tem) && tem.ValueKind == JsonValueKind.True,
                    Str(raiz, "licenca"), Str(raiz, "mensagem"));
        }
        catch (Exception ex) { return (false, null, $"Não deu para falar com o servidor agora ({ex.GetType().Name}). Sua compra não se perde: tente de novo em alguns minutos."); }
    }

    // Meio-termo: `ciclos` só vai quando é positivo ou quando o tomador vai junto.
    // A tela de ativação nova (R245, §HH.14) manda o tomador junto: o Mercado Pago coleta nada e a nota sai com o cadastrado.
    // Indicação (§HH.17): `installId` + `codigoIndicacao` vão junto quando informados.
    public Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, CancellationToken ct = default)
        => PedirLinkAsync(email, ciclos, null, ct);

    public Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado? tomador, CancellationToken ct = default)
        => PedirLinkAsync(email, ciclos, tomador, null, ct);

    public Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado? tomador, string? prova, CancellationToken ct = default)
        => PedirLinkAsync(email, ciclos, tomador, prova, null, ct);

    public Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado? tomador, string? prova, string? sku, CancellationToken ct = default)
        => PedirLinkAsync(email, ciclos, tomador, prova, sku, null, null, ct);

    // Escape de rede (PA290): SEMPRE devolve o resultado — 200 com link, a razão do servidor, ou
    // (false, null,"servidor-mudo") quando o Worker nem responde. A tela /ativar do conector quer o resultado pra escrever a
    // pessoa; por isso este método NUNCA vaza exceção.
    public async Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado? tomador, string? prova, string? sku, string? codigoIndicacao, string? installId, CancellationToken ct = default)
    {
        try
        {
            var pedido = new Dictionary<string, object?> { ["email"] = email };
            // A zero or negative ciclos is sent only when a tomador is present; otherwise the
            // field is omitted and the server applies its own default.
            if (ciclos > 0 || tomador is not null) pedido["ciclos"] = ciclos;
            if (tomador is not null)
            {
                pedido["nome"] = tomador.Nome;
                pedido["documento"] = tomador.Documento;
                pedido["inscricao_municipal"] = tomador.InscricaoMunicipal;
                pedido["fone"] = tomador.Fone;
                pedido["logradouro"] = tomador.Logradouro;
                pedido["numero"] = tomador.Numero;
                pedido["complemento"] = tomador.Complemento;
                pedido["bairro"] = tomador.Bairro;
                pedido["cep"] = tomador.Cep;
                pedido["municipio_ibge"] = tomador.CodigoMunicipioIbge;
                pedido["municipio"] = tomador.Municipio;
                pedido["uf"] = tomador.Uf;
            }
            // `prova` (e-mail verificado, sync de GIST008 pág. 9): omitido ⇒ cai no código digitado da GIST006.
            if (prova is not null) pedido["prova"] = prova;
            // O produto (PA260): rota única — o SKU vai e o servidor cobra o preço daquele produto no cadastro de licença (nada de preço no corpo).
            if (!string.IsNullOrWhiteSpace(sku)) pedido["sku"] = sku;
            // A indicação (§HH.17): o convite enviado por GIST006, com o install_id de carona.
            if (!string.IsNullOrWhiteSpace(codigoIndicacao)) pedido["codigo_indicacao"] = codigoIndicacao.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(installId)) pedido["install_id"] = installId;

            var json = JsonSerializer.Serialize(pedido);
            var conteudo = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(_baseUrl + "/v1/assinatura/preapproval", conteudo, ct);
            var txt = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(txt);
            var raiz = doc.RootElement;
            // GetString throws if "ambiente" is present but not a string or null; the outer catch
            // turns that into "servidor-mudo" even though the server answered. The same holds for
            // "preco_novo_de".
            var ambiente = raiz.TryGetProperty("ambiente", out var amb) ? amb.GetString() : null;
            decimal? precoMensal = raiz.TryGetProperty("preco_mensal", out var pm) && pm.ValueKind == JsonValueKind.Number && pm.TryGetDecimal(out var pmv) ? pmv : null;
            decimal? precoNovo = raiz.TryGetProperty("preco_novo", out var pn) && pn.ValueKind == JsonValueKind.Number && pn.TryGetDecimal(out var pnv) ? pnv : null;
            string? novoDe = raiz.TryGetProperty("preco_novo_de", out var nd) ? nd.GetString() : null;
            // Quem cobramos (§7.3 nível 2 do GFP361): o servidor replica esta mesma leitura do base-text do produto; o conector reconta e compara.
            string? skuAchado = raiz.TryGetProperty("sku", out var sa) && sa.ValueKind == JsonValueKind.String ? sa.GetString() : null;
            int? conexoesPV = raiz.TryGetProperty("of_conexoes", out var cpv) && cpv.ValueKind == JsonValueKind.Number && cpv.TryGetInt32(out var cpvv) ? cpvv : null;
            decimal? precoBaseV = raiz.TryGetProperty("preco_base", out var pbv) && pbv.ValueKind == JsonValueKind.Number && pbv.TryGetDecimal(out var pbvv) ? pbvv : null;
            decimal? precoAdicV = raiz.TryGetProperty("preco_adicional", out var pav) && pav.ValueKind == JsonValueKind.Number && pav.TryGetDecimal(out var pavv) ? pavv : null;
            // A indicação de quem está pagando (§HH.17): "indicado" vem como true/false quando o servidor sabe.
            bool? indicadoApres = raiz.TryGetProperty("indicado", out var iav) && (iav.ValueKind is JsonValueKind.True or JsonValueKind.False) ? iav.GetBoolean() : null;
            // A espera (PA290/R117.8): o aviso vai à tela de ativação (§HH.28).
            string? avisoEspera = raiz.TryGetProperty("aviso_espera", out var av) && av.ValueKind == JsonValueKind.String ? av.GetString() : null;
            // A 200 without "init_point" falls through to the failure branch and reports "200" as
            // the reason when the body has no "razao".
            if (resp.StatusCode == System.Net.HttpStatusCode.OK && raiz.TryGetProperty("init_point", out var ip))
                return new RespostaDaAssinatura(true, ip.GetString(), null, null, ambiente, precoMensal, precoNovo, novoDe, skuAchado, conexoesPV, precoBaseV, precoAdicV, indicadoApres, avisoEspera);
            // This failure result carries only the reason, message and environment; price, SKU,
            // referral and waiting fields parsed above are dropped.
            return new RespostaDaAssinatura(false, null, raiz.TryGetProperty("razao", out var rz) ? rz.GetString() : ((int)resp.StatusCode).ToString(), raiz.TryGetProperty("mensagem", out var ms) ? ms.GetString() : null, ambiente);
        }
        catch (Exception)
        {
            // A non-JSON body, such as a raw 500 page, also lands here, since JsonDocument.Parse
            // throws outside any inner catch.
            return new RespostaDaAssinatura(false, null, "servidor-mudo", null);
        }
    }

    // Arrependimento da assinatura Mercado Pago (GFP216). O app manda a licença; o servidor resolve o dono e chama a API Mercado Pago.
    // Retorna sucesso e a mensagem do servidor.
    public async Task<(bool funcionou, string? mensagem)> PedirDevolucaoAsync(string jwtDaLicenca, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/assinatura/arrependimento");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwtDaLicenca);
            // An explicit empty JSON object is sent so the POST carries a JSON body even though
            // the licence travels in the header.
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct);
            string? mensagem = null;
            var txt = await resp.Content.ReadAsStringAsync(ct);
            try
            {
                using var doc = JsonDocument.Parse(txt);
                if (doc.RootElement.TryGetProperty("mensagem", out var msg)) mensagem = msg.GetString();
            }
            catch { /* corpo não-JSON */ }
            // Any 2xx counts as success here, unlike PostComCampos, which accepts only 200.
            return (resp.IsSuccessStatusCode, mensagem);
        }
        catch (Exception)
        {
            // Network failure returns no message, so the caller supplies its own text.
            return (false, null);
        }
    }

    // O Termo de Uso e Direitos: o texto vigente com a impressão dele (GFP218). Nunca derruba o app: na falha, (false,null,null,null).
    public async Task<(bool ok, string? mensagem, string? versao, string? hash)> TermoProximoAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_baseUrl + "/v1/termo/proximo", ct);
            if (!resp.IsSuccessStatusCode) return (false, null, null, null);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var raiz = doc.RootElement;
            // Anything other than a JSON true for "tem", including a missing field, means there is
            // no new term to show.
            if (!raiz.TryGetProperty("tem", out var tem) || tem.ValueKind != JsonValueKind.True) return (false, null, null, null);
            return (true, Str(raiz, "vigente_desde") is { } desde ? "vigente desde " + desde : null, Str(raiz, "versao"), Str(raiz, "hash"));
        }
        catch { return (false, null, null, null); }
    }

    // Confirmação eletrônica: manda a versão e a impressão do termo aceito. Falha na rede: (false, motivo).
    public async Task<(bool ok, string? detalhe)> AceitarTermoAsync(string jwtDaLicenca, string versao, string hash, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/termo/aceite");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwtDaLicenca);
            req.Content = new StringContent(JsonSerializer.Serialize(new { versao, hash }), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct);
            // The body is read only on failure; a successful acceptance returns no message.
            if (resp.IsSuccessStatusCode) return (true, null);
            var txt = await resp.Content.ReadAsStringAsync(ct);
            try
            {
                using var doc = JsonDocument.Parse(txt);
                return (false, doc.RootElement.TryGetProperty("mensagem", out var msg) ? msg.GetString() : null);
            }
            catch { return (false, null); }
        }
        catch (Exception ex) { return (false, $"Sem conexão com o servidor: {ex.GetType().Name}"); }
    }

    // Cancela a continuação da cobrança (GFP218 item c). A licença permanece ativa até o fim do período já pago — o cancelamento nunca desativa antes disso.
    public async Task<(bool funcionou, string? mensagem)> CancelarCobrancaAsync(string jwtDaLicenca, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/assinatura/cancelar");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwtDaLicenca);
            // No body is sent on this POST; the licence is identified only by the bearer token.
            using var resp = await _http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode) return (true, null);
            try
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                return (false, doc.RootElement.TryGetProperty("mensagem", out var msg) ? msg.GetString() : null);
            }
            catch { return (false, null); }
        }
        catch (Exception) { return (false, null); }
    }

    /// <summary>
    /// Non-string values, including numbers and JSON null, read as null.
    /// </summary>
    private static string? Str(JsonElement raiz, string nome)
        => raiz.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
