/*
 * Fetches the signed fiscal-parameters envelope over HTTP and returns its payload and signature
 * unverified, throwing when no address is configured, the status fails or either field is missing.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// Lê a série fiscal do endpoint da nuvem que serve o envelope assinado
/// (/v1/parametros-fiscais/snapshot).
/// </summary>
public sealed class HttpParametrosFonte(HttpClient http, string baseUrl) : IParametrosFonte
{
    /// <summary>
    /// Trimming trailing slashes keeps the appended path from doubling a slash; a null address
    /// becomes empty and is rejected on every call.
    /// </summary>
    private readonly string _base = (baseUrl ?? "").TrimEnd('/');

    public async Task<EnvelopeParametros> ObterAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_base))
            throw new InvalidOperationException("o endereço da nuvem não está configurado (EnderecoDaNuvem) — nada foi buscado.");
        using var resp = await http.GetAsync($"{_base}/v1/parametros-fiscais/snapshot", ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var p = doc.RootElement.TryGetProperty("payload", out var pe) ? pe.GetString() : null;
        var a = doc.RootElement.TryGetProperty("assinatura", out var ae) ? ae.GetString() : null;
        // A field present as JSON null is rejected like a missing one.
        if (p is null || a is null) throw new InvalidOperationException(
            "o servidor respondeu sem conteúdo ou sem assinatura — as tabelas dele foram ignoradas.");
        return new EnvelopeParametros(p, a);
    }
}
