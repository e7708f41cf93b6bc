using System.Net.Http.Json;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>De onde vêm os preços dos títulos do Tesouro.</summary>
public interface ITesouroFonte
{
    /// <remarks>
    /// O bloco de uma data. Em erro, lança (não devolve lista vazia) — o chamador decide como tratar o erro.
    /// </remarks>
    Task<BlocoTesouro> ObterAsync(string dataIso, CancellationToken ct = default);
}

/// <summary>
/// A fonte da nuvem: pede o bloco da data ao serviço configurado.
/// </summary>
/// <remarks>
/// Os erros de rede e de status sobem; uma resposta vazia vira um bloco sem itens.
/// </remarks>
public sealed class HttpTesouroFonte : ITesouroFonte
{
    /// <summary>
    /// Case-insensitive matching accepts field names in any casing alongside the explicit
    /// JsonPropertyName mappings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpTesouroFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are removed so the request path below never gets a doubled '/'.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<BlocoTesouro> ObterAsync(string dataIso, CancellationToken ct = default)
    {
        // A blank base URL fails before any request is made, and the message tells the user that
        // stored prices remain valid.
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada: defina a variável de ambiente " +
                "`BRABELIX_NUVEM_URL` com o endereço do serviço. Os PUs que já estão na base continuam valendo.");
        }
        var r = await _http.GetAsync($"{_baseUrl}/v1/serie/precos-tesouro/{dataIso}", ct);
        // A non-success status throws here rather than being read as an empty block, which keeps
        // the interface rule that errors propagate.
        r.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty block for the requested date instead of returning
        // null.
        return await r.Content.ReadFromJsonAsync<BlocoTesouro>(Json, ct)
               ?? new BlocoTesouro(dataIso, false, 0, Array.Empty<TesouroItem>());
    }
}
