/*
 * Writes a fake institution file (one connection, two accounts, four transactions) and a
 * connection limit under a temporary folder, starts the cloud test server over that folder, and
 * opens and migrates an encrypted base for the Open Finance screen to import into. Most tests run
 * their gestures through NaTela, which pumps every continuation on one dedicated thread, so the
 * screen's calls on the single connection never overlap. A test changes what the server returns by
 * editing the institution file and asking the institution to update, or by rewriting limite.json
 * before the screen opens. Results are checked in the base through the lancamento rows whose
 * id_externo starts with "of:".
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.App.Views;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Nuvem.Stub;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Tests.App.Views;
using Xunit;

namespace BRABELIX.Tests.App.OpenFinance;

/// <summary>
/// Os trabalhos do Open Finance pela tela da rota (tela.open-finance, tela.open-finance.trazer,
/// app.of-inventario) contra o servidor de teste da nuvem, com uma instituição escrita pelo teste.
/// </summary>
public sealed class OpenFinanceTests : IAsyncLifetime
{
    /// <summary>
    /// A fixed day handed to every screen Tela builds; the fixture's transactions fall in November
    /// and early December 2026, before it.
    /// </summary>
    private const string Hoje = "2026-12-13";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, deleted again
    /// in DisposeAsync.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("brabelix-of-").FullName;
    /// <summary>
    /// The server reads institutions from dados/openfinance/instituicoes; the file name is the
    /// institution's identifier, as the Banco Zeta test shows with banco-zeta.
    /// </summary>
    private string Instituicao => Path.Combine(_pasta, "dados", "openfinance", "instituicoes", "banco-teste.json");
    private ServidorDaNuvem _nuvem = null!;
    private SqliteConnection _conn = null!;
    private NuvemConfigService _cfg = null!;

    public async Task InitializeAsync()
    {
        // The folders must exist before either file is written; limite.json sits one level above
        // the institutions.
        Directory.CreateDirectory(Path.GetDirectoryName(Instituicao)!);
        // Three contracted connections; the refusal test overwrites this with 0 and the screen
        // then reports «0 de 0».
        File.WriteAllText(Path.Combine(_pasta, "dados", "openfinance", "limite.json"),
            """{ "conexoes_contratadas": 3, "fase": "teste" }""");
        // Connector 7 with two accounts; t-1 to t-3 belong to c-1 and t-4 to c-2, four
        // transactions in all.
        var banco = new JsonObject
        {
            ["conexao"] = new JsonObject { ["conector_id"] = 7, ["conector"] = "Banco Teste", ["status"] = "UPDATED", ["execucao"] = "SUCCESS" },
            ["contas"] = new JsonArray(
                Conta("c-1", "CHECKING_ACCOUNT", "Conta Corrente", "0001/55555-1", 1234.50m),
                Conta("c-2", "SAVINGS_ACCOUNT", "Poupança", "0001/55555-1-500", 800m)),
            ["transacoes"] = new JsonArray(
                Transacao("t-1", "c-1", "2026-11-05", 3000m, "CREDIT", "SALARIO"),
                Transacao("t-2", "c-1", "2026-11-20", 1500m, "DEBIT", "ALUGUEL"),
                Transacao("t-3", "c-1", "2026-12-02", 265.50m, "DEBIT", "MERCADO"),
                Transacao("t-4", "c-2", "2026-12-01", 800m, "CREDIT", "DEPOSITO")),
        };
        File.WriteAllText(Instituicao, banco.ToJsonString());
        // Started only after the institution file exists, over the same dados folder.
        _nuvem = await ServidorDaNuvem.IniciarAsync(Path.Combine(_pasta, "dados"));
        _conn = new SqlCipherProvider().Open(Path.Combine(_pasta, "base.brabelix"));
        new MigrationRunner().Migrate(_conn, EsquemaBrabelix.Aplicaveis);
        // Supplies the install id and the installation proof that every client and server lookup
        // in these tests uses.
        _cfg = new NuvemConfigService(Path.Combine(_pasta, "nuvem.json"));
    }

    public async Task DisposeAsync()
    {
        await _nuvem.DisposeAsync();
        // The connection is closed and disposed before Directory.Delete because base.brabelix lies
        // inside _pasta.
        SqlCipherProvider.CloseUntimed(_conn);
        _conn.Dispose();
        Directory.Delete(_pasta, true);
    }

    /// <summary>
    /// An account in the shape the server serves: type BANK, currency BRL, with the given subtype
    /// and balance.
    /// </summary>
    private static JsonObject Conta(string id, string subtipo, string nome, string numero, decimal saldo) => new()
    {
        ["id"] = id, ["type"] = "BANK", ["subtype"] = subtipo, ["name"] = nome, ["number"] = numero,
        ["balance"] = saldo, ["currencyCode"] = "BRL",
    };

    /// <summary>
    /// The sign comes from the type: a DEBIT of 265.50 is stored as -265.50, the value the first
    /// test reads back for of:t-3.
    /// </summary>
    private static JsonObject Transacao(string id, string conta, string dia, decimal valor, string tipo, string descricao) => new()
    {
        ["id"] = id, ["accountId"] = conta, ["date"] = dia + "T03:00:00.000Z", ["description"] = descricao,
        ["amount"] = tipo == "DEBIT" ? -valor : valor, ["type"] = tipo, ["status"] = "POSTED",
        ["createdAt"] = dia + "T10:00:00.000Z",
    };

    /// <summary>
    /// A new client for each call, aimed at the test server's URL and carrying the installation
    /// proof.
    /// </summary>
    private HttpClienteDeOpenFinance Cliente() => new(new HttpClient(), _nuvem.Url, _cfg.ProvaDaInstalacao);

    /// <summary>A instituição atualiza a conexão no agregador (o que ela faz quando tem dado novo).</summary>
    private Task AtualizarNaInstituicaoAsync() =>
        Cliente().AtualizarAsync("", _cfg.Atual.InstallId, _nuvem.OpenFinance.ConexoesDe(_cfg.Atual.InstallId).Single().ItemId);

    /// <summary>A tela como a rota a monta: o cliente HTTP do Open Finance, apontado para a nuvem de
    /// teste, no cliente que guarda na base tudo o que chega.</summary>
    private OpenFinanceViewModel Tela() =>
        new(_conn, null, _cfg, new ClienteQueGuardaTudo(Cliente(), _conn), Hoje)
        {
            // Waits complete at once, the browser is never opened and the inventory goes under
            // _pasta/saida, so the screen runs headless and its output is removed with the folder.
            Esperar = (_, _) => Task.CompletedTask,
            AbrirNavegador = _ => { },
            PastaDoInventario = Path.Combine(_pasta, "saida"),
        };

    private long Lancamentos(string? descricao = null) => _conn.ExecuteScalar<long>(
        "SELECT count(*) FROM lancamento WHERE id_externo LIKE 'of:%' AND (@descricao IS NULL OR descricao=@descricao)", new { descricao });

    /// <summary>Conecta pela tela e confirma as contas encontradas, criando as do BRABELIX.</summary>
    private async Task<OpenFinanceViewModel> ConectarAsync()
    {
        var vm = Tela();
        // The panel is opened before connecting, in the order the screen follows.
        await vm.AoAbrirPainelAsync();
        // Without the consent the connect command leaves Itens empty, as
        // Sem_o_aceite_do_consentimento_nada_e_conectado shows.
        vm.AceitouConsentimento = true;
        await vm.ConectarCommand.ExecuteAsync(null);
        // Fails if connecting produced no connection or more than one.
        var item = Assert.Single(vm.Itens);
        // Confirming the found accounts is what creates the BRABELIX accounts and imports their
        // transactions.
        await vm.ConfirmarEncontradasCommand.ExecuteAsync(item);
        return vm;
    }

    /// <summary>
    /// Roda o gesto como a tela roda: as continuações numa thread só, uma de cada vez (a thread da
    /// interface do programa), nunca duas ao mesmo tempo sobre a mesma conexão da base.
    /// </summary>
    private static Task NaTela(Func<Task> gesto)
    {
        var feito = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            // The gesture is started on this thread after the context is set, so each of its
            // awaits posts its continuation to this queue.
            var contexto = new ContextoDaTela();
            SynchronizationContext.SetSynchronizationContext(contexto);
            var tarefa = gesto();
            // Runs on the thread pool rather than through the queue, so the loop can be stopped
            // once the gesture's task has finished.
            tarefa.ContinueWith(_ => contexto.Parar(), TaskScheduler.Default);
            // Blocks this thread, running posted callbacks one by one, until Parar is called and
            // the queue drains.
            contexto.Rodar();
            // InnerExceptions are passed on so the test fails with the gesture's own exceptions,
            // not an AggregateException.
            if (tarefa.Exception is { } ex) feito.SetException(ex.InnerExceptions);
            else feito.SetResult();
        });
        thread.Start();
        return feito.Task;
    }

    private sealed class ContextoDaTela : SynchronizationContext
    {
        /// <summary>
        /// Unbounded; Post adds without blocking and only Rodar takes items out.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _fila = new();
        // What is posted after the gesture ended (a load nobody awaits) is dropped with the screen.
        public override void Post(SendOrPostCallback d, object? state) => _fila.TryAdd((d, state));
        public void Parar() => _fila.CompleteAdding();
        public void Rodar()
        {
            // Callbacks run in the order they were posted, each to completion before the next.
            foreach (var (d, state) in _fila.GetConsumingEnumerable()) d(state);
        }
    }

    [Fact]
    public Task Conectar_traz_as_contas_da_instituicao_e_os_lancamentos_delas() => NaTela(async () =>
    {
        var vm = await ConectarAsync();

        Assert.Equal("Banco Teste", vm.Itens[0].Conector);
        // Accounts are named «institution · account name», and CHECKING_ACCOUNT and
        // SAVINGS_ACCOUNT become corrente and poupanca.
        var contas = _conn.Query<(string Nome, string Tipo)>("SELECT nome, tipo FROM conta WHERE instituicao='Banco Teste' ORDER BY nome").ToList();
        Assert.Equal([("Banco Teste · Conta Corrente", "corrente"), ("Banco Teste · Poupança", "poupanca")], contas);
        // All four fixture transactions, across both accounts.
        Assert.Equal(4, Lancamentos());
        Assert.Equal(-265.50m, _conn.ExecuteScalar<decimal>("SELECT valor FROM lancamento WHERE id_externo='of:t-3'"));
    });

    [Fact]
    public Task Trazer_novidades_traz_so_o_que_e_novo() => NaTela(async () =>
    {
        await ConectarAsync();
        var banco = JsonNode.Parse(File.ReadAllText(Instituicao))!;
        // t-5 and a lower balance are added after connecting, so only the next fetch can bring
        // them.
        banco["transacoes"]!.AsArray().Add(Transacao("t-5", "c-1", "2026-12-11", 99.90m, "DEBIT", "FARMACIA"));
        banco["contas"]![0]!["balance"] = 1134.60m;
        File.WriteAllText(Instituicao, banco.ToJsonString());
        // Without this update the server would not report the new data.
        await AtualizarNaInstituicaoAsync();

        // A new screen each time, as reopening the route would build one.
        await Tela().AoAbrirETrazerTudoAsync();
        // The four earlier rows plus t-5, with t-5 counted once.
        Assert.Equal(5, Lancamentos());
        Assert.Equal(1, Lancamentos("FARMACIA"));

        await AtualizarNaInstituicaoAsync();
        // A second fetch with nothing new must not duplicate t-1 to t-5, so the count stays at 5.
        await Tela().AoAbrirETrazerTudoAsync();
        Assert.Equal(5, Lancamentos());
    });

    [Fact]
    public Task O_inventario_diz_o_que_a_instituicao_enviou() => NaTela(async () =>
    {
        await ConectarAsync();
        var vm = Tela();
        vm.DizerQueConfereAsConexoes();
        await vm.AoAbrirAsync();
        await vm.InventarioCommand.ExecuteAsync(null);

        Assert.NotNull(vm.UltimoInventario);
        // UltimoInventario is the path of the file just written; it holds the connector name and
        // the raw «description» field sent by the institution.
        var texto = File.ReadAllText(vm.UltimoInventario!);
        Assert.Contains("Banco Teste", texto);
        Assert.Contains("description", texto);
    });

    [Fact]
    public Task Sem_o_aceite_do_consentimento_nada_e_conectado() => NaTela(async () =>
    {
        var vm = Tela();
        await vm.AoAbrirPainelAsync();
        await vm.ConectarCommand.ExecuteAsync(null);

        Assert.Empty(vm.Itens);
        Assert.Contains("Li e aceito", vm.Resultado);
        // Nothing reached the server either: it holds no connection for this installation.
        Assert.Empty(_nuvem.OpenFinance.ConexoesDe(_cfg.Atual.InstallId));
    });

    [Fact]
    public Task Sem_conexao_livre_na_licenca_o_servidor_recusa_e_a_tela_diz_por_que() => NaTela(async () =>
    {
        File.WriteAllText(Path.Combine(_pasta, "dados", "openfinance", "limite.json"), """{ "conexoes_contratadas": 0 }""");
        var vm = Tela();
        await vm.AoAbrirPainelAsync();
        vm.AceitouConsentimento = true;
        await vm.ConectarCommand.ExecuteAsync(null);

        Assert.Empty(vm.Itens);
        // Consent is given, so the refusal comes from the zero limit written above.
        Assert.StartsWith("Você já usa 0 de 0 conexões", vm.Resultado);
    });

    [Fact]
    public Task Trocar_de_investimento_durante_a_leitura_lista_so_os_movimentos_do_novo() => NaTela(async () =>
    {
        var banco = JsonNode.Parse(File.ReadAllText(Instituicao))!;
        // Two investments, each with one BUY movement, so the list shows which selection it was
        // loaded for.
        banco["investimentos"] = new JsonArray(
            new JsonObject { ["id"] = "inv-a", ["name"] = "CDB A", ["type"] = "FIXED_INCOME", ["balance"] = 1000m, ["currencyCode"] = "BRL" },
            new JsonObject { ["id"] = "inv-b", ["name"] = "CDB B", ["type"] = "FIXED_INCOME", ["balance"] = 2000m, ["currencyCode"] = "BRL" });
        banco["movimentos_de_investimento"] = new JsonArray(
            new JsonObject { ["id"] = "m-a", ["investmentId"] = "inv-a", ["type"] = "BUY", ["date"] = "2026-11-03", ["amount"] = 1000m },
            new JsonObject { ["id"] = "m-b", ["investmentId"] = "inv-b", ["type"] = "BUY", ["date"] = "2026-11-04", ["amount"] = 2000m });
        File.WriteAllText(Instituicao, banco.ToJsonString());
        var vm = await ConectarAsync();
        // Selecting the connection starts a load, awaited through UltimaCarga before the portfolio
        // is read.
        vm.ItemSelecionado = vm.Itens[0];
        await vm.UltimaCarga;
        await vm.LerCarteiraAsync();

        vm.InvestimentoSelecionado = vm.Investimentos.Single(i => i.Id == "inv-a");
        // The inv-a load is kept and inv-b is selected before it is awaited, so the two loads
        // overlap on the one thread.
        var daPrimeira = vm.UltimaCarga;
        vm.InvestimentoSelecionado = vm.Investimentos.Single(i => i.Id == "inv-b");
        await daPrimeira;
        await vm.UltimaCarga;

        // Only m-b: the load started for inv-a must not leave its movement once inv-b is selected.
        Assert.Equal(["m-b"], vm.Movimentos.Select(m => m.Linha.Id));
    });

    [Fact]
    public async Task O_cliente_que_guarda_conecta_na_instituicao_escolhida()
    {
        // A second institution, connector 9, with no accounts, beside banco-teste.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Instituicao)!, "banco-zeta.json"), new JsonObject
        {
            ["conexao"] = new JsonObject { ["conector_id"] = 9, ["conector"] = "Banco Zeta", ["status"] = "UPDATED", ["execucao"] = "SUCCESS" },
        }.ToJsonString());

        IClienteDeOpenFinance cliente = new ClienteQueGuardaTudo(Cliente(), _conn);
        // Not run through NaTela and no screen is built; the client is called directly with
        // connector 9.
        var r = await cliente.ConectarNaInstituicaoAsync("", _cfg.Atual.InstallId, "2", "hash", 9);

        Assert.True(r.Ok, r.Razao);
        // The server recorded the connection under banco-zeta, the file whose conector_id is 9.
        Assert.Equal("banco-zeta", Assert.Single(_nuvem.OpenFinance.ConexoesDe(_cfg.Atual.InstallId)).Instituicao);
    }

    [AvaloniaFact]
    public void O_nome_da_caixinha_nova_digitado_depois_de_escolher_uma_caixinha_fica()
    {
        var conexao = new ConexaoOfVM(new ItemOf("item-1", "Banco Teste", null, null, "UPDATED", "SUCCESS", null, true,
            null, null, null, null, 7, null, null, null, null));
        var inv = new InvestimentoOfVM("inv-a", "CDB A", "FIXED_INCOME", null, 1000m, null, null, null, JsonDocument.Parse("{}").RootElement);
        // Two existing caixinha names to choose from, and a builder that returns an empty
        // assembly.
        var encontrado = new InvestimentoEncontradoVM(new LinhaDoPainelVM(conexao, "inv:inv-a", "CDB A", investimento: inv), inv,
            _ => new MontagemDoInvestimento([], null, "", "", "", "", [], null), ["Reserva", "Viagem"], "BRL");
        // The investment row as the screen builds it, on the investment found.
        var linha = (Control)typeof(OpenFinanceView).GetMethod("CriarLinhaDeInvestimento", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, null)!;
        // The row is hosted in a shown window so its bindings and layout run headless.
        linha.DataContext = encontrado;
        var janela = new Window { Width = 1400, Height = 900, Content = linha };
        janela.Show();
        T Na<T>(string id) where T : Control => janela.Controle<T>(id);

        // Choosing a caixinha copies its name into the name box.
        Na<ComboBox>("of-investimento-caixinha").SelectedItem = "Viagem";
        Assert.Equal("Viagem", Na<TextBox>("of-investimento-caixinha-nome").Text);
        Na<TextBox>("of-investimento-caixinha-nome").Text = "Casa nova";
        // Pending dispatcher work runs before the bound values are checked.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Casa nova", "Casa nova"), (encontrado.Caixinha, Na<TextBox>("of-investimento-caixinha-nome").Text));
        // Typing a new name afterwards keeps it in both Caixinha and the box, and clears the
        // chosen caixinha.
        Assert.Null(Na<ComboBox>("of-investimento-caixinha").SelectedItem);
    }
}
