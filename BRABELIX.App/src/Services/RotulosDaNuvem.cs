using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Um rótulo de classificação publicado pela nuvem para um ticker.</summary>
public sealed record RotuloDto(string Chave, string Rotulo);

/// <summary>O bloco de rótulos que a nuvem publica.</summary>
public sealed record BlocoDeRotulosDto(
    string? TwelveEm,
    string? DebenturesEm,
    IReadOnlyList<RotuloDto> Itens);

/// <summary>Lê <c>baseUrl</c> + <see cref="Rota"/>.</summary>
public sealed class HttpRotulosFonte : IRotulosFonte
{
    public const string Rota = "/v1/rotulos";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpRotulosFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        // A null URL becomes empty, so ObterAsync throws instead of calling a relative path.
        // Trimming the trailing '/' keeps "host/" + Rota from producing a double slash.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    public async Task<BlocoDeRotulosDto> ObterAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException(
                "A URL da nuvem não está configurada — os rótulos que já estão na base continuam valendo.");

        var resp = await _http.GetAsync(_baseUrl + Rota, ct);
        resp.EnsureSuccessStatusCode();
        // A body that deserializes to null (the literal "null") becomes an empty block, which
        // AtualizarAsync reports as "not yet published".
        return await resp.Content.ReadFromJsonAsync<BlocoDeRotulosDto>(Json, ct)
               ??
               new BlocoDeRotulosDto(null, null, Array.Empty<RotuloDto>());
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>Consome os rótulos que o robô publica na nuvem e os guarda em <c>rotulo_publico</c>.</summary>
public sealed class RotulosDoRobo
{
    public const string Serie = "rotulos_publicos";

    private readonly SqliteConnection _conn;

    public const string DebentureIncentivada = "debenture-incentivada";

    public RotulosDoRobo(SqliteConnection conn)
    {
        _conn = conn;
    }

    /// <summary>Substitui os rótulos guardados pelos que a fonte publica e carimba a série de
    /// sincronização.</summary>
    public async Task<string> AtualizarAsync(
        IRotulosFonte fonte,
        string agoraIso,
        CancellationToken ct = default)
    {
        BlocoDeRotulosDto b = await fonte.ObterAsync(ct);
        // An empty list returns before the transaction, so the stored labels and the sync stamp
        // stay as they were.
        if (b.Itens.Count == 0)
            return "o robô ainda não publicou os rótulos de classificação";
        // Limpando e escrevendo em transação: uma queda no meio não pode deixar a tabela
        // pela metade.
        using (var tx = _conn.BeginTransaction())
        {
            _conn.Execute("DELETE FROM rotulo_publico", transaction: tx);
            // Keys are stored trimmed and uppercased, the same form Classe and IncentivadasCitadas
            // query with. Where two items collide on chave, the later one replaces the earlier.
            foreach (var rot in b.Itens)
                _conn.Execute(
                    @"INSERT OR REPLACE INTO rotulo_publico(chave, rotulo)
                  VALUES(@Chave, @Rotulo)",
                    new
                    {
                        Chave = rot.Chave.Trim().ToUpperInvariant(),
                        rot.Rotulo,
                    },
                    tx);
            tx.Commit();
        }
        // Runs only after the commit. The date comes from TwelveEm, then DebenturesEm, then the
        // current time, cut to its first 10 characters: "YYYY-MM-DDThh:mm:ss" becomes
        // "YYYY-MM-DD". A value shorter than 10 characters throws.
        new SincronizacaoService(_conn).Carimbar(Serie, (b.TwelveEm ?? b.DebenturesEm ?? agoraIso)[..10], agoraIso);
        return Plural.De(b.Itens.Count,
            "rótulo de classificação conferido",
            "rótulos de classificação conferidos") ?? "";
    }

    /// <summary>A classe publicada para o ticker; a debênture incentivada não conta como classe.</summary>
    public string? Classe(string? ticker)
    {
        if (string.IsNullOrWhiteSpace(ticker)) return null;
        try
        {
            return _conn.QuerySingleOrDefault<string>(
                "SELECT rotulo FROM rotulo_publico WHERE chave=@t AND rotulo <> @d",
                new { t = ticker.Trim().ToUpperInvariant(), d = DebentureIncentivada });
        }
        catch (SqliteException)
        {
            // A missing table or other SQLite error is treated as "no class".
            return null;
        }
    }

    /// <summary>Os códigos citados no texto que estão rotulados como debênture incentivada.</summary>
    public IReadOnlyList<string> IncentivadasCitadas(string? texto)
    {
        // Text is uppercased first so "abcd12" also matches. The word boundaries reject "ABCD123"
        // and "XABCD12". Distinct keeps the IN list free of repeats.
        var codigos = Regex.Matches((texto ?? "").ToUpperInvariant(), @"\b[A-Z]{4}\d{2}\b")
                           .Select(m => m.Value)
                           .Distinct()
                           .ToArray();
        // Returning early avoids sending an empty IN list to the query.
        if (codigos.Length == 0) return Array.Empty<string>();

        try
        {
            // Dapper expands the codigos array into the IN list. The returned codes are in
            // database order, not text order.
            return _conn.Query<string>(
                    "SELECT chave FROM rotulo_publico WHERE rotulo=@d AND chave IN @codigos",
                    new { d = DebentureIncentivada, codigos })
                .ToList();
        }
        catch (SqliteException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>As classes de rótulo que o aplicativo reconhece.</summary>
    public static readonly IReadOnlySet<string> ClassesDoApp =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "acao", "fii", "etf", "bdr"
        };

    /// <summary>O rótulo em português, para o meio de frase.</summary>
    public static string Dito(string rotulo) => rotulo switch
    {
        "acao" => "ação",
        "fii" => "FII",
        "etf" => "ETF",
        "bdr" => "BDR",
        "unit" => "unit (certificado de ações)",
        "fundo-fechado" => "fundo fechado (Fiagro, FI-Infra ou FIP)",
        "fundo" => "fundo",
        "bonus" => "bônus de subscrição",
        _ => rotulo
    };
}
