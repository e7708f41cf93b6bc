using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// O que está entre a tela e a verificação da licença, dito em uma palavra
/// em vez de "timeout". "Não achei o servidor" e "cheguei, mas dou voltas" são
/// casos diferentes — e a resposta a cada um é uma frase diferente.
/// </summary>
public sealed record Diagnostico(VereditoDeRede Veredito, string Detalhe);

/// <summary>
/// Um teste da rede antes do portão: cinco segundos em vez de timeout.
///
/// Os probes são <c>Func</c>s, não objetos: a classificação pode ser testada
/// com rede de mentira, sem precisar tirar o cabo da própria máquina para provar que
/// a tela diz "sem rede".
///
/// Corpo inesperado numa resposta 200 é <b>portal cativo</b>, não URL errada —
/// o wi-fi de hotel devolve 200 para tudo.
/// </summary>
public sealed class DiagnosticoDeConexao
{
    private readonly System.Func<string, System.Threading.Tasks.Task<bool>> _resolveDns;
    private readonly System.Func<string, int, System.Threading.Tasks.Task<bool>> _abreTcp;
    private readonly System.Func<string, System.Threading.Tasks.Task<(int status, string corpo)?>> _getVersao;
    private readonly System.Uri _base;

    public DiagnosticoDeConexao(
        string baseUrl,
        System.Func<string, System.Threading.Tasks.Task<bool>>? resolveDns = null,
        System.Func<string, int, System.Threading.Tasks.Task<bool>>? abreTcp = null,
        System.Func<string, System.Threading.Tasks.Task<(int status, string corpo)?>>? getVersao = null)
    {
        _base = new System.Uri(baseUrl);
        // Null probes fall back to the real network calls, so tests can inject fakes for any
        // subset.
        _resolveDns = resolveDns ?? ResolveDnsReal;
        _abreTcp = abreTcp ?? AbreTcpReal;
        _getVersao = getVersao ?? GetVersaoReal;
    }

    /// <summary>DNS → TCP → HTTP, na ordem, parando na primeira palavra.</summary>
    public async System.Threading.Tasks.Task<Diagnostico> MedirAsync()
    {
        bool resolve;
        // A throwing probe counts as a failure, so every step ends in a verdict rather than an
        // exception.
        try { resolve = await _resolveDns(_base.Host); }
        catch { resolve = false; }
        if (!resolve)
            return new Diagnostico(VereditoDeRede.SemRede,
                $"o nome {_base.Host} não resolveu");

        bool conecta;
        try { conecta = await _abreTcp(_base.Host, _base.Port); }
        catch { conecta = false; }
        if (!conecta)
            return new Diagnostico(VereditoDeRede.ServidorFora,
                $"resolveu, mas não conecta em {_base.Host}:{_base.Port}");

        (int status, string corpo)? resp;
        // The path is absolute, so it replaces any path already in the base URL.
        try { resp = await _getVersao(new System.Uri(_base, "/v1/versao").ToString()); }
        catch { resp = null; }

        if (resp is null)
            return new Diagnostico(VereditoDeRede.ServidorFora,
                "conectou, mas /v1/versao não respondeu");

        // A known body wins whatever the status, so a recognised JSON with a non-200 code still
        // counts as alive.
        if (EhAVersaoConhecida(resp.Value.corpo))
            return new Diagnostico(VereditoDeRede.ServidorVivo,
                $"/v1/versao OK ({resp.Value.status})");

        // 200 com corpo que não é o nosso: portal cativo, antes de qualquer outra hipótese.
        return resp.Value.status == 200
            ? new Diagnostico(VereditoDeRede.PortalCativo,
                "200 com corpo que não é o nosso (portal cativo?)")
            : new Diagnostico(VereditoDeRede.ServidorFora,
                $"/v1/versao respondeu {resp.Value.status} sem o JSON esperado");
    }

    /// <summary>
    /// Confere se o corpo é o JSON de versão do servidor: <c>versao_atual</c> e um <c>commit</c> de ao menos sete caracteres.
    /// </summary>
    public static bool EhAVersaoConhecida(string? corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo)) return false;
        try
        {
            // Malformed JSON throws here and falls into the catch, returning false.
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            return raiz.ValueKind == JsonValueKind.Object
                && raiz.TryGetProperty("versao_atual", out var ver)
                && ver.ValueKind == JsonValueKind.String
                && raiz.TryGetProperty("commit", out var cm)
                && cm.ValueKind == JsonValueKind.String
                && cm.GetString()!.Length >= 7;
        }
        catch { return false; }
    }

    private static async System.Threading.Tasks.Task<bool> ResolveDnsReal(string host)
    {
        var addrs = await Dns.GetHostAddressesAsync(host);
        return addrs.Length > 0;
    }

    private static async System.Threading.Tasks.Task<bool> AbreTcpReal(string host, int port)
    {
        using var tcp = new TcpClient();
        var t = tcp.ConnectAsync(host, port);
        // The 5-second race leaves the connect task running; disposing the client at the end of
        // the method ends it.
        return await System.Threading.Tasks.Task.WhenAny(t, System.Threading.Tasks.Task.Delay(5000)) == t
            && tcp.Connected;
    }

    private static async System.Threading.Tasks.Task<(int status, string corpo)?> GetVersaoReal(string url)
    {
        using var http = ClienteHttp.Novo(ClienteHttp.Curto);
        using var r = await http.GetAsync(url);
        var status = (int)r.StatusCode;
        var corpo = await r.Content.ReadAsStringAsync();
        return (status, corpo);
    }

    /// <summary>A frase que a tela diz, conforme o veredito.</summary>
    public static string Mensagem(VereditoDeRede v)
    {
        return v switch
        {
            VereditoDeRede.ServidorVivo =>
                "Conectado ao BRABELIX.",
            VereditoDeRede.SemRede =>
                "Você está sem conexão com a internet. Assim que a rede voltar, a licença é verificada sozinha.",
            VereditoDeRede.PortalCativo =>
                "Esta rede pede login antes de liberar a internet (wi-fi de hotel/aeroporto). Abra o navegador, conclua o login e volte.",
            _ =>
                "Nossos servidores estão em manutenção. Seu acesso não será interrompido — a verificação acontece sozinha quando voltarem.",
        };
    }
}
