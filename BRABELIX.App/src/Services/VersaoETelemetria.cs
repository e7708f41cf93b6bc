using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace BRABELIX.App.Services;

/// <summary><c>GET /v1/versao</c>: a versão atual do programa e a mínima ainda suportada.</summary>
public sealed class HttpVersaoFonte
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpVersaoFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>A versão que a nuvem anuncia; sem resposta ou sem o JSON da versão, levanta.</summary>
    public VersaoInfo Obter()
    {
        using var resp = _http.Send(new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/v1/versao"));
        resp.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(resp.Content.ReadAsStream());
        var atual = json?["versao_atual"]?.GetValue<string>()
                    ?? throw new InvalidOperationException("A nuvem respondeu sem a versão atual.");
        return new VersaoInfo(atual, json?["minima_suportada"]?.GetValue<string>());
    }
}

/// <summary>
/// <c>POST /v1/telemetria</c>: o uso do mês (<see cref="UsoDeFuncoes.PayloadProposto"/>), só com
/// o consentimento dado na tela de privacidade.
/// </summary>
public sealed class HttpTelemetriaEnvio
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpTelemetriaEnvio(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>Envia o uso do período; <c>true</c> quando a nuvem recebeu.</summary>
    public bool Enviar(string installId, string versao, string payload)
    {
        try
        {
            var corpo = new JsonObject
            {
                ["install_id"] = installId,
                ["versao"] = versao,
                ["uso"] = JsonNode.Parse(payload),
            };
            using var resp = _http.Send(new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/telemetria")
            {
                Content = JsonContent.Create(corpo),
            });
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
