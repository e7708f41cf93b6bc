// Stand-in for the cloud service's Open Finance layer (/v1/of/*, read by HttpClienteDeOpenFinance)
// and for the aggregator's connection page it links to. The institutions are the files of
// <dados>/openfinance/instituicoes/; what each one returns (accounts, transactions, invoices,
// investments, loans, identity) is what its file holds. The connections an installation makes
// through /v1/of/conectar are kept in memory while the server runs.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace BRABELIX.Nuvem.Stub;

/// <summary>
/// The Open Finance routes: quota, consent, connect, the connections of an installation, and the
/// data of each connection in the aggregator's envelope (<c>results</c>, <c>page</c>,
/// <c>totalPages</c>).
/// </summary>
public sealed class OpenFinanceDaNuvem
{
    /// <summary>The header that carries the installation's proof when there is no licence.</summary>
    public const string CabecalhoDaProva = "X-BRABELIX-Prova-Instalacao";

    private readonly PastaDeDados _dados;
    private readonly ConcurrentDictionary<string, Instalacao> _instalacoes = new(StringComparer.Ordinal);

    public OpenFinanceDaNuvem(PastaDeDados dados) => _dados = dados;

    /// <summary>One connection made by an installation.</summary>
    public sealed record Conexao(string ItemId, string Instituicao, JsonObject Dados, string CriadoEm)
    {
        public string AtualizadoEm { get; set; } = CriadoEm;
    }

    private sealed class Instalacao
    {
        public string? ConsentimentoVersao;
        public string? ConsentimentoHash;
        public readonly List<Conexao> Itens = new();
        public readonly List<JsonObject> Tentativas = new();
    }

    /// <summary>The connections an installation holds now (for in-process tests).</summary>
    public IReadOnlyList<Conexao> ConexoesDe(string installId)
    {
        if (!_instalacoes.TryGetValue(installId, out var i)) return Array.Empty<Conexao>();
        lock (i) return i.Itens.ToList();
    }

