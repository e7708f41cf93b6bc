using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRABELIX.App.Services;

/// <summary>Um item do catálogo como o robô o devolve.</summary>
/// <param name="Chave">A chave do registro no robô.</param>
/// <param name="Classe">A classe do ramo.</param>
/// <param name="Tipo">O tipo do ramo.</param>
/// <param name="Segmento">O segmento do ramo.</param>
/// <param name="Setor">O setor do ramo.</param>
/// <param name="Nome">O nome do ramo.</param>
/// <param name="Cnpj">O CNPJ associado ao item.</param>
public sealed record CatalogoItemDto(
    [property: JsonPropertyName("chave")]    string Chave,
    [property: JsonPropertyName("classe")]   string Classe,
    [property: JsonPropertyName("tipo")]     string Tipo,
    [property: JsonPropertyName("segmento")] string Segmento,
    [property: JsonPropertyName("setor")]    string Setor,
    [property: JsonPropertyName("nome")]     string Nome,
    [property: JsonPropertyName("cnpj")]     string Cnpj);

/// <summary>O bloco de catálogo que o robô publica.</summary>
public sealed record CatalogoBlocoDto(
    [property: JsonPropertyName("catalogo")]  string Catalogo,
    [property: JsonPropertyName("data")]      string Data,
    [property: JsonPropertyName("extraidoEm")]string ExtraidoEm,
    [property: JsonPropertyName("fonte")]     string Fonte,
    [property: JsonPropertyName("itens")]     IReadOnlyList<CatalogoItemDto> Itens,
    [property: JsonPropertyName("descartados")]int Descartados);

/// <summary>Um fundo como o robô o devolve.</summary>
/// <param name="Cnpj">O CNPJ do fundo.</param>
/// <param name="Subclasse">A subclasse do fundo.</param>
/// <param name="Nivel">O nível dentro da subclasse.</param>
/// <param name="Nome">O nome do fundo.</param>
/// <param name="Situacao">A situação do fundo no cadastro.</param>
/// <param name="Classificacao">A classificação do fundo.</param>
/// <param name="TribLongoPrazo">O tratamento fiscal de longo prazo.</param>
/// <param name="VigenciaFim">Até quando vigem essa classificação e esse
/// tratamento.</param>
/// <param name="SubclasseNome">O nome da subclasse.</param>
public sealed record CatalogoFundoItemDto(
    [property: JsonPropertyName("cnpj")]           string Cnpj,
    [property: JsonPropertyName("subclasse")]      string Subclasse,
    [property: JsonPropertyName("nivel")]          string Nivel,
    [property: JsonPropertyName("nome")]           string Nome,
    [property: JsonPropertyName("situacao")]       string Situacao,
    [property: JsonPropertyName("classificacao")]  string Classificacao,
    [property: JsonPropertyName("tribLongoPrazo")] string TribLongoPrazo,
    [property: JsonPropertyName("vigenciaFim")]    string VigenciaFim,
    [property: JsonPropertyName("subclasseNome")]  string SubclasseNome);

/// <summary>O bloco de fundos que o robô publica.</summary>
/// <param name="Excedeu">Devolvido <c>true</c> quando havia registros além do
/// teto.</param>
/// <param name="Teto">O limite que valeu na publicação.</param>
public sealed record CatalogoFundosBlocoDto(
    [property: JsonPropertyName("catalogo")]   string Catalogo,
    [property: JsonPropertyName("data")]       string Data,
    [property: JsonPropertyName("extraidoEm")] string ExtraidoEm,
    [property: JsonPropertyName("itens")]      IReadOnlyList<CatalogoFundoItemDto> Itens,
    [property: JsonPropertyName("excedeu")]    bool Excedeu,
    [property: JsonPropertyName("teto")]       int Teto);

/// <summary>Ponta HTTP do modo nuvem — lê os blocos de catálogo e de
/// fundos que o robô publica e nada mais.</summary>
public sealed class HttpCatalogoFonte : ICatalogoFonte, ICatalogoFundosFonte
{
    /// <summary>
    /// The HttpClient is supplied by the caller and not disposed here; its lifetime belongs to
    /// whoever created it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    /// <summary>
    /// Case-insensitive matching lets fields bind even if the service changes the casing of the
    /// names given in JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public HttpCatalogoFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    public async Task<CatalogoBlocoDto> ObterAsync(
        string catalogo, CancellationToken ct = default)
    {
        // The check runs on each call, not in the constructor, so the client can be built without
        // an address and fail only when a catalogue is actually requested, leaving stored data
        // untouched.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada: defina a variável de ambiente " +
                "`BRABELIX_NUVEM_URL` com o endereço do serviço. O catálogo que já está " +
                "na base continua valendo — a semente é o piso, e ela nasce dentro do " +
                "BRABELIX.");

        // The catalogue name is appended as given, without escaping, so it must already be a valid
        // path segment.
        var resp = await _http.GetAsync(_baseUrl + "/v1/catalogo/" + catalogo, ct);
        // Any non-success status throws HttpRequestException before the body is read, so an error
        // page is never parsed as a catalogue.
        resp.EnsureSuccessStatusCode();
        // ReadFromJsonAsync yields null when the body is the JSON literal null; that is turned
        // into an exception so callers never receive a null block and never overwrite stored data
        // with nothing.
        return await resp.Content.ReadFromJsonAsync<CatalogoBlocoDto>(Json, ct)
               ?? throw new InvalidOperationException(
                   "O robô respondeu um bloco vazio para o catálogo — nada foi alterado.");
    }

    public async Task<CatalogoFundosBlocoDto> ObterFundosAsync(
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada: defina a variável de ambiente " +
                "`BRABELIX_NUVEM_URL` com o endereço do serviço. O catálogo de fundos que " +
                "já está na base continua valendo.");

        // A rota vem do BRABELIX.Vocabulario — não é montada aqui.
        var rota = BRABELIX.Vocabulario.CatalogosDoRobo.Por("fundos").Rota;
        // The route returned by the vocabulary must begin with "/", since the base address has had
        // its trailing slash removed.
        var resp = await _http.GetAsync(_baseUrl + rota, ct);
        resp.EnsureSuccessStatusCode();
        // Same rule as the other catalogue: a null body throws instead of returning, so nothing
        // stored is replaced.
        return await resp.Content.ReadFromJsonAsync<CatalogoFundosBlocoDto>(Json, ct)
               ?? throw new InvalidOperationException(
                   "O robô respondeu um bloco vazio para o catálogo de fundos — nada foi alterado.");
    }
}
