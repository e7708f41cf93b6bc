using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BRABELIX.App.Services;

/// <summary>
/// Fala com o servidor na primeira abertura. Faz três coisas: envia a origem do teste,
/// pergunta se o passo a passo por e-mail está ligado e pede esse passo a passo com o
/// aceite do usuário.
///
/// O endereço base chega sem barra no fim. Quem usa a classe lê o endereço e o entrega
/// pronto. Quando ele chega vazio, não há para onde mandar e nenhuma chamada é feita.
/// </summary>
public sealed class HttpClienteDaPrimeiraAbertura : IClienteDaPrimeiraAbertura
{
    private const string MensagemFalhaDaRede =
        "Não foi possível falar com o servidor agora. Tente de novo mais tarde; o pedido não foi feito.";
    private const string MensagemPedidoFeito =
        "Pronto. O primeiro e-mail chega em alguns minutos: confirme por ele para receber os próximos.";
    private const string MensagemConferirEmail = "Confira o e-mail digitado.";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpClienteDaPrimeiraAbertura(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are trimmed so each path can be appended with its own leading slash; a
        // null address becomes empty, which makes every call return its no-address result.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    public async Task<EnvioDaOrigem> EnviarOrigemAsync(
        string installId, string origem, CancellationToken ct = default)
    {
        // Sem endereço não há para onde mandar, e a resposta seria sempre uma falha de rede.
        if (string.IsNullOrWhiteSpace(_baseUrl)) return EnvioDaOrigem.SemResposta;
        try
        {
            var corpo = new StringContent(
                JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["install_id"] = installId,
                    ["origem"] = origem
                }),
                Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"{_baseUrl}/v1/teste/origem", corpo, ct);
            // 200 and 204 count as recorded; 409 means there is no trial for this install, 400 a
            // refusal; any other code is treated like no answer.
            return (int)resp.StatusCode switch
            {
                200 or 204 => EnvioDaOrigem.Gravada,
                409 => EnvioDaOrigem.SemTeste,
                400 => EnvioDaOrigem.Recusada,
                _ => EnvioDaOrigem.SemResposta
            };
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return EnvioDaOrigem.SemResposta;
        }
    }

    public async Task<bool> PassoAPassoLigadoAsync(CancellationToken ct = default)
    {
        // Sem endereço não há como saber. Qualquer falha de rede conta como desligado, e
        // também qualquer resposta que não venha com sucesso e com o campo "ligada" True.
        if (string.IsNullOrWhiteSpace(_baseUrl)) return false;
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/v1/teste/emails", ct);
            if (!resp.IsSuccessStatusCode) return false;
            // A body that is not valid JSON throws and lands in the catch below, so it also reads
            // as off.
            using var doc = JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync(ct));
            return doc.RootElement.TryGetProperty("ligada", out var ligada)
                   && ligada.ValueKind == JsonValueKind.True;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<(bool OK, string Mensagem)> PedirPassoAPassoAsync(
        string email, string versaoDoAceite, CancellationToken ct = default)
    {
        // Manda o e-mail junto com o aceite e a versão do aceite.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            return (false, MensagemFalhaDaRede);
        try
        {
            var corpo = new StringContent(
                JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["email"] = email,
                    ["aceite"] = true,
                    ["versao_do_aceite"] = versaoDoAceite
                }),
                Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"{_baseUrl}/v1/teste/emails", corpo, ct);
            string? mensagem = null;
            // The body is read before the status check so the server's own message wins on both
            // success and refusal; the canned texts only fill in when it is absent.
            try
            {
                using var doc = JsonDocument.Parse(
                    await resp.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.TryGetProperty("mensagem", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                    mensagem = msg.GetString();
            }
            catch (JsonException) { /* sem corpo explicativo; cai no texto pronto */ }
            if (resp.IsSuccessStatusCode)
                return (true, mensagem ?? MensagemPedidoFeito);
            // Uma recusa (400) traz a razão no corpo. Qualquer outro código é tratado
            // como falha de rede.
            return (false, resp.StatusCode == System.Net.HttpStatusCode.BadRequest
                ? mensagem ?? MensagemConferirEmail
                : MensagemFalhaDaRede);
        }
        catch (Exception)
        {
            return (false, MensagemFalhaDaRede);
        }
    }
}