    public void Mapear(IEndpointRouteBuilder app)
    {
        app.MapGet("/v1/of/limite", (HttpRequest r) => ComInstalacao(r, null, (id, inst) =>
        {
            var limite = Limite();
            return PastaDeDados.Json(new JsonObject
            {
                ["conexoes_contratadas"] = Contratadas(limite),
                ["conexoes_em_uso"] = inst.Itens.Count,
                ["suspensas"] = 0,
                ["fase"] = PastaDeDados.Copia(limite?["fase"]),
                ["consentimento"] = inst.ConsentimentoVersao is not null,
                ["consentimento_versao"] = inst.ConsentimentoVersao,
                ["revogadas_por_licenca"] = 0,
                ["revogada_em"] = null,
            });
        }));

        app.MapPost("/v1/of/consentimento", async (HttpRequest r) =>
        {
            var corpo = await PastaDeDados.CorpoAsync(r);
            return ComInstalacao(r, corpo, (id, inst) =>
            {
                RegistrarConsentimento(inst, corpo);
                return PastaDeDados.Json(new JsonObject { ["ok"] = true });
            });
        });

        app.MapPost("/v1/of/conectar", async (HttpRequest r) =>
        {
            var corpo = await PastaDeDados.CorpoAsync(r);
            return ComInstalacao(r, corpo, (id, inst) => Conectar(r, inst, corpo!));
        });

        // Carrying trial connections over to a licence needs a licence, and this server knows none.
        app.MapMethods("/v1/of/herdar", ["GET", "POST"], () =>
            PastaDeDados.Erro(StatusCodes.Status401Unauthorized, "licenca-invalida",
                "O servidor de teste não reconhece licenças: não há conexões para levar."));

        app.MapGet("/v1/of/itens/ids", (HttpRequest r) => ComInstalacao(r, null, (id, inst) =>
            PastaDeDados.Json(new JsonObject
            {
                ["itens"] = new JsonArray(inst.Itens.Select(c => (JsonNode)new JsonObject
                {
                    ["item_id"] = c.ItemId,
                    ["conector"] = PastaDeDados.Copia(c.Dados["conector"]),
                    ["criado_em"] = c.CriadoEm,
                    ["suspenso_em"] = null,
                }).ToArray()),
                ["tentativas"] = new JsonArray(inst.Tentativas.Select(t => PastaDeDados.Copia(t)).ToArray()),
            })));

        app.MapGet("/v1/of/itens", (HttpRequest r) => ComInstalacao(r, null, (id, inst) =>
        {
            var limite = Limite();
            var itens = new JsonArray();
            foreach (var c in inst.Itens)
            {
                // The institution's own "conexao" block gives the connector and the state fields.
                var item = (JsonObject)c.Dados.DeepClone();
                item["item_id"] = c.ItemId;
                item["criado_em"] = c.CriadoEm;
                item["atualizado_em"] = c.AtualizadoEm;
                item["suspenso_em"] = null;
                itens.Add(item);
            }
            return PastaDeDados.Json(new JsonObject
            {
                ["conexoes_contratadas"] = Contratadas(limite),
                ["conexoes_em_uso"] = inst.Itens.Count,
                ["suspensas"] = 0,
                ["fase"] = PastaDeDados.Copia(limite?["fase"]),
                ["itens"] = itens,
            });
        }));

        app.MapDelete("/v1/of/item/{itemId}", (HttpRequest r, string itemId) => ComInstalacao(r, null, (id, inst) =>
        {
            var removidos = inst.Itens.RemoveAll(c => c.ItemId == itemId);
            return removidos > 0
                ? PastaDeDados.Json(new JsonObject { ["ok"] = true })
                : ItemDesconhecido(itemId);
        }));

        app.MapGet("/v1/of/contas", (HttpRequest r) => ComItem(r, (c, inst) =>
            Pagina(Lista(inst, "contas"), 1, int.MaxValue)));

        app.MapGet("/v1/of/transacoes", (HttpRequest r) => ComItem(r, (c, inst) =>
        {
            var q = r.Query;
            string conta = q["conta"].ToString(), de = q["de"].ToString(), ate = q["ate"].ToString(),
                desde = q["criadas_desde"].ToString();
            var linhas = Lista(inst, "transacoes").Where(t =>
                Texto(t, "accountId") == conta
                && (de.Length == 0 || string.CompareOrdinal(Dia(t, "date"), de) >= 0)
                && (ate.Length == 0 || string.CompareOrdinal(Dia(t, "date"), ate) <= 0)
                && (desde.Length == 0 || string.CompareOrdinal(Texto(t, "createdAt"), desde) >= 0));
            return Pagina(linhas, Inteiro(q["page"], 1), Inteiro(q["pageSize"], 500));
        }));

        app.MapGet("/v1/of/faturas", (HttpRequest r) => ComItem(r, (c, inst) =>
            Pagina(Lista(inst, "faturas").Where(f => Texto(f, "accountId") == r.Query["conta"].ToString()),
                1, int.MaxValue)));

        app.MapGet("/v1/of/investimentos", (HttpRequest r) => ComItem(r, (c, inst) =>
            Pagina(Lista(inst, "investimentos"), 1, int.MaxValue)));

        app.MapGet("/v1/of/investimentos/movimentos", (HttpRequest r) => ComItem(r, (c, inst) =>
            Pagina(Lista(inst, "movimentos_de_investimento")
                    .Where(m => Texto(m, "investmentId") == r.Query["investimento"].ToString()),
                Inteiro(r.Query["page"], 1), Inteiro(r.Query["pageSize"], 500))));

        app.MapGet("/v1/of/emprestimos", (HttpRequest r) => ComItem(r, (c, inst) =>
            Pagina(Lista(inst, "emprestimos"), 1, int.MaxValue)));

        app.MapGet("/v1/of/identidade", (HttpRequest r) => ComItem(r, (c, inst) =>
            inst?["identidade"] is JsonObject identidade
                ? PastaDeDados.Json(identidade.DeepClone())
                : PastaDeDados.Erro(StatusCodes.Status404NotFound, "sem-identidade",
                    "A instituição não informou a identidade.")));

        app.MapPost("/v1/of/atualizar", async (HttpRequest r) =>
        {
            var corpo = await PastaDeDados.CorpoAsync(r);
            return ComInstalacao(r, corpo, (id, inst) =>
            {
                var itemId = corpo?["item_id"]?.GetValue<string>() ?? "";
                var c = inst.Itens.FirstOrDefault(x => x.ItemId == itemId);
                if (c is null) return ItemDesconhecido(itemId);
                c.AtualizadoEm = PastaDeDados.Agora();
                return PastaDeDados.Json(new JsonObject { ["ok"] = true });
            });
        });

        // The page the program opens in the browser: the aggregator's widget, already authorised.
        app.MapGet("/of/autorizacao/{itemId}", (string itemId) => Results.Content(
            "<!doctype html><meta charset=\"utf-8\"><title>Open Finance (servidor de teste)</title>" +
            "<p>Autorização concluída no servidor de teste. Pode voltar ao BRABELIX.</p>",
            "text/html; charset=utf-8"));
    }

