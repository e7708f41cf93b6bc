using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>Quem leva um relato (problema, mensagem ao suporte, falha) à nuvem e devolve o protocolo.</summary>
public interface IRelatoEnvio
{
    /// <summary>Envia e devolve o protocolo; sem resposta da nuvem, levanta.</summary>
    string Enviar(RelatoPedido pedido);
}

/// <summary>Onde se consulta o andamento de um relato, pelo protocolo.</summary>
public interface IMeusRelatosFonte
{
    /// <summary>O status e as respostas do suporte; <c>null</c> quando a nuvem não conhece o protocolo.</summary>
    RelatoStatus? Status(string protocolo);
}

/// <summary>O aviso curto de que uma falha (pela assinatura dela) aconteceu de novo.</summary>
public interface ICrashPing
{
    void Ping(string assinatura);
}

/// <summary><c>POST /v1/relato</c>: o relato vai com o id da instalação; volta o protocolo.</summary>
public sealed class HttpRelatoEnvio : IRelatoEnvio
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpRelatoEnvio(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>O envio com o cliente HTTP padrão do programa.</summary>
    public static HttpRelatoEnvio Novo(string baseUrl) => new(ClienteHttp.Novo(), baseUrl);

    public string Enviar(RelatoPedido pedido)
    {
        var corpo = new
        {
            install_id = pedido.InstallId,
            categoria = pedido.Categoria,
            descricao = pedido.Descricao,
            assinatura_id = pedido.AssinaturaId,
            email = pedido.Email,
            contexto = pedido.Contexto,
            versao = pedido.Versao,
            tela = pedido.Tela,
            chave = pedido.Chave,
        };
        using var resp = _http.Send(new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/relato")
        {
            Content = JsonContent.Create(corpo),
        });
        resp.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(resp.Content.ReadAsStream());
        return json?["protocolo"]?.GetValue<string>() is { Length: > 0 } protocolo
            ? protocolo
            : throw new InvalidOperationException("A nuvem recebeu o relato mas não devolveu o protocolo.");
    }
}

/// <summary><c>GET /v1/relato/{protocolo}</c>, com o id da instalação e a prova dela.</summary>
public sealed class HttpMeusRelatosFonte : IMeusRelatosFonte
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<string>? _installId;
    private readonly Func<string?>? _prova;

    public HttpMeusRelatosFonte(HttpClient http, string baseUrl, Func<string>? installId, Func<string?>? prova)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
        _installId = installId;
        _prova = prova;
    }

    public RelatoStatus? Status(string protocolo)
    {
        var url = $"{_baseUrl}/v1/relato/{Uri.EscapeDataString(protocolo)}";
        if (_installId?.Invoke() is { Length: > 0 } id) url += "?install_id=" + Uri.EscapeDataString(id);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (_prova?.Invoke() is { Length: > 0 } prova)
            req.Headers.TryAddWithoutValidation(HttpClienteDeOpenFinance.CabecalhoDaProva, prova);
        using var resp = _http.Send(req);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<RelatoStatus>(resp.Content.ReadAsStream(), Json);
    }
}

/// <summary><c>POST /v1/crash/ping</c>: só a assinatura da falha.</summary>
public sealed class HttpCrashPing : ICrashPing
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpCrashPing(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public void Ping(string assinatura)
    {
        using var resp = _http.Send(new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/crash/ping")
        {
            Content = JsonContent.Create(new { assinatura_id = assinatura }),
        });
        resp.EnsureSuccessStatusCode();
    }
}
