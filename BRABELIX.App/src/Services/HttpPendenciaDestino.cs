using System.Net.Http;
using System.Net.Http.Json;

namespace BRABELIX.App.Services;

/// <summary>O destino real: o <c>POST /v1/pendencia</c> do serviço na nuvem.</summary>
/// <remarks>
/// Sem URL configurada (<c>BRABELIX_NUVEM_URL</c>) não há para onde enviar — e não se finge: o envio
/// falha e a pendência fica na fila local.
/// </remarks>
public sealed class HttpPendenciaDestino : IPendenciaDestino
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpPendenciaDestino(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are stripped so the path appended in EnviarAsync never yields a double
        // slash; null becomes empty, which EnviarAsync then rejects.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    public async Task EnviarAsync(string catalogo, string codigo, CancellationToken ct = default)
    {
        // Throwing InvalidOperationException here is what lets the sender's catch stop the loop
        // and leave the item queued.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada: defina `BRABELIX_NUVEM_URL`. A pendência fica na fila local — o seu «sim» não se perde, e nada saiu da máquina.");

        var resp = await _http.PostAsJsonAsync(_baseUrl + "/v1/pendencia", new { catalogo, codigo }, ct);
        // A non-success status throws HttpRequestException, so the caller does not mark the item
        // as sent.
        resp.EnsureSuccessStatusCode();
    }
}
