using System.Net.Http.Json;
using System.Text.Json;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>De onde vêm as séries de índices (IPCA e os grupos dele) que o robô publica.</summary>
public interface ISerieFonte
{
    Task<BlocoDeSeries> ObterIndicesAsync(CancellationToken ct = default);
}

/// <summary><c>GET /v1/serie/indices</c>: o bloco dos índices, dos grupos e da árvore do IPCA.</summary>
public sealed class HttpSerieFonte : ISerieFonte
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpSerieFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<BlocoDeSeries> ObterIndicesAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync(_baseUrl + "/v1/serie/indices", ct);
        resp.EnsureSuccessStatusCode();
        var bloco = await resp.Content.ReadFromJsonAsync<BlocoDeSeries>(Json, ct);
        return bloco is null
            ? new BlocoDeSeries("", [], [])
            : bloco with { Indices = bloco.Indices ?? [], Grupos = bloco.Grupos ?? [] };
    }
}

/// <summary>
/// «Atualizar séries»: traz o bloco dos índices da nuvem e o funde na base
/// (<see cref="FusaoSerieIndiceService"/>). Sem resposta, o laudo volta com a data «—».
/// </summary>
public sealed class AtualizadorDeSerieService
{
    private readonly SqliteConnection _conn;
    private readonly ISerieFonte _fonte;

    public AtualizadorDeSerieService(SqliteConnection conn, ISerieFonte fonte)
    {
        _conn = conn;
        _fonte = fonte;
    }

    public async Task<LaudoDaFusaoDeSeries> AtualizarIndicesAsync(string agoraIso, CancellationToken ct = default)
    {
        BlocoDeSeries bloco;
        try
        {
            bloco = await _fonte.ObterIndicesAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return LaudoDaFusaoDeSeries.Nada("—");
        }
        return new FusaoSerieIndiceService(_conn).Fundir(bloco, agoraIso);
    }
}
