/*
 * Handles per-row panel actions, turns provider account JSON into local account mirrors, and moves
 * trial-period connections into a subscription license. Detailing a row selects its connection and
 * account or investment, waits for the pending load in UltimaCarga and then refreshes
 * reconciliation; while an import runs, opening a different row is queued instead. Rows of the
 * mapeamento_import table whose key starts with "of:" mark app accounts linked to Open Finance,
 * and a SqliteException from those queries gives an empty or unfiltered result. The inheritance
 * and institution-choice properties are derived from shared private fields, so they raise their
 * change notifications as a group.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>
    /// Contas do BRABELIX já ligadas a uma conta do Open Finance (chaves of:% do mapeamento).
    /// Tabela que ainda não existe conta como nenhuma.
    /// </summary>
    public static HashSet<long> ContasLigadas(SqliteConnection conn)
    {
        try
        {
            // LIKE 'of:%' keeps only Open Finance mapping keys. DISTINCT and the HashSet both
            // collapse an app account that several keys point to.
            return conn.Query<long>(
                    "SELECT DISTINCT conta_id FROM mapeamento_import WHERE chave_origem LIKE 'of:%'")
                .ToHashSet();
        }
        catch (SqliteException)
        {
            return new HashSet<long>();
        }
    }

    public RelayCommand<LinhaDoPainelVM> PararDeTrazerCommand =>
        _cmdPararDeTrazer ??= new RelayCommand<LinhaDoPainelVM>(PararDeTrazer);

    /// <summary>
    /// Para de trazer esta conta: o que já entrou fica, e «Voltar a trazer» a religa.
    /// </summary>
    private void PararDeTrazer(LinhaDoPainelVM? linha)
    {
        // A null row, or a row with no account (an investment row), does nothing.
        var conta = linha?.Conta;
        if (conta is null) return;

        // If ExigirEscrita throws, the row shows the text from MensagemDeErroDaBase and no pause
        // is written.
        try { ExigirEscrita(); }
        catch (Exception ex) { linha!.Retorno = MensagemDeErroDaBase.Para(ex, "gravação"); return; }

        // The pause uses the same ChaveDe(connection, account) key that DetalharLinhaAsync passes
        // to EscolherLembrada. ReavaliarPainel then rebuilds the panel with the new state.
        Pausar(ChaveDe(linha!.Conexao, conta), true);
        linha.Retorno = "Esta conta não é mais trazida. O que já entrou fica; «Voltar a trazer» a religa.";
        ReavaliarPainel();
    }

    public AsyncRelayCommand<ConexaoOfVM> ConfirmarEncontradasCommand =>
        _cmdConfirmarEncontradas ??= new AsyncRelayCommand<ConexaoOfVM>(ConfirmarContasAsync);

    /// <summary>
    /// Abre a linha para detalhar: seleciona a conta (ou o investimento) e, depois de a última carga
    /// terminar, atualiza a conciliação. Com importação em curso, o pedido vai para a fila.
    /// </summary>
    public async Task DetalharLinhaAsync(LinhaDoPainelVM linha)
    {
        if (linha == null) return;
        // Only a different row is queued during an import, so the row already open can still be
        // detailed. The queued action calls this method again with the same row, and status text
        // goes to linha.Retorno.
        if (Importando && LinhaEmDetalhe != linha)
        {
            linha.Retorno = PorNaFila(linha.Conexao.Conector + " · " + NomeDaLinha(linha) + ": abrir o histórico",
                () => DetalharLinhaAsync(linha), r => linha.Retorno = r, derrubavel: true, chaveFila: linha.Chave + "|historico");
            return;
        }

        // The connection is assigned only when it differs. Awaiting UltimaCarga right after lets
        // any load in progress finish before the detail state is set.
        if (ItemSelecionado != linha.Conexao) ItemSelecionado = linha.Conexao;
        if (UltimaCarga is { } u) await u;
        // Moving from another open row drops its import preview, so a preview built for one
        // account is not kept under the next.
        if (LinhaEmDetalhe != null && LinhaEmDetalhe != linha && TemPrevia)
        {
            Importacao.LimparPrevia();
            NotificarPrevia();
        }
        LinhaEmDetalhe = linha;
        if (linha.Conta is { } conta)
        {
            // A instância da linha pode ser uma cópia antiga: usa a da lista de contas
            ContaSelecionada = Contas.FirstOrDefault(c => c.Id == conta.Id) ?? conta;
            // The import is limited to this account's kind (card or not) and currency before the
            // app accounts are reloaded and the remembered choice for this key is picked.
            Importacao.SoCartao = conta.EhCartao;
            Importacao.SoMoeda = conta.Moeda;

            Importacao.CarregarContasDoApp();
            Importacao.EscolherLembrada(ChaveDe(linha.Conexao, conta));
            // UltimaCarga is read again here, because the steps above may have replaced it with a
            // newer load.
            if (UltimaCarga is { } c2) await c2;
            VozDaConciliacao = "";
            AtualizarConciliacao();
        }
        else if (linha.Investimento is { } prod)
        {
            // The backing field is cleared first, so the property assignment below starts from
            // null rather than from the same product.
            _investimentoSelecionado = null;
            InvestimentoSelecionado = prod;
            if (UltimaCarga is { } ui) await ui;
        }
    }

    public RelayCommand FecharDetalheCommand =>
        _cmdFecharDetalheCommand ??= new RelayCommand(() =>
        {
            LinhaEmDetalhe = null;
        });

    /// <summary>
    /// Falls back from the connection of the current action, to the selected connection, to the
    /// generic word.
    /// </summary>
    private string ConectorDoGesto => _conexaoDoGesto?.Conector ?? ItemSelecionado?.Conector ?? "instituição";

    /// <summary>
    /// Whitespace-only or null gives null; anything else comes back trimmed.
    /// </summary>
    private static string? TextoOuNulo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Distingue as contas de um mesmo item que chegaram iguais: pelo primeiro nome do titular quando os
    /// titulares diferem, senão pela posição e pelo final do id.
    /// </summary>
    public static void DistinguirIguais(List<LinhaDoPainelVM> linhas)
    {
        // Only account rows are grouped, by Item, and only groups with more than one row are
        // relabelled. Holder names are used only when every first name is non-empty and all are
        // distinct ignoring case. For example, "MARIA SILVA" and "joão souza" become "conjunta,
        // titular: Maria" and "… João". Two holders named Ana fall back to "(1 de 2) id …" and "(2
        // de 2) id …", numbered in group order.
        foreach (var grupo in linhas.Where(l => l.Conta != null).GroupBy(l => l.Item).Where(g => g.Count() > 1))
        {
            var pos = 0; var n = grupo.Count();
            var titulares = grupo.Select(l => PrimeiroNome(l.Conta!.Titular)).ToList();
            var titularesBatem = titulares.All(t => t.Length > 0) && titulares.Distinct(StringComparer.OrdinalIgnoreCase).Count() == n;
            foreach (var l in grupo)
                l.Distinguir(titularesBatem
                    ? (" · conjunta, titular: " + PrimeiroNome(l.Conta!.Titular))
                    : $" · ({++pos} de {n}) id …{Final(l.Conta!.Id)} — a instituição mandou o mesmo número para contas diferentes");
        }
    }

    /// <summary>
    /// Gives the last four characters, or the whole id when it has four or fewer. For example,
    /// "abc12345" gives "2345".
    /// </summary>
    private static string Final(string id) => id.Length <= 4 ? id : id[^4..];

    // Primeira palavra do nome, com a primeira letra maiúscula e o resto minúsculo.
    public static string PrimeiroNome(string? nome)
    {
        // "  mARIA  da silva" gives "Maria", and "j" gives "J"; null or blank gives "".
        var p = (nome ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return p.Length == 0 ? "" : char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant();
    }

    private List<LinhaDoPainelVM> SemRuido(ConexaoOfVM item, List<LinhaDoPainelVM> linhas)
    {
        try
        {
            // Mappings whose key starts with "of:" plus this item's connector are dropped first;
            // otherwise the connection's own accounts would match themselves and all be hidden.
            var porOutra = _conn
                .Query<(long conta, string chave)>("SELECT conta_id, chave_origem FROM mapeamento_import WHERE chave_origem LIKE 'of:%' AND conta_id IS NOT NULL")
                .Where(m => !m.chave.StartsWith("of:" + item.Conector + "|", StringComparison.Ordinal))
                .GroupBy(m => m.conta).ToDictionary(g => g.Key, g => g.First().chave);
            // An account counts as already paired when any mapping key held by another connection
            // ends in "|" plus its id, so the same provider account is shown under only one
            // connection.
            bool Pareada(string id) => porOutra.Values.Any(chave => chave.EndsWith("|" + id, StringComparison.Ordinal));
            // Rows without an account, such as investments, are always kept. Only the first key
            // per app account survives the GroupBy, so Pareada checks one key for each linked
            // account.
            return linhas.Where(l => l.Conta is not { } c || !Pareada(c.Id)).ToList();
        }
        catch (SqliteException) { return linhas; } // banco sem o mapeamento (antigo): mostra sem filtrar
    }

    /// <summary>Teste: o mapeamento da conta pelo corpo do item.</summary>
    public static ContaOfVM ContaDeJson(JsonElement c) => ContaDe(c);

    /// <summary>Uma conta do JSON do provedor → o espelho local.</summary>
    private static ContaOfVM ContaDe(JsonElement c)
    {
        // A missing id becomes "". Many later checks compare ids and suffixes as strings, so an
        // empty id is still usable.
        var id = Str(c, "id") ?? "";
        // Each field is read only if it exists with the expected JSON kind; anything else becomes
        // null. The name falls back from name to marketingName to "conta". ReservadosInformados is
        // true whenever the reservedBalances array is present, even if empty, which separates
        // "nothing reserved" from "not reported". Documento keeps the digits only, so
        // "12.345.678/0001-90" becomes 14 digits and is kept. A currency such as "usd" becomes
        // "USD", while "R$" or a missing code becomes BRL.
        var conta = new ContaOfVM(
            id: id,
            name: Str(c, "name") ?? Str(c, "marketingName") ?? "conta",
            type: Str(c, "type") ?? "",
            subtype: Str(c, "subtype") ?? "",
            agenciaNumero: Str(c, "number"),
            balance: c.TryGetProperty("balance", out var b) && b.ValueKind == JsonValueKind.Number
                ? b.GetDecimal() : null,
            transferNumber: c.TryGetProperty("bankData", out var bd) && bd.ValueKind == JsonValueKind.Object
                ? Str(bd, "transferNumber") : null,
            diaFatura: DiaDe(c, "balanceCloseDate"),
            diaVencimento: DiaDe(c, "balanceDueDate"))
        {
            // Limite zero ou ausente conta como não informado
            Limite = c.TryGetProperty("creditData", out var cd) && cd.ValueKind == JsonValueKind.Object
                     && Num(cd, "creditLimit") is { } lim && lim > 0 ? lim : null,
            LimiteDisponivel = c.TryGetProperty("creditData", out var cdp) && cdp.ValueKind == JsonValueKind.Object
                ? Num(cdp, "availableCreditLimit") : null,
            Reservados = ReservadosDe(c),
            ReservadosInformados = c.TryGetProperty("bankData", out var rbd) && rbd.ValueKind == JsonValueKind.Object
                                   && rbd.TryGetProperty("reservedBalances", out var rba) && rba.ValueKind == JsonValueKind.Array,
            AplicadoAutomaticamente = c.TryGetProperty("bankData", out var rabd) && rabd.ValueKind == JsonValueKind.Object
                ? Num(rabd, "automaticallyInvestedBalance") : null,
            SaldoComBloqueado = c.TryGetProperty("bankData", out var brbd) && brbd.ValueKind == JsonValueKind.Object
                ? Num(brbd, "closingBalance") : null,
            ChequeEspecialContratado = c.TryGetProperty("bankData", out var crbd) && crbd.ValueKind == JsonValueKind.Object
                ? Num(crbd, "overdraftContractedLimit") : null,
            ChequeEspecialUsado = c.TryGetProperty("bankData", out var urbd) && urbd.ValueKind == JsonValueKind.Object
                ? Num(urbd, "overdraftUsedLimit") : null,
            CreditoEmergencial = c.TryGetProperty("bankData", out var ebd) && ebd.ValueKind == JsonValueKind.Object
                ? Num(ebd, "unarrangedOverdraftAmount") : null,
            // Só os dígitos, e só com tamanho de CPF (11) ou CNPJ (14)
            Documento = Str(c, "taxNumber") is { } doc
                        && new string(doc.Where(char.IsDigit).ToArray()) is { Length: 11 or 14 } digitos
                ? digitos
                : null,
            Titular = Str(c, "owner"),
            // ISO 4217: o que não for um código de três letras cai para BRL
            Moeda = Str(c, "currencyCode") is { Length: 3 } m && m.All(char.IsLetter) ? m.ToUpperInvariant() : "BRL",
        };
        return conta;
    }

    private static IReadOnlyList<SaldoReservado> ReservadosDe(JsonElement c)
    {
        // No bankData object or no reservedBalances array gives an empty list rather than null.
        if (!c.TryGetProperty("bankData", out var bd) || bd.ValueKind != JsonValueKind.Object
            || !bd.TryGetProperty("reservedBalances", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];
        var lista = new List<SaldoReservado>();
        foreach (var r in arr.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object) continue;
            var nome = Str(r, "name");
            // Entries that are not objects or have no name are skipped.
            if (nome is not { Length: > 0 }) continue;
            // The value is the sum of every numeric amount under availableAmounts, so 100 and 50.5
            // give 150.5; with no amounts it stays 0. The rate is taken from the first
            // remuneration that yields a percentage. If a remuneration object lacks the field,
            // taxa stays null and later entries are still tried.
            decimal valor = 0; decimal? taxa = null;
            if (r.TryGetProperty("availableAmounts", out var ds) && ds.ValueKind == JsonValueKind.Array)
                foreach (var d in ds.EnumerateArray())
                {
                    if (d.ValueKind != JsonValueKind.Object) continue;
                    if (Num(d, "amount") is { } v) valor += v;
                    // A primeira remuneração informada vale para a reserva
                    if (taxa == null && d.TryGetProperty("remuneration", out var rem) && rem.ValueKind == JsonValueKind.Object)
                        taxa = Num(rem, "postFixedIndexerPercentage");
                }
            // The identification is used as the display name when present; otherwise the name
            // stands in for it.
            var nomeDaCria = Str(r, "identification") ?? nome;
            lista.Add(new SaldoReservado(nomeDaCria, nome, valor, taxa));
        }
        return lista;
    }

    /// <summary>
    /// Reads characters 8 and 9 of a creditData date string at least ten characters long, which is
    /// the day in a YYYY-MM-DD form. Non-numeric digits or a day outside 1 to 31 give null.
    /// </summary>
    private static int? DiaDe(JsonElement c, string campo)
    {
        if (c.TryGetProperty("creditData", out var cd) && cd.ValueKind == JsonValueKind.Object
            && Str(cd, campo) is { Length: >= 10 } s && int.TryParse(s.AsSpan(8, 2),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var d)
            && d is >= 1 and <= 31)
            return d;
        return null;
    }

    public int LogosBaixados { get; private set; }

    // ----- herança das conexões da avaliação na assinatura -----

    private int _naAvaliacao, _cabemNaLicenca;

    /// <summary>
    /// The offer appears only when the server reported trial connections and a JWT is present.
    /// </summary>
    public bool MostraHerdar => _naAvaliacao > 0 && !string.IsNullOrWhiteSpace(Jwt);

    /// <summary>
    /// There are three messages: all trial connections fit, none fit, or only some fit. For
    /// example, 3 in the trial with 2 free slots takes the partial branch, which says the most
    /// recent ones move and the rest stay until the trial ends.
    /// </summary>
    public string TextoDoHerdar => MostraHerdar
        ? $"Você assinou o BRABELIX. A avaliação deste computador tem {Plural.De(_naAvaliacao, "conexão com instituição", "conexões com instituições")}: " +
          (_cabemNaLicenca >= _naAvaliacao
              ? (_naAvaliacao == 1 ? "ela pode continuar" : "elas podem continuar") + " na sua licença, sem conectar de novo."
              : _cabemNaLicenca == 0
                  ? "a sua licença não tem conexão livre agora. Desconecte uma, ou assine uma faixa maior."
                  : $"{Plural.De(_cabemNaLicenca, "cabe", "cabem")} na sua licença (as mais recentes); as outras seguem na avaliação até ela terminar, e então são canceladas.")
        : "";

    public static string AceiteDoHerdar =>
        "Autorizo que as conexões feitas na avaliação deste computador passem para a minha licença. O BRABELIX " +
        "continua a obter os mesmos dados, das mesmas instituições, nos termos do consentimento do Open Finance; " +
        "posso desconectar quando quiser.";

    private bool _aceitouHerdar;
    public bool AceitouHerdar
    {
        get => _aceitouHerdar;
        // PodeHerdar depends on this flag, so it is notified whenever the flag changes.
        set { if (SetProperty(ref _aceitouHerdar, value)) OnPropertyChanged(nameof(PodeHerdar)); }
    }

    /// <summary>
    /// At least one free slot is required. Acceptance alone cannot enable the transfer when the
    /// license is full.
    /// </summary>
    public bool PodeHerdar => MostraHerdar && _cabemNaLicenca > 0 && AceitouHerdar;

    private void NotificarHerdar()
    {
        foreach (var p in new[] { nameof(MostraHerdar), nameof(TextoDoHerdar), nameof(PodeHerdar) })
            OnPropertyChanged(p);
    }

    private async Task LerHerdaveisAsync()
    {
        // With no client or JWT, only the trial count is zeroed. That already makes MostraHerdar,
        // and so PodeHerdar, false.
        if (_cliente == null || string.IsNullOrWhiteSpace(Jwt)) { _naAvaliacao = 0; NotificarHerdar(); return; }
        var (ok, naAv, cabem) = await _cliente.HerdaveisAsync(Jwt, InstallId);
        // A failed lookup is treated as nothing to inherit rather than as an error shown to the
        // user.
        _naAvaliacao = ok ? naAv : 0;
        _cabemNaLicenca = ok ? cabem : 0;
        NotificarHerdar();
    }

    /// <summary>Leva as conexões da avaliação para a licença.</summary>
    public AsyncRelayCommand HerdarCommand => _cmdHerdar ??= new AsyncRelayCommand(async () =>
    {
        if (_cliente == null) { Resultado = "Sem cliente do servidor nesta sessão."; return; }
        if (!AceitouHerdar)
        { Resultado = "Leia o texto e marque «Li e aceito» para levar as conexões para a licença."; return; }

        // The same protocol value "2" and consent hash are sent as in ReautorizarAsync.
        var r = await _cliente.HerdarAsync(Jwt, InstallId, "2", ConsentimentoOf.Hash);
        if (!r.Ok) { Resultado = "Não deu para levar as conexões: " + (r.Mensagem ?? r.Razao ?? "sem razão"); return; }

        var levadas = 0;
        // A missing body, a missing "levadas" field or a non-integer count leaves 0, which shows
        // the "none was alive" message.
        try { using var doc = JsonDocument.Parse(r.Json ?? "{}"); if (doc.RootElement.TryGetProperty("levadas", out var l)) levadas = l.TryGetInt32(out var n) ? n : 0; }
        catch { /* sem contagem: a mensagem explica igual */ }
        // Acceptance is cleared so a later transfer needs a fresh tick. CarregarAsync then reloads
        // the connections under the license.
        AceitouHerdar = false;
        Resultado = levadas == 0
            ? "Nenhuma conexão da avaliação estava viva para passar."
            : $"{Plural.De(levadas, "conexão passou", "conexões passaram")} para a sua licença: os lançamentos seguem chegando, sem conectar de novo.";
        await CarregarAsync();
    });

    public AsyncRelayCommand<string> ReautorizarCommand =>
        _cmdReautorizar ??= new AsyncRelayCommand<string>(ReautorizarAsync);

    /// <summary>Reautoriza a mesma conexão: os dados de antes ficam e os novos se juntam a eles.</summary>
    private async Task ReautorizarAsync(string? itemId)
    {
        // The checks run in order: permission to connect, then a server client and an item id,
        // then consent when it is required. Each failure stops with its own message.
        if (!PodeConectarOf)
        {
            Resultado = PorQueNao;
            return;
        }
        if (_cliente == null || string.IsNullOrWhiteSpace(itemId))
        {
            Resultado = "Sem cliente do servidor nesta sessão.";
            return;
        }
        if (PrecisaAceitarConsentimento && !AceitouConsentimento)
        {
            Resultado = "Leia o texto do consentimento e marque «Li e aceito» antes de reautorizar.";
            return;
        }

        var r = await _cliente.ReautorizarAsync(Jwt, InstallId, "2", ConsentimentoOf.Hash, itemId);
        // A success without a URL counts as a failure. Known Razao codes get fixed texts, and any
        // other code shows the server message or the code itself.
        if (!r.Ok || string.IsNullOrWhiteSpace(r.Url))
        {
            Resultado = r.Razao switch
            {
                "conexao-desconhecida" => "Esta conexão não é desta licença.",
                "servidor-mudo" => "Sem conexão com o servidor agora — tente de novo daqui a pouco.",
                _ => "Não deu para reautorizar: " + (r.Mensagem ?? r.Razao ?? "sem razão"),
            };
            return;
        }

        // AbrirNavegador, when set, replaces the default browser opener.
        var abrir = AbrirNavegador ?? new Action<string>(AbrirNavegadorPadrao);
        abrir(r.Url!);
        Resultado = "Conclua a autorização na página da instituição. É a MESMA conexão: os dados de antes ficam e os novos se juntam a eles — depois, «Atualizar tudo».";
    }

    public AsyncRelayCommand ConectarCommand =>
        _cmdConectarCommand ??= new AsyncRelayCommand(ConectarAsync);

    /// <summary>
    /// InstituicoesConectadas groups non-suspended items by connector name ignoring case, keeps the
    /// first spelling and the first non-null ConectorId in each group. The options list then ends
    /// with OutraInstituicao.
    /// </summary>
    public IReadOnlyList<string> OpcoesDaInstituicao =>
        InstituicoesConectadas().Select(i => i.Conector).Append(OutraInstituicao).ToList();

    /// <summary>Instituições com conexão não suspensa, uma vez cada, com o conector quando conhecido.</summary>
    private List<(string Conector, long? ConectorId)> InstituicoesConectadas() =>
        Itens.Where(i => !i.Suspensa)
            .GroupBy(i => i.Conector, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.First().Conector, g.Select(x => x.Item.ConectorId).FirstOrDefault(x => x.HasValue)))
            .ToList();

    public bool EscolhendoInstituicao
    {
        get => _escolhendoInstituicao;
        // Changing either the mode or the choice re-notifies every derived property, since they
        // all read these two fields.
        private set { if (SetProperty(ref _escolhendoInstituicao, value)) NotificarEscolha(); }
    }

    public string? InstituicaoEscolhida
    {
        get => _instituicaoEscolhida;
        set { if (SetProperty(ref _instituicaoEscolhida, value)) NotificarEscolha(); }
    }

    public bool JaTemAEscolhida
    {
        get
        {
            var n = _instituicaoEscolhida;
            // Null or the "other" option never counts as already connected. The match ignores
            // case, like the grouping.
            return n != null && n != OutraInstituicao
                   && InstituicoesConectadas().Any(i => string.Equals(i.Conector, n, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool EscolheuOutra => _instituicaoEscolhida == OutraInstituicao;

    public string PerguntaDaRepetida => JaTemAEscolhida
        ? "Você já tem " + _instituicaoEscolhida + " conectada. É outra pessoa ou empresa?"
        : "";

    private void NotificarEscolha()
    {
        // OpcoesDaInstituicao is included because it is rebuilt from the current items on each
        // read.
        foreach (var p in new[] { nameof(EscolhendoInstituicao), nameof(InstituicaoEscolhida), nameof(JaTemAEscolhida),
                     nameof(EscolheuOutra), nameof(PerguntaDaRepetida), nameof(OpcoesDaInstituicao) })
            OnPropertyChanged(p);
    }

    public AsyncRelayCommand OutraPessoaCommand => _cmdOutraPessoa ??= new AsyncRelayCommand(async () =>
    {
        // When no connected institution matches, for example for the "other" option,
        // FirstOrDefault gives a default tuple, and the widget opens with a null ConectorId.
        var conectorId = InstituicoesConectadas()
            .FirstOrDefault(i => string.Equals(i.Conector, _instituicaoEscolhida, StringComparison.OrdinalIgnoreCase))
            .ConectorId;
        EscolhendoInstituicao = false;
        await AbrirOWidgetAsync(conectorId);
    });
}
