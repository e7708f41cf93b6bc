using System.Net.Http.Json;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// Os fechamentos das bolsas dos EUA de um dia: a mesma pergunta da B3, noutro caminho
/// (<c>GET /v1/serie/cotacoes-eua/&lt;data&gt;</c>), no mesmo formato de bloco.
/// </summary>
public sealed class HttpCotacaoEuaFonte : ICotacaoB3Fonte
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpCotacaoEuaFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<BlocoB3> ObterAsync(string dataIso, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException("A URL da nuvem não está configurada: defina a variável de ambiente `BRABELIX_NUVEM_URL` com o endereço do serviço. As cotações que já estão na base continuam valendo.");
        var resp = await _http.GetAsync($"{_baseUrl}/v1/serie/cotacoes-eua/{dataIso}", ct);
        resp.EnsureSuccessStatusCode();
        var bloco = await resp.Content.ReadFromJsonAsync<BlocoB3>(Json, ct);
        return bloco ?? new BlocoB3(dataIso, false, 0, Array.Empty<CotacaoB3Item>());
    }
}
