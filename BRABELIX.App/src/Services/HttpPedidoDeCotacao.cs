/*
 * Asks the cloud over HTTP to collect quotes for the given codes and turns each outcome into a
 * sentence for the user. PedirAsync normalizes the codes, returns early when there are none or no
 * base URL, then posts the body built by Corpo; only cancellation escapes as an exception.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Pede à nuvem, por HTTP, a coleta das cotações dos códigos informados e devolve uma frase para o usuário; falhas
/// viram frase, nunca exceção.
/// </summary>
public sealed class HttpPedidoDeCotacao : IPedidoDeCotacao
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpPedidoDeCotacao(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are stripped so appending the route yields one slash; a null URL
        // becomes empty, which PedirAsync reports as unconfigured.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    /// <summary>O corpo do pedido: os códigos (aparados e em caixa-alta), cada um com a própria origem.</summary>
    public static object Corpo(System.Collections.Generic.IReadOnlyCollection<(string Codigo, string Origem)> itens)
        => new { codigos = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(itens, i => new { codigo = i.Codigo.Trim().ToUpperInvariant(), origem = i.Origem })) };

    public async Task<string> PedirAsync(System.Collections.Generic.IReadOnlyCollection<(string Codigo, string Origem)> itens, CancellationToken ct = default)
    {
        // The codes are trimmed, upper-cased and de-duplicated, so " abc" and "ABC " both become
        // one "ABC" in the success message.
        var codigos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
            System.Linq.Enumerable.Select(itens, i => i.Codigo.Trim().ToUpperInvariant())));
        // No codes means no request and an empty sentence.
        if (codigos.Count == 0) return "";
        if (string.IsNullOrWhiteSpace(_baseUrl))
            return "A nuvem não está configurada, então os códigos não foram pedidos para coleta.";
        try
        {
            using var res = await _http.PostAsJsonAsync(_baseUrl + "/v1/cotacao/pedir", Corpo(itens), ct);
            if (res.IsSuccessStatusCode)
                return "Pedido de coleta enviado à nuvem: " + string.Join(", ", codigos)
                     + " — só os códigos, sem quantidade nem identidade (EULA 11.10).";
            // Non-success statuses are reported with their numeric code.
            return $"A nuvem não aceitou o pedido de coleta ({(int)res.StatusCode}); as cotações que já estão na base continuam valendo.";
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Only the exception's type name reaches the user.
            return "Não foi possível pedir a coleta agora (" + e.GetType().Name + "); as cotações que já estão na base continuam valendo.";
        }
    }
}
