using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BRABELIX.App.Services;

/// <summary>Uma cota de fundo como a nuvem a serve: CNPJ, subclasse e cota.</summary>
public sealed record CotaFundoItem(
    [property: JsonPropertyName("cnpj")] string Cnpj,
    [property: JsonPropertyName("subclasse")] string Subclasse,
    [property: JsonPropertyName("cota")] string Cota);

/// <summary>O bloco de cotas de uma data, com o teto do servidor e se ele foi excedido.</summary>
public sealed record BlocoCotasFundo(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("excedeu")] bool Excedeu,
    [property: JsonPropertyName("teto")] int Teto,
    [property: JsonPropertyName("itens")] IReadOnlyList<CotaFundoItem> Itens);

/// <summary>
/// Fonte de cotas na nuvem. Sem URL configurada, a consulta é recusada com a orientação;
/// a cota que já está na base continua valendo.
/// </summary>
public sealed class HttpCotaFundoFonte(HttpClient http, string baseUrl) : ICotaFundoFonte
{
    /// <summary>
    /// Property names are matched case-insensitively, so a payload using "Cnpj" or "CNPJ" still
    /// binds to the records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Trimming the trailing slash keeps the request path from holding a double slash when the
    /// configured URL ends in "/".
    /// </summary>
    private readonly string _baseUrl = baseUrl.TrimEnd('/');

    public async Task<BlocoCotasFundo> ObterAsync(string dataIso, CancellationToken ct = default)
    {
        // A blank or missing URL fails here, before any request, so the caller gets the
        // configuration message instead of a network error.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada: defina a variável de ambiente `BRABELIX_NUVEM_URL` com o " +
                "endereço do serviço. As cotas que já estão na base continuam valendo.");

        // A non-success status throws on the next line; an empty or JSON "null" body becomes an
        // empty block for the requested date, with no ceiling and no items.
        var resp = await http.GetAsync($"{_baseUrl}/v1/serie/{"cotas-fundo"}/{dataIso}", ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<BlocoCotasFundo>(Json, ct)
               ?? new BlocoCotasFundo(dataIso, false, 0, []);
    }
}
