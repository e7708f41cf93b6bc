/*
 * Drives the import screen for a US-dollar brokerage account. The user adds file paths, analysis
 * reads them all into memory, and the import service turns them into a preview. The preview feeds
 * computed text properties, and they are re-announced together whenever the preview changes. An
 * active USD account is chosen automatically or by hand, and manual choices are never overridden.
 * Confirming first resolves PTAX rates for the preview's dates from the local cache, a snapshot
 * source and nearby earlier days, then hands those lookups to the service and re-runs the analysis
 * so the preview reflects what is now stored.
 */
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Avenue;
using BRABELIX.Vocabulario;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Tela de importação da corretora Avenue: lê os extratos (CSV ou PDF), os recibos de câmbio e o relatório
/// anual, mostra a prévia, escolhe ou cria a conta em dólar e manda para o serviço de importação, com a
/// PTAX do BCB resolvida para as datas dos eventos e do imposto retido.
/// </summary>
public sealed class ImportAvenueViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly AvenueImportService _import;
    private readonly ContaRepository _contas;
    private readonly CotacaoLocalRepository _cotacoes;
    /// <summary>
    /// Optional snapshot source for PTAX rates; when null, ResolverPtaxAsync uses only the local
    /// quote table.
    /// </summary>
    private readonly ISnapshotFonte? _fonte;
    /// <summary>
    /// ISO date of today; only dates ordinally earlier than it are fetched from the snapshot, which
    /// works because ISO strings sort like dates.
    /// </summary>
    private readonly string _hojeIso;

    /// <summary>
    /// Loads the USD accounts at once, so an account may already be preselected and marked
    /// automatic before any file is read.
    /// </summary>
    public ImportAvenueViewModel(SqliteConnection conn, string hojeIso, ISnapshotFonte? fonte = null)
    {
        _conn = conn;
        _hojeIso = hojeIso;
        _fonte = fonte;
        _import = new AvenueImportService(conn);
        _contas = new ContaRepository(conn);
        _cotacoes = new CotacaoLocalRepository(conn);
        RecarregarContas();
    }

    /// <summary>A pessoa cuja conta recebe o que for gravado.</summary>
    public SelecaoDePessoa? Selecao { get; set; }

    internal AvenueImportService Servico => _import;

    public ObservableCollection<string> Caminhos { get; } = new();
    private string _caminhoDigitado = "";

    public ObservableCollection<ItemAvenueVM> Itens { get; } = new();
    public ObservableCollection<string> Cambios { get; } = new();
    public ObservableCollection<Conta> Contas { get; } = new();
    public string Resultado { get; private set; } = "";

    /// <summary>O recuo máximo (em dias) para achar a PTAX quando a data da
    /// operação não teve cotação.</summary>
    public const int RecuoMaximoDias = 3;

    /// <summary>
    /// Raises TemSeletor too, because the UI shows the picker button only when a selector is
    /// present.
    /// </summary>
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        set { _seletor = value; OnPropertyChanged(); OnPropertyChanged(nameof(TemSeletor)); }
    }

    private ISeletorDeArquivo? _seletor;

    public bool TemSeletor => Seletor != null;

    public string CaminhoDigitado { get => _caminhoDigitado; set => SetProperty(ref _caminhoDigitado, value); }

    public bool TemCaminhos => Caminhos.Count > 0;
    /// <summary>
    /// Lists only file names, one per line, while Caminhos keeps the full paths that
    /// AnalisarCommand reads.
    /// </summary>
    public string CaminhosFmt => Caminhos.Count == 0
        ? "Nenhum arquivo ainda."
        : string.Join("\n", Caminhos.Select(Path.GetFileName));

    private RelayCommand? _cmdAdicionar;
    public RelayCommand AdicionarCaminhoCommand => _cmdAdicionar ??= new RelayCommand(() =>
    {
        // Typed paths are separated by semicolons, trimmed, and stripped of empty entries; for
        // example "a.csv; b.pdf;;a.csv" adds a.csv and b.pdf once each.
        foreach (var c in (CaminhoDigitado ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Caminhos.Contains(c)) Caminhos.Add(c);
        CaminhoDigitado = "";
        NotificarArquivos();
    });

    private RelayCommand? _cmdEscolher;
    public RelayCommand EscolherArquivoCommand => _cmdEscolher ??= new RelayCommand(async () =>
    {
        // Without a selector the command does nothing, so paths can then only be typed.
        if (Seletor == null) return;
        string? p;
        try
        {
            p = await Seletor.EscolherAsync(
                "Escolha um arquivo da Avenue (extrato CSV ou PDF, câmbio, relatório anual)",
                "Arquivos da Avenue", "*.csv", "*.CSV", "*.pdf", "*.PDF");
        }
        catch (SeletorIndisponivelException e)
        {
            // The selector's message goes into Erro, and both Erro and TemErro are raised here
            // because NotificarPrevia is not called on this path.
            Erro = e.Message;
            OnPropertyChanged(nameof(Erro));
            OnPropertyChanged(nameof(TemErro));
            return;
        }
        // A blank or cancelled choice and an already listed path are both ignored.
        if (!string.IsNullOrWhiteSpace(p) && !Caminhos.Contains(p))
        {
            Caminhos.Add(p);
            NotificarArquivos();
        }
    });

    private RelayCommand? _cmdLimpar;
    /// <summary>
    /// Clears the files, the preview and the result, but leaves the chosen account untouched.
    /// </summary>
    public RelayCommand LimparCommand => _cmdLimpar ??= new RelayCommand(() =>
    {
        Caminhos.Clear();
        Previa = null;
        Itens.Clear();
        Cambios.Clear();
        Resultado = "";
        NotificarArquivos();
        NotificarPrevia();
    });

    private void NotificarArquivos()
    {
        OnPropertyChanged(nameof(TemCaminhos));
        OnPropertyChanged(nameof(CaminhosFmt));
    }

    public AvenuePrevia? Previa { get; private set; }
    public string? Erro { get; private set; }
    public bool TemErro => !string.IsNullOrEmpty(Erro);
    public bool TemPrevia => Previa is not null;

    /// <summary>
    /// Needs both ends of the period; if either is missing it shows a dash.
    /// </summary>
    public string PeriodoFmt => Previa is { De: { } de, Ate: { } ate }
        ? DataDoDominio.ParaTela(de) + " a " + DataDoDominio.ParaTela(ate)
        : "—";

    public string LinhasFmt
    {
        get
        {
            if (Previa == null) return "—";
            var linhas = $"{Plural.De(Previa.Itens.Count, "linha", "linhas")} nos arquivos · {Previa.Importaveis} entram · {Previa.Duplicatas} já no arquivo";
            // Adds the merge note only when at least one line appeared in both the PDF and the
            // CSV; one such line reads "1 linha veio … ficou uma".
            var unidas = Previa.UnidasPdfECsv <= 0
                ? ""
                : $" · {Plural.De(Previa.UnidasPdfECsv, "linha veio", "linhas vieram")} no PDF e no CSV do mesmo mês e {(Previa.UnidasPdfECsv == 1 ? "ficou uma" : "ficaram uma de cada")} (a quantidade é a exata do PDF)";
            return linhas + unidas
                   + (Previa.Erros.Count > 0 ? " · " + Plural.De(Previa.Erros.Count, "linha ilegível", "linhas ilegíveis") : "");
        }
    }

    public string SaldoAberturaFmt
    {
        get
        {
            if (Previa == null) return "—";
            // A zero opening balance is worded as an account that starts from the first exchange,
            // instead of showing "US$ 0,00".
            if (Previa.SaldoAbertura == 0) return "zero (a conta nasce do primeiro câmbio)";
            return "US$ " + Previa.SaldoAbertura.ToString("N2", Br) + " antes de " + DataDoDominio.ParaTela(Previa.De);
        }
    }

    public string TickersFmt => Previa == null || Previa.Tickers.Count == 0
        ? "—"
        : string.Join(" · ", Previa.Tickers);

    /// <summary>
    /// Each year-end position counts only assets with a positive quantity and adds the cash balance
    /// only when it is present.
    /// </summary>
    public string PosicoesFmt => Previa == null || Previa.Posicoes.Count == 0
        ? ""
        : string.Join(" · ", Previa.Posicoes.Select(p =>
            $"31/12/{p.Ano}: {Plural.De(p.Ativos.Count(a => a.Quantidade > 0), "ativo", "ativos")} em carteira"
            + (p.SaldoCaixaUsd is { } caixa ? ", caixa US$ " + caixa.ToString("N2", Br) : "")));

    public bool TemPosicoes => Previa?.Posicoes?.Count > 0;

    public string ErrosFmt => Previa == null ? "" : string.Join("\n", Previa.Erros);

    public bool TemErros => Previa?.Erros?.Count > 0;

    private RelayCommand? _cmdAnalisar;
    /// <summary>
    /// Every run clears Erro and Resultado first, so a message from an earlier run never lingers
    /// beside a new preview.
    /// </summary>
    public RelayCommand AnalisarCommand => _cmdAnalisar ??= new RelayCommand(() =>
    {
        Erro = null; Resultado = "";
        try
        {
            // Whole files are read as bytes and passed with their bare names, so the service never
            // sees the paths.
            var partes = new List<(string Nome, byte[] Conteudo)>();
            foreach (var c in Caminhos)
                partes.Add((Path.GetFileName(c), File.ReadAllBytes(c)));

            // An empty list stops before the service is called and leaves any earlier preview in
            // place.
            if (partes.Count == 0) { Erro = "Escolha ao menos um arquivo da Avenue (CSV ou PDF)."; NotificarPrevia(); return; }
            Previa = _import.Analisar(partes);
            Itens.Clear();
            foreach (var i in Previa.Itens) Itens.Add(new ItemAvenueVM(i));
            Cambios.Clear();
            foreach (var c in Previa.Cambios)
                Cambios.Add($"{DataDoDominio.ParaTela(c.DataIso)} · {(c.CompraDeDolar ? "de reais para dólares" : "de dólares para reais")} · R$ {c.ValorBrl.ToString("N2", Br)} = US$ {c.ValorUsd.ToString("N2", Br)} a {c.CotacaoAvenue.ToString("N4", Br)} · taxas R$ {c.TaxasBrl.ToString("N2", Br)}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Erro = "Não li os arquivos: " + BRABELIX.Import.Pdf.LeituraDoPdf.MotivoParaTela(ex);
            // On any failure except out-of-memory, the preview and both lists are cleared, so the
            // screen never shows stale lines beside the error.
            Previa = null; Itens.Clear(); Cambios.Clear();
        }
        // Runs after both success and failure; with a null preview it changes nothing, because
        // both of its branches need a preview.
        EscolherContaDaCorretora();
        NotificarPrevia();
    });

    // As propriedades da prévia são computadas: a UI é avisada de todas de uma vez
    // quando a prévia muda (Limpar/Analisar).
    private void NotificarPrevia()
    {
        foreach (var p in new[] { nameof(PosicoesFmt), nameof(TemPosicoes), nameof(Previa), nameof(TemPrevia),
                                  nameof(Erro), nameof(TemErro),
                                  nameof(PeriodoFmt), nameof(LinhasFmt), nameof(SaldoAberturaFmt), nameof(TickersFmt),
                                  nameof(ErrosFmt), nameof(TemErros), nameof(TemCambios),
                                  nameof(PodeConfirmar), nameof(MotivoDoConfirmar), nameof(RotuloDoCriarConta),
                                  nameof(FaltaOExtrato), nameof(TemFaltaOExtrato) })
            OnPropertyChanged(p);
    }

    public bool TemCambios => Cambios.Count > 0;

    // ---------------- gravar ----------------

    public Conta? ContaEscolhida
    {
        get => _contaEscolhida;
        set
        {
            // Every change through this setter counts as manual, including changes made in code.
            // Code that picks an account automatically has to set _contaAutomatica back to true
            // afterwards.
            if (SetProperty(ref _contaEscolhida, value))
            {
                _contaAutomatica = false;          // foi o usuário que quis esta
                OnPropertyChanged(nameof(PodeConfirmar));
                OnPropertyChanged(nameof(MotivoDoConfirmar));
            }
        }
    }
    private Conta? _contaEscolhida;
    private bool _contaAutomatica;

    /// <summary>Acerta a conta escolhida pela tela ao provedor da prévia: a do BTG EUA quando o extrato
    /// é só dele, a da Avenue nos demais casos. A escolha manual fica como está.</summary>
    private void EscolherContaDaCorretora()
    {
        // First case: the preview is not only from the other broker, the current choice was
        // automatic, and that account looks like the other broker's. The choice then moves to the
        // proposed brokerage account.
        if (Previa is { SoDoBtgEua: false } && _contaAutomatica && ContaEscolhida is { } atual)
        {
            bool btg(string t) => t.Contains("BTG", StringComparison.OrdinalIgnoreCase)
                               || t.Contains("DriveWealth", StringComparison.OrdinalIgnoreCase);
            if (new[] { atual.Nome, atual.Instituicao ?? "" }.Any(btg))
            {
                var daAvenue = ContaProposta(_conn, soBtgEua: false);
                // The setter has just cleared the automatic flag, so the next line restores it
                // when an account was found. When there is none, the selection stays empty and the
                // flag stays false.
                ContaEscolhida = daAvenue == null ? null :
                    Contas.FirstOrDefault(c => c.Id == daAvenue.Id);
                _contaAutomatica = ContaEscolhida != null;
            }
            return;     // a prévia é a da Avenue: a conta já escolhida fica como está
        }
        bool DoBtgEua(Conta c) => new[] { c.Nome, c.Instituicao ?? "" }.Any(t =>
            t.Contains("BTG", StringComparison.OrdinalIgnoreCase)
            || t.Contains("DriveWealth", StringComparison.OrdinalIgnoreCase));

        // Second case: only a preview from the other broker goes on, and a manual choice made by
        // the user is left alone.
        if (Previa is not { SoDoBtgEua: true } || (!_contaAutomatica && ContaEscolhida != null)) return;
        var proposta = Contas.FirstOrDefault(DoBtgEua);
        // Switches only when a matching account exists and differs from the current one; the flag
        // is set after the setter, for the reason given on the setter.
        if (proposta != null && proposta != ContaEscolhida)
        {
            ContaEscolhida = proposta;
            _contaAutomatica = true;
        }
        else if (proposta == null && ContaEscolhida != null && _contaAutomatica
                 && ContaEscolhida.Nome.Contains("Avenue", StringComparison.OrdinalIgnoreCase))
            // a conta que a tela adivinhou era da Avenue, mas o extrato é do BTG: solta a escolha
            // para o rótulo do «Criar a conta» virar «BTG EUA» e o botão aparecer para a pessoa.
            ContaEscolhida = null;
    }

    /// <summary>
    /// Checks in order: writable now, then an account chosen, then the missing-statement case. The
    /// last step returns FaltaOExtrato, which can be empty when nothing is blocking except having
    /// nothing new.
    /// </summary>
    public string MotivoDoConfirmar
    {
        get
        {
            // An empty reason is returned when confirming is allowed or there is no preview to
            // explain.
            if (PodeConfirmar || Previa == null) return "";
            if (!PodeEscreverAgora) return MotivoDaEscrita;
            if (ContaEscolhida == null)
                return Previa.SoDoBtgEua
                    ? "Escolha a conta do BTG EUA, ou crie a conta, para gravar."
                    : "Escolha a conta em dólar, ou crie a conta, para gravar.";
            if (!TemFaltaOExtrato) return "Nada novo para gravar: os arquivos não trouxeram lançamento nem posição.";
            return FaltaOExtrato;
        }
    }

    public bool SemConta => Contas.Count == 0;

    /// <summary>A conta-corretora da Avenue entre as contas dadas: as que têm «Avenue» no nome ou na
    /// instituição (e não «BTG»); a que recebe o movimento do Avenue Banking fica por último, e a que
    /// carrega aplicação e a «Securities» vêm antes.</summary>
    public static Conta? ContaDaCorretoraAvenue(SqliteConnection conn, IEnumerable<Conta> contas)
    {
        // Matching is case-insensitive and null-tolerant through Ci; an account that matches both
        // names is excluded below.
        bool paraAvenue(Conta c) => Ci(c.Nome, "Avenue") || Ci(c.Instituicao, "Avenue");
        bool paraBtg(Conta c) => Ci(c.Nome, "BTG") || Ci(c.Instituicao, "BTG");

        // For example, Id 5 "Avenue Banking", Id 7 "Avenue" holding investments, and Id 3 "Avenue
        // Securities" without investments. Id 5 sorts last for its name. Id 7 beats Id 3 on the
        // investment key before the Securities key is reached, so Id 7 is returned.
        var daCasa = contas.Where(c => paraAvenue(c) && !paraBtg(c)).ToList();
        if (daCasa.Count == 0) return null;

        HashSet<long> doMovimento;
        HashSet<long> comAplicacao;
        try
        {
            // Accounts mapped to import keys that start with the banking prefix count as the
            // banking account even when their name does not say so.
            doMovimento = conn.Query<long>(
                "SELECT conta_id FROM mapeamento_import WHERE chave_origem LIKE @k",
                new { k = "AVENUE-BANKING|%" }).ToHashSet();
            comAplicacao = conn.Query<long>(
                "SELECT DISTINCT conta_id FROM aplicacao_financeira WHERE conta_id IS NOT NULL").ToHashSet();
        }
        catch (SqliteException)
        {
            // mapeamento_import inexistente neste banco
            doMovimento = new HashSet<long>();
            // With both sets empty, the ordering rests on names and then on the lowest Id.
            comAplicacao = new HashSet<long>();
        }

        // a conta que recebe o «AVENUE BANKING» (pelo movimento ou pelo nome) não é a da corretora: vai por último.
        return daCasa
            .OrderBy(c => doMovimento.Contains(c.Id) || Ci(c.Nome, "Banking") ? 1 : 0)
            .ThenBy(c => comAplicacao.Contains(c.Id) ? 0 : 1)   // a que abriga investimentos
            .ThenBy(c => Ci(c.Nome, "Securities") || Ci(c.Instituicao, "Securities") ? 0 : 1)
            .ThenBy(c => c.Id).First();
    }

    /// <summary>
    /// Case-insensitive substring test that treats a null text as empty.
    /// </summary>
    internal static bool Ci(string? t, string p) => (t ?? "").Contains(p, StringComparison.OrdinalIgnoreCase);

    public static Conta? ContaProposta(SqliteConnection conn, bool soBtgEua)
    {
        // Considers only active USD accounts, re-read from the database rather than taken from the
        // Contas collection.
        var dolar = new ContaRepository(conn).Listar().Where(c => c.Moeda == "USD" && c.Ativa).ToList();
        // Falls back to the first USD account that does not look like the other broker's; the
        // result is null when there is none.
        if (!soBtgEua) return ContaDaCorretoraAvenue(conn, dolar) ?? dolar.FirstOrDefault(c => !DoBtgEua(c));
        return dolar.FirstOrDefault(DoBtgEua);
    }

    internal static bool DoBtgEua(Conta c) => new[] { c.Nome, c.Instituicao ?? "" }.Any(t =>
        t.Contains("BTG", StringComparison.OrdinalIgnoreCase)
        || t.Contains("DriveWealth", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// O que os recibos de câmbio sozinhos não trazem: sem o extrato do mesmo período, gravar
    /// nada é a resposta honesta — e o motivo começa com o que falta de fato, em vez de listar
    /// o que não existe nos arquivos.
    /// </summary>
    public string FaltaOExtrato
    {
        get
        {
            var p = Previa;
            // Reports a missing statement only when exchange receipts were read but produced no
            // lines and no year-end positions.
            if (p == null || p.RecibosDeCambio <= 0 || p.Itens.Count > 0 || p.Posicoes.Count > 0) return "";
            return "Falta o extrato da Avenue (avenue-report-statement.csv ou os Stmt_….pdf): "
                   + (p.RecibosDeCambio == 1 ? "o recibo de câmbio sozinho não grava" : "os recibos de câmbio sozinhos não gravam")
                   + " nada. Inclua o extrato do mesmo período na lista e use «Ler os arquivos» de novo.";
        }
    }

    public bool TemFaltaOExtrato => FaltaOExtrato.Length > 0;

    private void RecarregarContas()
    {
        Contas.Clear();
        foreach (var c in _contas.Listar().Where(c => c.Moeda == "USD" && c.Ativa))
            Contas.Add(c);
        // Keeps the current choice across reloads; only an empty selection is filled with the
        // brokerage account, or else the first USD account.
        var antiga = ContaEscolhida;
        if (ContaEscolhida == null)
        {
            // The setter clears the automatic flag here, and the unnumbered line below sets it
            // again because the screen chose this account itself.
            ContaEscolhida = ContaDaCorretoraAvenue(_conn, Contas) ?? Contas.FirstOrDefault();
        }
        // a conta que a tela escolheu sozinha fica marcada como automática
        if (antiga == null && ContaEscolhida != null) _contaAutomatica = true;
        OnPropertyChanged(nameof(SemConta));
    }

    /// <summary>
    /// The label follows the preview: only-from-the-other-broker gives that account name, and
    /// otherwise, including with no preview, the brokerage name.
    /// </summary>
    public string RotuloDoCriarConta =>
        Previa?.SoDoBtgEua == true ? "Criar a conta «BTG EUA» (USD)" : "Criar a conta «Avenue» (USD)";

    private RelayCommand? _cmdCriarConta;
    /// <summary>
    /// Abre a conta da corretora que recebe o que o extrato traz — a Avenue, ou o BTG EUA
    /// quando a prévia é só dele. Em dólar, na pessoa selecionada.
    /// </summary>
    public RelayCommand CriarContaAvenueCommand =>
        _cmdCriarConta ??= new RelayCommand(() =>
    {
        try
        {
            // Any exception, including one from ExigirEscrita, ends in the catch below and becomes
            // the Resultado text.
            ExigirEscrita();
            var soBtg = Previa?.SoDoBtgEua == true;
            var nome = soBtg ? "BTG EUA" : "Avenue";
            var instituicao = soBtg ? "BTG Pactual EUA" : "Avenue Securities";
            const string tipo = "exterior";
            // A titular da conta nova: a pessoa escolhida na lateral, resolvida pelo cadastro.
            var pessoa = BRABELIX.Data.Services.TitularDaContaNova.Resolver(_conn, Selecao?.Id);
            // A non-null refusal stops creation and asks for the person to be chosen in the side
            // panel; its own message is kept at the front.
            var recusa = BRABELIX.Data.Services.TitularDaContaNova.Recusa(_conn, pessoa, nome);
            if (recusa != null) { Resultado = recusa + " (escolha a pessoa na lateral)"; OnPropertyChanged(nameof(Resultado)); return; }
            var nova = _contas.Inserir(Conta.Nova(nome, tipo, "USD", instituicao), pessoa);
            // The reload keeps the previous selection, so the new account is selected explicitly
            // afterwards, and that counts as a manual choice.
            RecarregarContas();
            ContaEscolhida = Contas.FirstOrDefault(c => c.Id == nova.Id);
            Resultado = $"Conta «{nome}» criada, em dólar{(Selecao?.Nome is { } dono ? ", de " + dono : "")}.";
        }
        catch (Exception e) { Resultado = "Não criei a conta: " + e.Message; }
        OnPropertyChanged(nameof(Resultado));
    });

    /// <summary>
    /// Besides writability, a preview and an account, there must be something to store: new lines,
    /// year-end positions, or at least one exchange line (even if that line is a duplicate).
    /// </summary>
    public bool PodeConfirmar => PodeEscreverAgora && Previa != null && ContaEscolhida != null
        && (Previa.ParaGravar > 0 || Previa.Posicoes.Count > 0 || Previa.Itens.Any(i => i.Linha.Tipo is TipoAvenue.CambioEntrada or TipoAvenue.CambioSaida));

    private AsyncRelayCommand? _cmdConfirmar;
    public AsyncRelayCommand ConfirmarCommand => _cmdConfirmar ??= new AsyncRelayCommand(async () =>
    {
        try
        {
            // A missing preview or account is reported as a message instead of being thrown, so
            // the user gets the instruction text.
            ExigirEscrita();
            if (Previa == null || ContaEscolhida == null) { Resultado = "Analise os arquivos e escolha a conta em dólar antes de gravar."; OnPropertyChanged(nameof(Resultado)); return; }

            // As cotações do BCB destes lançamentos: as operações pela PTAX de venda;
            // o imposto retido lá fora, pela PTAX de compra, no dia do pagamento.
            var ptax = await ResolverPtaxAsync(Previa.DatasComEvento);
            // A separate dictionary is built for the purchase side, because withheld tax is
            // converted by purchase PTAX while events use selling PTAX.
            var ptaxDeCompra = await ResolverPtaxAsync(Previa.DatasComImposto, LadoPtax.Compra);

            // The service receives lookups rather than dictionaries; a date missing from either
            // one gives null, and such dates come back in SemPtax or SemPtaxDeCompra.
            var r = _import.Confirmar(Previa, ContaEscolhida.Id, Selecao?.Id,
                                      data => ptax.TryGetValue(data, out var v) ? v : null,
                                      data => ptaxDeCompra.TryGetValue(data, out var v) ? v : null);
            var msg = $"Gravado: {Plural.De(r.Lancamentos, "lançamento", "lançamentos")} na conta «{ContaEscolhida.Nome}» " +
                      $"e {Plural.De(r.Eventos, "evento do exterior", "eventos do exterior")}" +
                      (r.AplicacoesCriadas > 0 ? $" ({Plural.De(r.AplicacoesCriadas, "aplicação nova", "aplicações novas")})" : "");
            // Each part of the summary is appended only when its counter is positive, so a plain
            // import reads just "Gravado: … ."
            if (r.SaldoAberturaGravado is { } saldo)
                msg += $" · saldo de abertura US$ {saldo.ToString("N2", Br)}";
            if (r.Aberturas > 0) msg += $" · {Plural.De(r.Aberturas, "posição de 31/12 gravada como abertura", "posições de 31/12 gravadas como abertura")}";
            if (r.ComprasCobertasGuardadas > 0) msg += $" · {Plural.De(r.ComprasCobertasGuardadas, "compra ou venda de antes da declaração guardada", "compras ou vendas de antes da declaração guardadas")} para comparar o custo em Relatórios › Relatórios, no link «Conferir a implantação»";
            if (r.DolarDaAberturaCompletado > 0) msg += $" · {Plural.De(r.DolarDaAberturaCompletado, "abertura da declaração ganhou", "aberturas da declaração ganharam")} o custo em dólar pelas compras (o custo em reais declarado não muda)";
            if (r.ComprasPeloRecibo + r.ComprasMistas > 0)
                msg += $" · custo em reais das compras: {r.ComprasPeloRecibo} pelo câmbio do recibo"
                    + (r.ComprasMistas > 0 ? $", {r.ComprasMistas} parte pelo recibo e parte pela PTAX de venda do dia" : "")
                    + $", {r.ComprasPelaPtax} pela PTAX de venda do dia";
            if (r.Estornos > 0) msg += $" · {Plural.De(r.Estornos, "estorno de imposto abateu o imposto retido do dividendo original", "estornos de imposto abateram o imposto retido dos dividendos originais")}";
            if (r.Classificadas > 0) msg += $" · {Plural.De(r.Classificadas, "linha já importada classificada", "linhas já importadas classificadas")} (compra, venda, dividendo, imposto, corretagem)";
            if (r.EventosCompletados > 0) msg += $" · {Plural.De(r.EventosCompletados, "evento completado em linha já importada", "eventos completados em linhas já importadas")}";
            msg += ".";
            if (r.SemPtax.Count > 0)
                msg += $" Sem PTAX em {r.SemPtax.Distinct().Count()} data(s): os eventos dessas datas ficaram de fora — busque a PTAX na tela do Exterior e importe de novo (o que já entrou não duplica, e os eventos que faltam se completam).";
            if (r.SemPtaxDeCompra.Count > 0)
                msg += $" Sem a PTAX de compra em {r.SemPtaxDeCompra.Distinct().Count()} data(s) de imposto retido lá fora: o imposto se converte por ela, no dia do pagamento; o servidor a tem desde 30/07/2026. Para as datas de antes, grave a cotação de compra à mão na tela do Exterior (marque «É a PTAX de compra») e leia os arquivos de novo (a dedupe não duplica).";
            // At most 20 skipped events are listed; for 25 it shows 20 lines and then "… e mais
            // 5".
            if (r.Pulados.Count > 0)
                msg += "\n" + Plural.De(r.Pulados.Count, "evento ficou de fora", "eventos ficaram de fora") + ":\n"
                     + string.Join("\n", r.Pulados.Take(20)) + (r.Pulados.Count > 20 ? $"\n… e mais {r.Pulados.Count - 20}" : "");
            // Re-analysis runs before the message is set, because AnalisarCommand clears
            // Resultado. The new preview then counts the stored lines as duplicates.
            AnalisarCommand.Execute(null);
            Resultado = msg;
        }
        catch (Exception e) { Resultado = "Não gravei: " + e.Message; }
        OnPropertyChanged(nameof(Resultado));
        OnPropertyChanged(nameof(PodeConfirmar));
    });

    /// <summary>Se já há cotação do snapshot gravada para uma data posterior a esta.</summary>
    private bool TemPtaxDepois(string moeda, string data)
        => _conn.ExecuteScalar<long>(
               "SELECT count(*) FROM cotacao_local WHERE ativo_ref=@moeda AND data > @data AND fonte='snapshot'",
               new { moeda, data }) > 0;

    /// <summary>
    /// Returns only dates that got a rate; the others are simply absent. Each distinct date first
    /// tries the cached official rate, then the snapshot (walking back day by day), and then
    /// earlier days already cached.
    /// </summary>
    public async Task<Dictionary<string, decimal>> ResolverPtaxAsync(
        IEnumerable<string> datas, LadoPtax lado = LadoPtax.Venda)
    {
        ExigirEscrita();
        // A PTAX de venda fica sob «USD»; a de compra, sob a chave própria da cotação de compra.
        var moeda = lado == LadoPtax.Compra ? ChaveDeCotacao.PtaxCompra("USD") : "USD";
        // Series name searched in the snapshot, which differs by side just as the storage key
        // above does.
        var serie = NomeDeSerie.Ptax("USD", lado);
        var r = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var data in datas.Distinct())
        {
            var cache = _cotacoes.Oficial(moeda, data);
            // A cached quote is used only if its provider is accepted for tax use; otherwise the
            // date goes on to the snapshot.
            if (cache != null && ProvedorCanonico.AceitaNoFiscal(cache, "Bacen")) { r[data] = cache.Valor; continue; }

            var alvo = DateOnly.Parse(data);

            // Sem cotação no cache: busca no snapshot a data do evento e, sem ela, recua
            // até RecuoMaximoDias dias, gravando a cotação achada.
            if (_fonte != null && string.CompareOrdinal(data, _hojeIso) < 0)
            {
                // For a date of 2024-03-10, this asks for 03-10, 03-09, 03-08 and 03-07, so
                // RecuoMaximoDias of 3 means up to four lookups. A rate found on an earlier day is
                // stored under the original date in the result.
                var recuo = 0;
                while (recuo <= RecuoMaximoDias)
                {
                    var dia = alvo.AddDays(-recuo).ToString("yyyy-MM-dd");
                    SnapshotResposta snap;
                    try { snap = await _fonte.ObterAsync(dia); }
                    catch (Exception) { break; }              // sem aquele dia no snapshot: segue para o pós-data
                    var c = (snap.Cotacoes ?? Array.Empty<SnapshotCotacao>()).FirstOrDefault(x => x.Serie == serie);
                    if (c != null)
                    {
                        // An unparsable, zero or negative value ends the search for this date
                        // instead of trying earlier days; only an optional leading sign and a
                        // decimal point are accepted.
                        if (!decimal.TryParse(c.Valor, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) || v <= 0) break;
                        // The snapshot quote is saved under the day it was found, unless a
                        // snapshot row for that day already exists.
                        if (_cotacoes.Existente(moeda, dia, "snapshot") == null)
                            _cotacoes.Inserir(new CotacaoLocal(0, moeda, dia, v, "snapshot", c.Fonte + " · " + c.ColetadoEm, "", c.Fonte));
                        r[data] = v;
                        break;
                    }
                    recuo++;
                }
            }

            // This fallback runs only when the snapshot already holds a later date for this key.
            // It then reads official cached quotes one to three days before and takes the nearest
            // one accepted for tax use.
            if (!r.ContainsKey(data) && TemPtaxDepois(moeda, data))
            {
                for (var dias = 1; dias <= RecuoMaximoDias; dias++)
                {
                    var o = _cotacoes.Oficial(moeda, DateOnly.Parse(data).AddDays(-dias).ToString("yyyy-MM-dd"));
                    if (o != null && ProvedorCanonico.AceitaNoFiscal(o, "Bacen")) { r[data] = o.Valor; break; }
                }
            }
        }
        return r;
    }

    /// <summary>
    /// Brazilian formatting for money and rates: 1234.5 with "N2" is shown as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
}
