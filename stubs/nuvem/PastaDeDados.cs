// Stand-in for the cloud service's own storage: the data folder given with --dados holds, as JSON
// files, what the real service would have collected (institutions, catalogues, quotes, series,
// labels, notices). Files are read on every request, so editing them while the server runs takes
// effect at once. `//` comments are allowed in them and never reach the program.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BRABELIX.Nuvem.Stub;

/// <summary>
/// Reads the JSON files of the data folder and writes the answers.
/// </summary>
public sealed partial class PastaDeDados
{
    private static readonly JsonDocumentOptions Leitura = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions Saida = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public PastaDeDados(string caminho)
    {
        Caminho = Path.GetFullPath(caminho);
        if (!Directory.Exists(Caminho))
            throw new DirectoryNotFoundException($"a pasta de dados «{Caminho}» não existe");
    }

    /// <summary>The absolute path of the data folder.</summary>
    public string Caminho { get; }

    /// <summary>The parsed file at <paramref name="relativo"/>, or <c>null</c> when it is absent.</summary>
    public JsonNode? Ler(string relativo)
    {
        var arquivo = Path.Combine(Caminho, relativo);
        if (!File.Exists(arquivo)) return null;
        return JsonNode.Parse(File.ReadAllText(arquivo), documentOptions: Leitura);
    }

    /// <summary>The files of a sub-folder, in name order, each parsed.</summary>
    public IEnumerable<(string Nome, JsonNode? Conteudo)> LerTodos(string subpasta)
    {
        var pasta = Path.Combine(Caminho, subpasta);
        if (!Directory.Exists(pasta)) yield break;
        foreach (var arquivo in Directory.GetFiles(pasta, "*.json").OrderBy(a => a, StringComparer.Ordinal))
            yield return (Path.GetFileNameWithoutExtension(arquivo),
                JsonNode.Parse(File.ReadAllText(arquivo), documentOptions: Leitura));
    }

    /// <summary>A name taken from the URL that may become a file name: lower-case letters, digits and dashes.</summary>
    public static bool NomeSeguro(string nome) => NomeDeArquivo().IsMatch(nome);

    [GeneratedRegex("^[a-z0-9][a-z0-9-]*$")]
    private static partial Regex NomeDeArquivo();

    /// <summary>A JSON answer with the given status.</summary>
    public static IResult Json(JsonNode? corpo, int status = StatusCodes.Status200OK)
        => Results.Text(corpo?.ToJsonString(Saida) ?? "null", "application/json; charset=utf-8",
            System.Text.Encoding.UTF8, status);

    /// <summary>The error envelope the clients read: <c>razao</c> and <c>mensagem</c>.</summary>
    public static IResult Erro(int status, string razao, string mensagem)
        => Json(new JsonObject { ["razao"] = razao, ["mensagem"] = mensagem }, status);

    /// <summary>A file served as it is, or 404 when the data folder lacks it.</summary>
    public IResult Servir(string relativo)
        => Ler(relativo) is { } conteudo
            ? Json(conteudo)
            : Erro(StatusCodes.Status404NotFound, "sem-dados",
                $"a pasta de dados do servidor de teste não tem {relativo}");

    /// <summary>The request body as JSON, or <c>null</c> when it is empty or not JSON.</summary>
    public static async Task<JsonObject?> CorpoAsync(HttpRequest pedido)
    {
        try { return await JsonNode.ParseAsync(pedido.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>The current instant as the service writes it (UTC, ISO 8601).</summary>
    public static string Agora() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A copy of a node, so the data read from a file can be changed or moved freely.</summary>
    public static JsonNode? Copia(JsonNode? n) => n?.DeepClone();
}
