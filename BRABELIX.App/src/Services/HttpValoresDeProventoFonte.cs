using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// Os valores por unidade dos anúncios de proventos, na forma que vêm da nuvem, com o tipo
/// indicado no aviso (quando há) e a sua origem.
/// </summary>
public sealed record ValorDeProventoDto(string Protocolo, string Cnpj, string Isin, int Parcela,
    string ValorPorUnidade, string DataCom, string DataPagamento, string? Tipo = null, string? TipoOrigem = null);

/// <summary>
/// Fetches the per-unit dividend amounts from the cloud; one GET returns the whole list, which the
/// caller stores as a full replacement.
/// </summary>
public sealed class HttpValoresDeProventoFonte : IValoresDeProventoFonte
{
    public const string Rota = "/v1/avisos/proventos/valores";
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpValoresDeProventoFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are stripped so that appending Rota, which starts with '/', never
        // yields a double slash; null becomes empty and is rejected on fetch.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    public async Task<IReadOnlyList<ValorDeProventoDto>> ObterAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException("A URL da nuvem não está configurada.");
        var resp = await _http.GetAsync(_baseUrl + Rota, ct);
        // Any non-2xx status throws here, so a failed fetch never reaches the caller as an empty
        // list.
        resp.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty list.
        return await resp.Content.ReadFromJsonAsync<List<ValorDeProventoDto>>(Json, ct) ?? new();
    }
}