    /// <summary>
    /// Runs <paramref name="acao"/> for the installation named by <c>install_id</c> (query or body),
    /// under its lock. A licence token is refused (this server knows no licence); without one, the
    /// installation's proof header must be there.
    /// </summary>
    private IResult ComInstalacao(HttpRequest r, JsonObject? corpo, Func<string, Instalacao, IResult> acao)
    {
        if (r.Headers.Authorization.Count > 0)
            return PastaDeDados.Erro(StatusCodes.Status401Unauthorized, "licenca-invalida",
                "O servidor de teste não reconhece licenças.");
        if (string.IsNullOrWhiteSpace(r.Headers[CabecalhoDaProva]))
            return PastaDeDados.Erro(StatusCodes.Status401Unauthorized, "sem-identidade",
                "Falta a prova da instalação.");
        var id = r.Query["install_id"].ToString();
        if (id.Length == 0 && corpo?["install_id"] is JsonValue v && v.TryGetValue<string>(out var doCorpo)) id = doCorpo;
        if (string.IsNullOrWhiteSpace(id))
            return PastaDeDados.Erro(StatusCodes.Status400BadRequest, "sem-install-id", "Falta o install_id.");
        var inst = _instalacoes.GetOrAdd(id, _ => new Instalacao());
        lock (inst) return acao(id, inst);
    }

    /// <summary>Runs <paramref name="acao"/> with the installation's connection named by <c>item</c>
    /// and the institution file behind it.</summary>
    private IResult ComItem(HttpRequest r, Func<Conexao, JsonNode?, IResult> acao)
        => ComInstalacao(r, null, (id, inst) =>
        {
            var itemId = r.Query["item"].ToString();
            var c = inst.Itens.FirstOrDefault(x => x.ItemId == itemId);
            if (c is null) return ItemDesconhecido(itemId);
            return acao(c, _dados.Ler(Path.Combine("openfinance", "instituicoes", c.Instituicao + ".json")));
        });

