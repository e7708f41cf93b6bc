// Stand-in for the cloud service's inbox: problem reports, support messages and crash reports
// (POST /v1/relato, read back by «Meus relatos»), crash pings, telemetry, catalogue pendências,
// quote-collection requests and the trial's origin. Everything is kept in memory while the server
// runs; nothing is forwarded anywhere.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace BRABELIX.Nuvem.Stub;

/// <summary>
/// What the program sent: reports (with their protocols, listed back per installation) and the
/// other one-way messages, each kept under its kind.
/// </summary>
public sealed class CaixaDaNuvem
{
    private readonly object _trava = new();
    private readonly List<Relato> _relatos = new();
    private readonly ConcurrentDictionary<string, ConcurrentQueue<JsonNode>> _recebidos = new(StringComparer.Ordinal);
    private int _ultimo;

    /// <summary>A report as kept: its protocol, its state and the request as it came.</summary>
    public sealed record Relato(string Protocolo, string InstallId, string Categoria, string? Chave,
        string RecebidoEm, JsonObject Pedido)
    {
        public string Status { get; init; } = "recebido";
        public JsonArray Respostas { get; } = new();
    }

    /// <summary>The reports received so far (for in-process tests).</summary>
    public IReadOnlyList<Relato> Relatos { get { lock (_trava) return _relatos.ToList(); } }

    /// <summary>The one-way messages of a kind received so far: <c>pendencia</c>, <c>cotacao</c>,
    /// <c>origem</c>, <c>telemetria</c>, <c>crash-ping</c>.</summary>
    public IReadOnlyList<JsonNode> Recebidos(string tipo)
        => _recebidos.TryGetValue(tipo, out var fila) ? fila.ToList() : Array.Empty<JsonNode>();

    public void Mapear(IEndpointRouteBuilder app)
    {
        app.MapPost("/v1/relato", async (HttpRequest r) =>
        {
            var corpo = await PastaDeDados.CorpoAsync(r);
            string Campo(string nome) => corpo?[nome] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
            if (corpo is null || Campo("install_id").Length == 0 || Campo("categoria").Length == 0
                || Campo("descricao").Length == 0)
                return PastaDeDados.Erro(StatusCodes.Status400BadRequest, "pedido-incompleto",
                    "O relato precisa de install_id, categoria e descricao.");
            var chave = Campo("chave");
            Relato relato;
            lock (_trava)
            {
                // The same key is the same intent: it keeps the protocol it already got.
                relato = _relatos.FirstOrDefault(x => chave.Length > 0 && x.Chave == chave && x.InstallId == Campo("install_id"))
                    ?? Registrar(new Relato($"BX-{DateTime.UtcNow:yyyyMMdd}-{++_ultimo:D4}", Campo("install_id"),
                        Campo("categoria"), chave.Length > 0 ? chave : null, PastaDeDados.Agora(), corpo));
            }
            return PastaDeDados.Json(new JsonObject { ["protocolo"] = relato.Protocolo, ["status"] = relato.Status });
        });

        app.MapGet("/v1/relatos", (HttpRequest r) =>
        {
            var id = r.Query["install_id"].ToString();
            var deles = Relatos.Where(x => x.InstallId == id).Select(x => (JsonNode)Status(x)).ToArray();
            return PastaDeDados.Json(new JsonObject { ["relatos"] = new JsonArray(deles) });
        });

        app.MapGet("/v1/relato/{protocolo}", (HttpRequest r, string protocolo) =>
        {
            var id = r.Query["install_id"].ToString();
            var relato = Relatos.FirstOrDefault(x => x.Protocolo == protocolo && (id.Length == 0 || x.InstallId == id));
            return relato is null
                ? PastaDeDados.Erro(StatusCodes.Status404NotFound, "protocolo-desconhecido",
                    $"Nenhum relato com o protocolo {protocolo} desta instalação.")
                : PastaDeDados.Json(Status(relato));
        });

        Guardar(app, "/v1/crash/ping", "crash-ping", StatusCodes.Status204NoContent);
        Guardar(app, "/v1/telemetria", "telemetria", StatusCodes.Status204NoContent);
        Guardar(app, "/v1/pendencia", "pendencia", StatusCodes.Status200OK);
        Guardar(app, "/v1/cotacao/pedir", "cotacao", StatusCodes.Status200OK);
        Guardar(app, "/v1/teste/origem", "origem", StatusCodes.Status204NoContent);
    }

    private Relato Registrar(Relato r)
    {
        _relatos.Add(r);
        return r;
    }

    private static JsonObject Status(Relato r) => new()
    {
        ["protocolo"] = r.Protocolo,
        ["status"] = r.Status,
        ["categoria"] = r.Categoria,
        ["respostas"] = r.Respostas.DeepClone(),
    };

    /// <summary>A POST route whose JSON body is kept under <paramref name="tipo"/>.</summary>
    private void Guardar(IEndpointRouteBuilder app, string rota, string tipo, int status)
        => app.MapPost(rota, async (HttpRequest r) =>
        {
            var corpo = await PastaDeDados.CorpoAsync(r);
            if (corpo is null)
                return PastaDeDados.Erro(StatusCodes.Status400BadRequest, "corpo-ilegivel", "O corpo não é JSON.");
            _recebidos.GetOrAdd(tipo, _ => new ConcurrentQueue<JsonNode>()).Enqueue(corpo);
            return status == StatusCodes.Status204NoContent
                ? Results.NoContent()
                : PastaDeDados.Json(new JsonObject { ["ok"] = true }, status);
        });
}
