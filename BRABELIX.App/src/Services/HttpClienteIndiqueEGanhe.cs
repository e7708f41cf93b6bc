/*
 * Sends referral panel and invite requests to the server over HTTP with a bearer token.
 * PainelAsync reads the panel by GET and turns any failure into null. ConvidarAsync and
 * LembrarAsync share Postar, which POSTs a JSON body and returns a success flag with a message for
 * the user. That message comes from the reply's "mensagem" field when present, otherwise from a
 * fixed sentence.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRABELIX.App.Services;

public sealed class HttpClienteIndiqueEGanhe(HttpClient http, string baseUrl) : IClienteIndiqueEGanhe
{
    public const string SemConexao = "Sem conexão com o servidor do BRABELIX agora. Confira a internet e tente de novo.";

    private readonly string _baseUrl = baseUrl.TrimEnd('/');

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<PainelDoIndique?> PainelAsync(string jwt, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/v1/indique/meu");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
            using var resp = await http.SendAsync(req, ct);
            // A non-success status gives null, the same result as a network failure below.
            if (!resp.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<PainelDoIndique>(await resp.Content.ReadAsStringAsync(ct), Json);
        }
        catch { return null; }   // servidor fora do ar.
    }

    /// <summary>
    /// The snake_case property names of the anonymous object become the JSON field names sent.
    /// </summary>
    public Task<(bool Ok, string Mensagem)> ConvidarAsync(string jwt, string email, string? primeiroNome, bool mostrarNome, CancellationToken ct = default)
        => Postar(jwt, "/v1/indique/convidar", new { email, primeiro_nome = primeiroNome, mostrar_nome = mostrarNome }, ct);

    public Task<(bool Ok, string Mensagem)> LembrarAsync(string jwt, long convite, CancellationToken ct = default)
        => Postar(jwt, "/v1/indique/lembrar", new { convite }, ct);

    private async Task<(bool Ok, string Mensagem)> Postar(string jwt, string rota, object corpo, CancellationToken ct)
    {
        // Any exception while sending, including cancellation through ct, ends as (false,
        // SemConexao).
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + rota)
            {
                Content = JsonContent.Create(corpo),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
            using var resp = await http.SendAsync(req, ct);
            // O servidor explica a resposta no campo "mensagem"; sem corpo legível, vale a frase padrão.
            string? mensagem = null;
            try
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.TryGetProperty("mensagem", out var m) && m.ValueKind == JsonValueKind.String)
                    mensagem = m.GetString();
            }
            catch (JsonException) { }
            // For example, a 400 reply with no readable body gives (false, "O servidor não aceitou
            // o pedido..."), and a 200 with no "mensagem" gives (true, "Pronto.").
            return (resp.IsSuccessStatusCode,
                    mensagem ?? (resp.IsSuccessStatusCode ? "Pronto." : "O servidor não aceitou o pedido agora. Tente de novo mais tarde."));
        }
        catch { return (false, SemConexao); }
    }
}
