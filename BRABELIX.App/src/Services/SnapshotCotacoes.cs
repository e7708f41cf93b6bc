namespace BRABELIX.App.Services;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Uma linha do bloco — o que a nuvem serviu, antes de ser guardado na base.</summary>
public sealed record SnapshotCotacao(
    [property: JsonPropertyName("serie")]      string Serie,
    [property: JsonPropertyName("valor")]      string Valor,
    [property: JsonPropertyName("fonte")]      string Fonte,
    [property: JsonPropertyName("coletadoEm")] string ColetadoEm);

/// <summary>A resposta do serviço de cotações para uma data.</summary>
public sealed record SnapshotResposta(
    [property: JsonPropertyName("data")]     string Data,
    [property: JsonPropertyName("completo")] bool Completo,
    [property: JsonPropertyName("cotacoes")] IReadOnlyList<SnapshotCotacao> Cotacoes);

/// <summary>
/// Fonte de cotações <b>hospedada</b>: serve o bloco de cotações da data pedida.
/// </summary>
public sealed class HttpSnapshotFonte : ISnapshotFonte
{
    /// <summary>
    /// Field names are matched case-insensitively, so the service may vary the casing of the JSON
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpSnapshotFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are trimmed so the request path below never gets a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<SnapshotResposta> ObterAsync(string dataIso, CancellationToken ct = default)
    {
        // This check runs on each call rather than in the constructor, so the object can be built
        // without a URL and only fails when quotes are requested.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada: defina a variável de ambiente `BRABELIX_NUVEM_URL` " +
                "com o endereço do serviço. As cotações que já estão na base continuam valendo.");

        using var resp = await _http.GetAsync($"{_baseUrl}/v1/cotacoes/snapshot/{dataIso}", ct);
        // Non-success statuses throw here, before any body is read.
        resp.EnsureSuccessStatusCode();
        // A JSON "null" body becomes an empty, incomplete response for the requested date, so
        // callers never receive null.
        return await resp.Content.ReadFromJsonAsync<SnapshotResposta>(Json, ct)
               ?? new SnapshotResposta(dataIso, false, Array.Empty<SnapshotCotacao>());
    }
}
