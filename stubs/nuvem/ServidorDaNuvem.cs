// Stand-in for the BRABELIX cloud service as a whole: builds the web server, maps every route the
// program's clients call, and starts it either from the command line (Program.cs) or inside a test
// process (IniciarAsync). Market data (catalogues, quotes, series, labels, notices) comes from the
// data folder; licence routes always refuse; subscription and billing answer unpaid.
using System.Text.Json.Nodes;

namespace BRABELIX.Nuvem.Stub;

/// <summary>
/// The cloud stand-in: <see cref="Criar"/> for the command line, <see cref="IniciarAsync"/> for a
/// test that needs the server running in its own process.
/// </summary>
public sealed class ServidorDaNuvem : IAsyncDisposable
{
    /// <summary>How many rows one dated block may carry; over it, the block is refused whole
    /// (<c>excedeu</c>), as the real service does.</summary>
    public const int TetoDoBloco = 5000;

    private readonly WebApplication _app;

    private ServidorDaNuvem(WebApplication app, string url, PastaDeDados dados, OpenFinanceDaNuvem of, CaixaDaNuvem caixa)
    {
        _app = app;
        Url = url;
        Dados = dados;
        OpenFinance = of;
        Caixa = caixa;
    }

    /// <summary>The address the server listens on (the value for <c>BRABELIX_NUVEM_URL</c>).</summary>
    public string Url { get; }

    /// <summary>The data folder it serves.</summary>
    public PastaDeDados Dados { get; }

    /// <summary>The Open Finance connections made so far.</summary>
    public OpenFinanceDaNuvem OpenFinance { get; }

    /// <summary>The reports and messages received so far.</summary>
    public CaixaDaNuvem Caixa { get; }

