namespace BRABELIX.App.Services;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRABELIX.Data;

/// <summary>Uma taxa do bloco pedido à nuvem, com a série, a data, o valor e a fonte.</summary>
public sealed record TaxaDiariaItem(
    [property: JsonPropertyName("serie")] string Serie,
    [property: JsonPropertyName("data")]  string Data,
    [property: JsonPropertyName("valor")] string Valor,
    [property: JsonPropertyName("fonte")] string Fonte);

/// <summary>A resposta de <c>GET /v1/serie/taxas-diarias/&lt;ano&gt;</c>.</summary>
/// <param name="Teto">O teto do bloco anunciado pelo serviço.</param>
public sealed record BlocoTaxasDiarias(
    [property: JsonPropertyName("data")]    string Data,
    [property: JsonPropertyName("excedeu")] bool Excedeu,
    [property: JsonPropertyName("teto")]    int Teto,
    [property: JsonPropertyName("itens")]   IReadOnlyList<TaxaDiariaItem> Itens);

/// <summary>
/// Fonte de taxas diárias <b>hospedada</b>: devolve o bloco de taxas <b>de um ano</b>.
/// </summary>
public sealed class HttpTaxasDiariasFonte : ITaxasDiariasFonte
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpTaxasDiariasFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are trimmed so the request path below never gets a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<BlocoTaxasDiarias> ObterAsync(string ano, CancellationToken ct = default)
    {
        // This is checked on each call, so the object can be built without a URL.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada: defina a variável de ambiente `BRABELIX_NUVEM_URL` " +
                "com o endereço do serviço. As taxas que já estão na base continuam valendo.");

        using var resp = await _http.GetAsync($"{_baseUrl}/v1/serie/taxas-diarias/{ano}", ct);
        // Non-success statuses throw here, before any body is read.
        resp.EnsureSuccessStatusCode();
        // A JSON "null" body becomes an empty block with Teto 0 and Excedeu false, so callers
        // never receive null.
        return await resp.Content.ReadFromJsonAsync<BlocoTaxasDiarias>(Json, ct)
               ?? new BlocoTaxasDiarias(ano, false, 0, Array.Empty<TaxaDiariaItem>());
    }
}

/// <summary>O que a leitura do bloco de taxas fez na base do banco.</summary>
/// <param name="Erro">A falha que impediu a leitura (<c>null</c> se não houve).</param>
public sealed record LeituraDeTaxas(
    string Ano,
    bool Excedeu,
    int Novas,
    int Revisadas,
    int JaEstavam,
    string? Erro)
{
    /// <summary>A frase que o app fala de volta.</summary>
    public string Voz =>
        Erro is not null
            ? Erro
            : $"Taxas de {Ano}: {Plural.De(Novas, "nova", "novas")}, {Plural.De(Revisadas, "revisada", "revisadas")}, {JaEstavam} já estava(m).";
}