    private IResult Conectar(HttpRequest r, Instalacao inst, JsonObject corpo)
    {
        RegistrarConsentimento(inst, corpo);
        var agora = PastaDeDados.Agora();
        var itemId = corpo["item_id"] is JsonValue iv && iv.TryGetValue<string>(out var s) ? s : null;
        Conexao? conexao;
        if (itemId is not null)
        {
            // Re-authorising keeps the same connection and its data.
            conexao = inst.Itens.FirstOrDefault(c => c.ItemId == itemId);
            if (conexao is null) return ItemDesconhecido(itemId);
            conexao.AtualizadoEm = agora;
        }
        else
        {
            if (inst.Itens.Count >= Contratadas(Limite()))
                return PastaDeDados.Erro(StatusCodes.Status409Conflict, "limite-de-conexoes",
                    "Todas as conexões contratadas já estão em uso.");
            var conector = corpo["conector_id"] is JsonValue cv && cv.TryGetValue<long>(out var n) ? n : (long?)null;
            var instituicoes = _dados.LerTodos(Path.Combine("openfinance", "instituicoes"))
                .Where(i => i.Conteudo?["conexao"] is JsonObject).ToList();
            // The chosen institution; with none chosen, the first one this installation has not
            // connected yet (or the first one).
            var escolhida = conector is { } alvo
                ? instituicoes.FirstOrDefault(i => i.Conteudo!["conexao"]!["conector_id"]?.GetValue<long>() == alvo)
                : instituicoes.FirstOrDefault(i => inst.Itens.All(c => c.Instituicao != i.Nome));
            if (escolhida.Nome is null && conector is null) escolhida = instituicoes.FirstOrDefault();
            if (escolhida.Nome is null)
                return PastaDeDados.Erro(StatusCodes.Status503ServiceUnavailable, "agregador-indisponivel",
                    "A instituição pedida não está na pasta de dados do servidor de teste.");
            conexao = new Conexao(Guid.NewGuid().ToString(), escolhida.Nome,
                (JsonObject)escolhida.Conteudo!["conexao"]!.DeepClone(), agora);
            inst.Itens.Add(conexao);
        }
        inst.Tentativas.Add(new JsonObject
        {
            ["estado"] = "concluida",
            ["codigo"] = conexao.ItemId,
            ["desde"] = agora,
            ["atualizado_em"] = agora,
        });
        var baseUrl = $"{r.Scheme}://{r.Host}";
        return PastaDeDados.Json(new JsonObject
        {
            ["url"] = $"{baseUrl}/of/autorizacao/{conexao.ItemId}",
            ["item_id"] = conexao.ItemId,
        });
    }

    private static void RegistrarConsentimento(Instalacao inst, JsonObject? corpo)
    {
        if (corpo?["consentimento_versao"] is JsonValue v && v.TryGetValue<string>(out var versao))
        {
            inst.ConsentimentoVersao = versao;
            inst.ConsentimentoHash = corpo["consentimento_hash"]?.ToString();
        }
    }

    /// <summary>What the server grants each installation (<c>openfinance/limite.json</c>).</summary>
    private JsonNode? Limite() => _dados.Ler(Path.Combine("openfinance", "limite.json"));

    private static int Contratadas(JsonNode? limite)
        => limite?["conexoes_contratadas"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

    private static IEnumerable<JsonNode> Lista(JsonNode? instituicao, string nome)
        => instituicao?[nome] is JsonArray a ? a.Where(x => x is not null).Select(x => x!) : [];

    /// <summary>The aggregator's page envelope over <paramref name="linhas"/>.</summary>
    private static IResult Pagina(IEnumerable<JsonNode> linhas, int pagina, int tamanho)
    {
        var todas = linhas.ToList();
        tamanho = Math.Max(1, tamanho);
        pagina = Math.Max(1, pagina);
        var paginas = Math.Max(1, (int)Math.Ceiling(todas.Count / (double)tamanho));
        var desta = todas.Skip((int)Math.Min(int.MaxValue, (long)(pagina - 1) * tamanho)).Take(tamanho);
        return PastaDeDados.Json(new JsonObject
        {
            ["total"] = todas.Count,
            ["totalPages"] = paginas,
            ["page"] = pagina,
            ["results"] = new JsonArray(desta.Select(x => x.DeepClone()).ToArray()),
        });
    }

    private static IResult ItemDesconhecido(string itemId)
        => PastaDeDados.Erro(StatusCodes.Status404NotFound, "item-desconhecido",
            $"A conexão «{itemId}» não é desta instalação.");

    private static string Texto(JsonNode n, string nome)
        => n[nome] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>The day part (<c>yyyy-MM-dd</c>) of a date field.</summary>
    private static string Dia(JsonNode n, string nome)
        => Texto(n, nome) is { Length: >= 10 } s ? s[..10] : "";

    private static int Inteiro(Microsoft.Extensions.Primitives.StringValues v, int padrao)
        => int.TryParse(v.ToString(), out var n) ? n : padrao;
}