    /// <summary>
    /// Starts the server in this process on <paramref name="url"/> (port 0 picks a free one) over
    /// <paramref name="pastaDeDados"/>; dispose it to stop.
    /// </summary>
    public static async Task<ServidorDaNuvem> IniciarAsync(string pastaDeDados, string url = "http://127.0.0.1:0")
    {
        var app = Criar(["--urls", url, "--dados", pastaDeDados, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        var real = app.Urls.First();
        return new ServidorDaNuvem(app, real, app.Services.GetRequiredService<PastaDeDados>(),
            app.Services.GetRequiredService<OpenFinanceDaNuvem>(), app.Services.GetRequiredService<CaixaDaNuvem>());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// Builds the server from the command line: <c>--urls</c> (ASP.NET's own) and <c>--dados</c>, the
    /// data folder.
    /// </summary>
    public static WebApplication Criar(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var pasta = builder.Configuration["dados"];
        if (string.IsNullOrWhiteSpace(pasta))
            throw new ArgumentException("falta --dados <pasta>: a pasta de dados que o servidor de teste serve (ex.: stubs/nuvem/dados-exemplo)");
        var dados = new PastaDeDados(pasta);
        builder.Services.AddSingleton(dados);
        builder.Services.AddSingleton(new OpenFinanceDaNuvem(dados));
        builder.Services.AddSingleton(new CaixaDaNuvem());

        var app = builder.Build();
        app.Services.GetRequiredService<OpenFinanceDaNuvem>().Mapear(app);
        app.Services.GetRequiredService<CaixaDaNuvem>().Mapear(app);
        MapearDados(app, dados);
        MapearRecusas(app);
        return app;
    }

    /// <summary>The routes that serve what the data folder holds.</summary>
    private static void MapearDados(WebApplication app, PastaDeDados dados)
    {
        // The server's version (and, for the update screen, the program's current one).
        app.MapGet("/v1/versao", () => dados.Servir("versao.json"));

        app.MapGet("/v1/catalogo/{nome}", (string nome) => PastaDeDados.NomeSeguro(nome)
            ? dados.Servir(Path.Combine("catalogo", nome + ".json"))
            : PastaDeDados.Erro(StatusCodes.Status404NotFound, "catalogo-desconhecido", nome));

        app.MapGet("/v1/rotulos", () => dados.Servir("rotulos.json"));
        app.MapGet("/v1/avisos/proventos", () => dados.Servir(Path.Combine("avisos", "proventos.json")));
        app.MapGet("/v1/avisos/proventos/valores", () => dados.Servir(Path.Combine("avisos", "proventos-valores.json")));
        app.MapGet("/v1/parametros-fiscais/snapshot", () => dados.Servir("parametros-fiscais.json"));

        // The index series as the robot publishes it: one block with the indices, the groups and
        // the IPCA tree.
        app.MapGet("/v1/serie/indices", () => dados.Servir(Path.Combine("serie", "indices.json")));

        // A dated series (quotes, daily rates, Treasury prices, fund shares): the rows of
        // serie/<nome>.json whose "data" is the day asked for, or falls in the year asked for.
        app.MapGet("/v1/serie/{nome}/{chave}", (string nome, string chave) =>
        {
            if (!PastaDeDados.NomeSeguro(nome) || dados.Ler(Path.Combine("serie", nome + ".json")) is not JsonArray linhas)
                return PastaDeDados.Erro(StatusCodes.Status404NotFound, "sem-dados",
                    $"a pasta de dados do servidor de teste não tem a série {nome}");
            var doBloco = DoDia(linhas, chave);
            var excedeu = doBloco.Count > TetoDoBloco;
            return PastaDeDados.Json(new JsonObject
            {
                ["data"] = chave,
                ["excedeu"] = excedeu,
                ["teto"] = TetoDoBloco,
                ["itens"] = new JsonArray(excedeu ? [] : doBloco.ToArray()),
            });
        });

        app.MapGet("/v1/cotacoes/snapshot/{data}", (string data) =>
        {
            if (dados.Ler(Path.Combine("cotacoes", "snapshot.json")) is not JsonArray linhas)
                return PastaDeDados.Erro(StatusCodes.Status404NotFound, "sem-dados",
                    "a pasta de dados do servidor de teste não tem cotacoes/snapshot.json");
            var doDia = DoDia(linhas, data);
            return PastaDeDados.Json(new JsonObject
            {
                ["data"] = data,
                ["completo"] = doDia.Count > 0,
                ["cotacoes"] = new JsonArray(doDia.ToArray()),
            });
        });

        app.MapGet("/v1/cep/{digitos}", (string digitos) =>
        {
            if (digitos.Length != 8 || !digitos.All(char.IsAsciiDigit))
                return PastaDeDados.Erro(StatusCodes.Status400BadRequest, "cep-invalido", "O CEP tem 8 dígitos.");
            return dados.Ler("cep.json")?[digitos] is JsonObject endereco
                ? PastaDeDados.Json(endereco.DeepClone())
                : PastaDeDados.Erro(StatusCodes.Status404NotFound, "cep-desconhecido", "CEP não encontrado.");
        });
    }

    /// <summary>The rows whose <c>data</c> is <paramref name="chave"/> (a day) or falls in it (a year).</summary>
    private static List<JsonNode> DoDia(JsonArray linhas, string chave)
    {
        var ano = chave.Length == 4 && chave.All(char.IsAsciiDigit);
        return linhas.Where(l => l?["data"] is JsonValue v && v.TryGetValue<string>(out var d)
                && (ano ? d.StartsWith(chave + "-", StringComparison.Ordinal) : d == chave))
            .Select(l => l!.DeepClone())
            .ToList();
    }

    /// <summary>
    /// Licence, subscription, billing, referral and term routes. This server issues and recognises
    /// no licence and takes no payment: licences are refused, subscriptions are unpaid.
    /// </summary>
    private static void MapearRecusas(WebApplication app)
    {
        const string SemLicenca = "O servidor de teste não emite nem reconhece licenças.";
        const string SemPagamento = "O servidor de teste não cobra nem registra pagamentos: nenhuma assinatura está paga.";

        app.Map("/v1/licenca/{**resto}", () =>
            PastaDeDados.Erro(StatusCodes.Status401Unauthorized, "licenca-recusada", SemLicenca));

        app.MapPost("/v1/assinatura/verificar", () => PastaDeDados.Json(new JsonObject
        {
            ["tem"] = false,
            ["mensagem"] = "Nenhuma compra paga para este e-mail.",
        }));
        app.Map("/v1/assinatura/{**resto}", () =>
            PastaDeDados.Erro(StatusCodes.Status402PaymentRequired, "nao-pago", SemPagamento));

        // No product is on sale here.
        app.MapGet("/v1/preco", () => PastaDeDados.Json(new JsonObject { ["produtos"] = new JsonArray() }));

        app.MapGet("/v1/termo/proximo", () => PastaDeDados.Json(new JsonObject { ["tem"] = false }));
        app.MapPost("/v1/termo/aceite", () =>
            PastaDeDados.Erro(StatusCodes.Status401Unauthorized, "licenca-recusada", SemLicenca));

        app.Map("/v1/indique/{**resto}", () =>
            PastaDeDados.Erro(StatusCodes.Status401Unauthorized, "licenca-recusada", SemLicenca));
        app.MapGet("/v1/indicacao/meu-codigo", () =>
            PastaDeDados.Erro(StatusCodes.Status401Unauthorized, "licenca-recusada", SemLicenca));
        app.MapPost("/v1/indicacao/validar", () => PastaDeDados.Json(new JsonObject
        {
            ["valido"] = false,
            ["razao"] = "codigo-desconhecido",
        }, StatusCodes.Status404NotFound));

        // The e-mail walk-through of the trial is off: this server sends no e-mail.
        app.MapGet("/v1/teste/emails", () => PastaDeDados.Json(new JsonObject { ["ligada"] = false }));
        app.MapPost("/v1/teste/emails", () =>
            PastaDeDados.Erro(StatusCodes.Status409Conflict, "desligada", "O servidor de teste não envia e-mails."));
    }
}
