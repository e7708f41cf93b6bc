/*
 * Picks the destination account for an OFX preview, pairs preview lines with entries already in
 * other accounts as transfers, and handles the steps after saving (categorizing or undoing).
 * Setting ContaEscolhida syncs ContaParaMapear and reruns the import service's per-account checks
 * on Previa. CarregarContasDoApp rebuilds ContasDoApp under the SoCartao and SoMoeda filters. It
 * restores the selection through the backing field, so those checks do not rerun.
 * DetectarTransferencias reads Previa, ContaMapeada and Itens, queries _conn for each included
 * line, and marks each line as united, ambiguous, or same-owner.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pipeline;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Importação OFX: escolhe a conta de destino, vê a prévia e grava.
/// </summary>
public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>
    /// Narrows transfer candidates using the institution names in the bank memo. First it collects
    /// the words of active accounts' institutions that appear word for word in the normalized memo.
    /// It then keeps a candidate only if its account's institution has no words, or shares a word
    /// with those named institutions or with the memo. Example: the memo contains "alfa", the
    /// institution of some active account. A candidate whose institution words are {beta} is
    /// dropped, while one with {alfa} or with no institution stays.
    /// </summary>
    private System.Collections.Generic.List<(long Id, string Nome, string Data, string Doc)> PeloHistoricoDaInstituicao(
        string memo, System.Collections.Generic.List<(long Id, string Nome, string Data, string Doc)> livres)
    {
        // An empty list or a blank memo returns the same list instance unchanged.
        if (livres.Count == 0 || string.IsNullOrWhiteSpace(memo)) return livres;
        var doHistorico = BRABELIX.Data.Repositories.RegraDeCategoriaRepository
            .Normalizar(memo).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);
        var nomeadas = _conn.Query<string>(
                "SELECT DISTINCT instituicao FROM conta WHERE ativa=1 AND instituicao IS NOT NULL")
            .SelectMany(PalavrasDaInstituicao)
            .Where(doHistorico.Contains) // o histórico TEM a instituição, palavra por palavra
            .ToHashSet(StringComparer.Ordinal);
        // When the memo names no known institution there is nothing to filter by, so every
        // candidate survives.
        if (nomeadas.Count == 0) return livres;
        // One query fetches the institution of every candidate's account; Dapper expands the array
        // into the IN list.
        var instDaPerna = _conn.Query<(long Id, string Inst)>(
                "SELECT l.id, c.instituicao FROM lancamento l JOIN conta c ON c.id = l.conta_id WHERE l.id IN @ids",
                new { ids = livres.Select(x => x.Id).ToArray() })
            .ToDictionary(x => x.Id, x => x.Inst);
        return livres.Where(x =>
        {
            var inst = PalavrasDaInstituicao(instDaPerna.GetValueOrDefault(x.Id));
            return inst.Count == 0 || inst.Overlaps(nomeadas) || inst.Overlaps(doHistorico);
        }).ToList();
    }

    /// <summary>
    /// Rebuilds every transfer suggestion in the preview from scratch, so it can run again after
    /// the account or the items change.
    /// </summary>
    private void DetectarTransferencias()
    {
        if (Previa is null || ContaMapeada is not { } contaDest) return;

        // With no preferences service the detection always runs; only an explicit preference turns
        // it off.
        if (_prefs is not null && !_prefs.Atual.DetectarTransferenciaNoImport) return;
        // Captures lines where the user switched off «unir» on a suggested pair, before the reset
        // below erases that pair id. If the same pair comes back, the choice is kept.
        var desunidos = Itens.Where(i => i.ParCandidatoId is not null && !i.Unir)
            .ToDictionary(i => i, i => i.ParCandidatoId!.Value);

        foreach (var item in Itens) { item.LimparCandidato(); item.LimparMesmaPessoa(); }

        // Accounts offered when the other side is missing: active, not a card, not the
        // destination, and in the destination's currency.
        var contas = _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa)>(
                "SELECT c.id, c.nome, c.tipo, p.nome FROM conta c " +
                "LEFT JOIN pessoa p ON p.id = c.pessoa_id " +
                "WHERE c.ativa = 1 AND c.tipo <> 'cartao' AND c.id <> @conta " +
                "AND c.moeda = (SELECT moeda FROM conta WHERE id = @conta) " +
                "ORDER BY c.nome", new { conta = contaDest })
            .Select(c => new ContaDoApp(c.Id, c.Nome, c.Tipo, c.Pessoa)).ToList();

        var br = CultureInfo.GetCultureInfo("pt-BR");
        // Each existing entry can pair with only one imported line; lines earlier in Itens claim
        // their match first.
        var usados = new HashSet<long>();
        var destEhCartao = _conn.ExecuteScalar<string>(
            "SELECT tipo FROM conta WHERE id=@c", new { c = contaDest }) == "cartao";
        foreach (var item in Itens.Where(i => i.Incluir))
        {
            var t = item.Item.Transacao;
            // Zero-value lines are never treated as transfers.
            if (t.Valor == 0) continue;
            // On a card destination only positive values are considered.
            if (destEhCartao && t.Valor < 0) continue;
            // If the memo carries a "done on" date, it widens the search window backwards;
            // otherwise the posting date is used twice.
            var conciliacaoData = ConciliacaoDoOpenFinance.DataFeitoEm(t.Memo, t.DataIso) ?? t.DataIso;
            // Candidates must be in another account, not already in a transfer, in the same
            // currency, and have the opposite value within half a cent. For example, an imported
            // -150.00 matches an existing +150.00, since their sum is 0. For a line on day D whose
            // memo gives day F, the window is F-2 through D+2. It stretches to D+4 only for
            // entries whose description contains "(feito em ". Results are ordered by distance in
            // days, then by id, so the closest entry comes first.
            var livres = _conn.Query<(long Id, string Nome, string Data, string Doc)>(
                    @"SELECT l.id AS Id, c.nome AS Nome, l.data AS Data,
                             COALESCE(p.cpf, p.cnpj) AS Doc
                      FROM lancamento l JOIN conta c ON c.id = l.conta_id
                      LEFT JOIN pessoa p ON p.id = c.pessoa_id
                      WHERE l.conta_id <> @conta AND l.transferencia_id IS NULL
                        AND NOT (c.tipo = 'cartao' AND CAST(l.valor AS REAL) < 0)
                        AND " + BRABELIX.Data.Domain.DataCalendario.SqlLente("l.data") + @"
                        AND c.moeda = (SELECT moeda FROM conta WHERE id = @conta)
                        AND abs(CAST(l.valor AS REAL) + CAST(@valor AS REAL)) < 0.005
                        AND l.data BETWEEN min(COALESCE(date(@ini,'-2 day'), date(@data,'-2 day')),
                                               date(@data,'-2 day')) AND date(@data,'+4 day')
                        AND (l.data BETWEEN date(@ini,'-2 day') AND date(@data,'+2 day')
                             OR (l.descricao LIKE '%(feito em %' AND l.data BETWEEN date(@data,'-2 day') AND date(@data,'+4 day')))
                      ORDER BY abs(julianday(l.data) - julianday(@data)), l.id",
                    new { conta = contaDest, valor = t.Valor, data = t.DataIso, ini = conciliacaoData })
                .AsList()
                .Where(x => !usados.Contains(x.Id))
                .ToList();
            livres = SoPagamentoDeFaturaNoCartao(livres, destEhCartao, t.Memo);
            livres = PeloHistoricoDaInstituicao(t.Memo, livres);

            string? doc = null;
            if (t.FitId is { } fitId && DocumentosExternos is { } documentos
                && documentos.TryGetValue(fitId, out var externo))
                doc = externo;

            // Candidates without a strength, or with strength Fora, are discarded.
            var forca = ForcaDosPares(contaDest, t.Memo, t.Valor, livres, doc);
            livres = livres.Where(x => forca.TryGetValue(x.Id, out var f) && f != ForcaDoPar.Fora).ToList();
            // A match by the external document settles ambiguity: that single candidate replaces
            // the list, so no "more than one line" warning appears.
            if (EscolherPeloDocumento(livres, doc) is { } peloDocumento)
                livres = new List<(long Id, string Nome, string Data, string Doc)> { peloDocumento };

            // On an empty list FirstOrDefault yields a tuple with Id 0, which the next check uses
            // as "no pair".
            var par = livres.FirstOrDefault();
            if (par.Id == 0)
            {
                var doTitular = TemONomeDoTitular(item);
                // A line the user took out of transfers gets no same-owner or base-person marking.
                if (item.SaiuDaTransferenciaPeloUsuario) continue;
                if (doTitular || EhDaMesmaPessoa(item, doc))
                {
                    if (doTitular)
                        MarcarTransferenciaDoTitular(item, contas);
                    else
                        item.MarcarDaMesmaPessoa(
                            "Transferência entre contas suas, e a conta do outro lado não está no BRABELIX: escolha a conta, ou dê o nome de uma conta nova sem conexão, para o dinheiro não virar gasto nem receita. Sem escolha, a linha entra como lançamento comum.",
                            contas);
                }
                else if (doc is not null && PessoaDaBase(doc) is { } pessoa)
                {
                    // Only a note is set, with no candidate, so the line imports as an ordinary
                    // entry.
                    item.Nota = "movimento com " + pessoa + ", da sua base — a conta do outro lado não está no BRABELIX; se for de vocês, ligue-a pelo Open Finance para a transferência se unir";
                    item.Renotificar();
                }
                continue;
            }

            // Reserve the pair before the next line is processed, so it cannot be matched twice.
            usados.Add(par.Id);
            // Shows the pair date as dd/MM/yyyy; an unparseable value is shown as stored.
            var quando = DateTime.TryParse(par.Data, out var dataPar)
                ? dataPar.ToString("dd/MM/yyyy", br)
                : par.Data;
            // With several candidates nothing is united automatically. The message names the first
            // candidate and at most two others.
            if (livres.Count > 1)
            {
                var outras = string.Join(", ", livres.Skip(1).Take(2).Select(x => "«" + x.Nome + "»"));
                item.MarcarCandidatoTransferencia(par.Id,
                    $"Pode ser transferência, mas há mais de uma linha possível: «{par.Nome}» ({quando}) e {outras}. " +
                    "Veio sem unir: ligue «unir» para unir à primeira, ou importe sem unir e una depois no extrato.",
                    false, par.Nome);
            }
            else if (forca.GetValueOrDefault(par.Id) == ForcaDoPar.SemUnir)
            {
                // A SemUnir strength flags the pair but leaves «unir» off.
                item.MarcarCandidatoTransferencia(par.Id, FraseDoParSemUnir(par.Id, par.Nome, quando, t.Valor), false, par.Nome);
            }
            else
            {
                // A single strong candidate is marked for uniting by default.
                item.MarcarCandidatoTransferencia(par.Id,
                    $"Será unida à linha que já existe em «{par.Nome}» ({quando}) como transferência, nem receita nem despesa. " +
                    "Desligue «unir» para importar sem unir; desmarque a linha para não importar.",
                    true, par.Nome);
                // The user had switched this exact pair off before the re-run, so it stays off.
                if (desunidos.TryGetValue(item, out var antes) && antes == par.Id)
                    item.Unir = false;
                if (item.SaiuDaTransferenciaPeloUsuario)
                    item.Unir = false;
            }
        }

        RefazerTransferenciasPeloUsuario();
        OnPropertyChanged(nameof(CandidatosTransferencia));
        OnPropertyChanged(nameof(TemCandidatos));
        OnPropertyChanged(nameof(TransferenciasAUnir));
    }

    public long ContaParaMapear
    {
        get => _contaParaMapear;
        set => SetProperty(ref _contaParaMapear, value);
    }

    /// <summary>
    /// Null lists all accounts, true only cards, and false only non-card accounts.
    /// </summary>
    public bool? SoCartao
    {
        get => _soCartao;
        set
        {
            // The list reloads only when the value actually changes.
            if (SetProperty(ref _soCartao, value)) CarregarContasDoApp();
        }
    }

    public string SoMoeda
    {
        get => _soMoeda;
        set
        {
            if (SetProperty(ref _soMoeda, value)) CarregarContasDoApp();
        }
    }

    /// <summary>
    /// The selected destination account; changing it reruns everything in the preview that depends
    /// on the account.
    /// </summary>
    public ContaDoApp ContaEscolhida
    {
        get => _contaEscolhida;
        set
        {
            // Setting the same account again does nothing, so the import checks below do not
            // repeat.
            if (!SetProperty(ref _contaEscolhida, value)) return;
            OnPropertyChanged(nameof(DeQuemDaContaEscolhida));
            OnPropertyChanged(nameof(TemDeQuemDaContaEscolhida));
            ContaParaMapear = value?.Id ?? 0;
            AoTrocarContaDoArquivo();
            AtualizarPertinencias();
            // The service's per-account passes run only when a preview exists and an account is
            // chosen. Afterwards every row and the summary are refreshed, because the passes
            // change item state without notifying.
            if (Previa is { } previa && value is not null)
            {
                _import.RedecidirSinteticosPelaConta(previa, value.Id);
                JaLancados = _import.CasarComOutraFonte(previa, value.Id);
                VozDoPeriodoJaNaConta = _import.VozDoPeriodoJaNaConta(previa, value.Id);
                _import.MarcarPossiveisRepeticoes(previa, value.Id);
                _import.DesmarcarAntesDoSaldoInicial(previa, value.Id);
                foreach (var item in Itens) item.Renotificar();
                NotificarResumo();
            }
        }
    }

    public bool SemContaDoTipo => ContasDoApp.Count == 0;

    public string VozDoPeriodoJaNaConta
    {
        get => _vozDoPeriodoJaNaConta;
        private set => SetProperty(ref _vozDoPeriodoJaNaConta, value);
    }

    public string AvisoDaContaLembrada
    {
        get => _avisoDaContaLembrada;
        private set => SetProperty(ref _avisoDaContaLembrada, value);
    }

    /// <summary>
    /// Returns null when the currency is absent, not three letters, or BRL, case-insensitively;
    /// "usd" becomes "USD".
    /// </summary>
    public string? MoedaDoArquivo
    {
        get
        {
            var moeda = Previa?.Moeda;
            if (moeda is null || moeda.Length != 3 || string.Equals(moeda, "BRL", StringComparison.OrdinalIgnoreCase))
                return null;
            return moeda.ToUpperInvariant();
        }
    }

    /// <summary>
    /// True only for a foreign file currency that no active, unarchived account uses; the count
    /// query runs on every read.
    /// </summary>
    public bool PedeContaNaMoeda
    {
        get
        {
            var moeda = MoedaDoArquivo;
            if (moeda is null) return false;
            return _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM conta WHERE ativa=1 AND arquivada_em IS NULL AND upper(moeda)=@m",
                new { m = moeda }) == 0;
        }
    }

    public string RotuloCriarContaNaMoeda =>
        MoedaDoArquivo == "USD" ? "Criar a conta em dólar" : "Criar a conta em " + MoedaDoArquivo;

    /// <summary>
    /// One specific BankId gets a fixed account name; any other file gets "Conta em" plus the
    /// currency code.
    /// </summary>
    private string NomeDaContaNaMoeda =>
        Previa?.BankId == "AVENUE-BANKING" ? "Avenue Banking" : "Conta em " + MoedaDoArquivo;

    /// <summary>
    /// Creates an "exterior" account in the file's currency for the holder resolved from the screen
    /// and selects it. If the holder is refused, the reason goes to ErroLeitura and nothing is
    /// inserted.
    /// </summary>
    public RelayCommand CriarContaNaMoedaCommand => _cmdCriarContaNaMoeda ??= new RelayCommand(() =>
    {
        var moeda = MoedaDoArquivo;
        if (moeda is null) return;
        try
        {
            ExigirEscrita();
            var nome = NomeDaContaNaMoeda;
            var instituicao = nome == "Avenue Banking" ? "Avenue Securities" : null;
            var titular = TitularDaContaNova.Resolver(_conn, PessoaDaNovaConta?.Id);
            var recusa = TitularDaContaNova.Recusa(_conn, titular, nome);
            if (recusa is not null)
            {
                ErroLeitura = recusa + " (a pessoa fica no «De quem é» desta tela)";
                return;
            }
            var nova = new ContaRepository(_conn, null)
                .Inserir(Conta.Nova(nome, "exterior", moeda, instituicao), titular);
            // Clears the card filter so the new non-card account can appear. The explicit reload
            // covers the case where the filter was already null and the setter did not reload.
            SoCartao = null;
            CarregarContasDoApp();
            // Going through the ContaEscolhida setter runs the per-account preview checks for the
            // new account.
            ContaEscolhida = ContasDoApp.FirstOrDefault(c => c.Id == nova.Id);
            ErroLeitura = $"Conta «{nome}» criada, em {(moeda == "USD" ? "dólar" : moeda)}, e escolhida para receber. Confira a pessoa dela em Cadastros › Contas.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErroLeitura = "Não criei a conta: " + ex.Message;
        }
        OnPropertyChanged(nameof(ErroLeitura));
        // PedeContaNaMoeda is read from the database, so it is re-announced after the insert, or
        // after a failure.
        OnPropertyChanged(nameof(PedeContaNaMoeda));
    });

    public string AvisoSemConta =>
        SoCartao.GetValueOrDefault()
            ? "Nenhuma conta do tipo cartão de crédito no cadastro — crie uma em Cadastros › Contas e volte."
            : "Nenhuma conta no cadastro para receber — crie uma em Cadastros › Contas e volte.";

    /// <summary>
    /// Reloads active, unarchived accounts by name under the card and currency filters. It keeps
    /// the current choice if that account still passes them.
    /// </summary>
    public void CarregarContasDoApp()
    {
        var escolhida = ContaEscolhida?.Id;
        var todas = _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa, string Moeda)>(
                "SELECT c.id, c.nome, c.tipo, p.nome, c.moeda FROM conta c " +
                "LEFT JOIN pessoa p ON p.id = c.pessoa_id " +
                "WHERE c.ativa = 1 AND c.arquivada_em IS NULL ORDER BY c.nome")
            .ToList();
        ContasDoApp.Clear();
        foreach (var (id, nome, tipo, pessoa, moeda) in todas)
        {
            if (SoCartao is { } soCartao && (tipo == "cartao") != soCartao) continue;
            // A null SoMoeda accepts every currency; otherwise OpenFinanceViewModel.MesmaMoeda
            // decides.
            if (SoMoeda is null || OpenFinanceViewModel.MesmaMoeda(SoMoeda, moeda))
                ContasDoApp.Add(new ContaDoApp(id, nome, tipo, pessoa));
        }
        // The backing fields are written directly, bypassing the setter, so a reload never reruns
        // the preview checks. A choice filtered out of the list becomes null.
        _contaEscolhida = escolhida is { } idEscolhida
            ? ContasDoApp.FirstOrDefault(c => c.Id == idEscolhida)
            : null;
        _contaParaMapear = _contaEscolhida?.Id ?? 0;
        OnPropertyChanged(nameof(ContaEscolhida));
        OnPropertyChanged(nameof(ContaParaMapear));
        OnPropertyChanged(nameof(SemContaDoTipo));
        OnPropertyChanged(nameof(AvisoSemConta));
        OnPropertyChanged(nameof(DeQuemDaContaEscolhida));
        OnPropertyChanged(nameof(TemDeQuemDaContaEscolhida));
    }

    /// <summary>
    /// A remembered account counts only while it is active and not archived.
    /// </summary>
    public long? ContaLembradaDe(string chaveOrigem) =>
        ContaLembradaMesmoArquivada(chaveOrigem) is { } id && ContaViva(id) ? id : null;

    public long? ContaLembradaMesmoArquivada(string chaveOrigem) => _mapa.ContaDe(chaveOrigem);

    private bool ContaViva(long id) =>
        _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM conta WHERE id=@id AND ativa=1 AND arquivada_em IS NULL", new { id }) > 0;

    /// <summary>
    /// Returns the remembered account's name only when that account exists in the mapping but is no
    /// longer usable. It returns null when nothing is remembered or the account is still live.
    /// </summary>
    public string? ContaLembradaArquivada(string chaveOrigem)
    {
        if (ContaLembradaMesmoArquivada(chaveOrigem) is not { } id || ContaViva(id)) return null;
        return _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id });
    }

    /// <summary>
    /// Selects the remembered account if it is live and present in the filtered list; otherwise it
    /// clears the choice through the setter.
    /// </summary>
    public void EscolherLembrada(string chaveOrigem)
    {
        ContaEscolhida = ContaLembradaDe(chaveOrigem) is { } id
            ? ContasDoApp.FirstOrDefault(c => c.Id == id)
            : null;
    }

    /// <summary>
    /// Finds the most recent import of the given type, by highest id, that left entries in the
    /// account, and counts them. It returns null when there is none; imports with no entries there
    /// are excluded by the join.
    /// </summary>
    public (long Origem, string Quando, long Qtd)? UltimaImportacaoDe(long contaId, string tipo = "open-finance") =>
        _conn.QueryFirstOrDefault<(long Origem, string Quando, long Qtd)?>(
            "SELECT o.id, o.importado_em, count(l.id) FROM origem_import o " +
            "JOIN lancamento l ON l.origem_id = o.id " +
            "WHERE o.tipo = @tipo AND l.conta_id = @contaId " +
            "GROUP BY o.id ORDER BY o.id DESC LIMIT 1",
            new { tipo, contaId });

    public ImportacaoDesfeita Desfazer(long origemId)
    {
        ExigirEscrita();
        return _import.Desfazer(origemId);
    }

    /// <summary>
    /// Resets the preview state; afterwards DetectarTransferencias returns immediately until a new
    /// preview and account are set.
    /// </summary>
    public void LimparPrevia()
    {
        Previa = null;
        Itens.Clear();
        ContaMapeada = null;
        ParouParaConferir = false;
        OnPropertyChanged(nameof(Previa));
        NotificarResumo();
    }

    public RelatorioImport UltimoRelatorio { get; private set; }

    public Func<string, string> Navegar { get; set; }

    /// <summary>
    /// Saved entries minus categorized ones, never below zero; with no report the value is 0.
    /// </summary>
    public int SemCategoriaGravados =>
        UltimoRelatorio is { } relatorio ? Math.Max(0, relatorio.Gravados - relatorio.Categorizados) : 0;

    /// <summary>
    /// Needs a navigation callback, a saved account id and at least one uncategorized entry.
    /// </summary>
    public bool PodeCategorizar => Navegar is not null && _contaGravada is long && SemCategoriaGravados > 0;

    public string RotuloCategorizar =>
        SemCategoriaGravados == 1
            ? "Categorizar o 1 sem categoria"
            : $"Categorizar os {SemCategoriaGravados} sem categoria";

    public RelayCommand CategorizarCommand => _cmdCategorizar ??= new RelayCommand(() =>
    {
        if (Navegar is null || _contaGravada is not { } conta) return;
        // The callback receives the route to the saved account's uncategorized entries; a non-null
        // answer replaces the result text.
        var resultado = Navegar(PseudoRota.ContaSemCategoria(conta));
        if (resultado is not null)
        {
            ResultadoImport = resultado;
            OnPropertyChanged(nameof(ResultadoImport));
        }
    });

    private void NotificarCategorizar()
    {
        foreach (var nome in new[]
                 {
                     nameof(SemCategoriaGravados), nameof(PodeCategorizar), nameof(RotuloCategorizar),
                     nameof(TemResultado), nameof(PodeDesfazerEstaImportacao)
                 })
            OnPropertyChanged(nome);
        NotificarResultadoAnterior();
    }

    /// <summary>
    /// False after this import has been undone, or when nothing was saved or the report has no
    /// origin id.
    /// </summary>
    public bool PodeDesfazerEstaImportacao =>
        !_ultimaDesfeita && UltimoRelatorio is { Gravados: > 0 } relatorio && relatorio.OrigemId.HasValue;

    public RelayCommand DesfazerEstaImportacaoCommand => _cmdDesfazerEstaImportacao ??= new RelayCommand(() =>
    {
        if (UltimoRelatorio?.OrigemId is not { } origem) return;
        try
        {
            var desfeita = Desfazer(origem);
            // Clearing the saved account makes PodeCategorizar false, since the entries no longer
            // exist.
            _ultimaDesfeita = true;
            _contaGravada = null;
            ResultadoImport = "Importação desfeita: "
                + Plural.De(desfeita.Removidos, "lançamento saiu", "lançamentos saíram")
                + " da conta"
                + (desfeita.ParesDesfeitos > 0
                    ? " · " + Plural.De(desfeita.ParesDesfeitos, "transferência desunida", "transferências desunidas")
                    : "")
                + ".";
        }
        catch (Exception ex)
        {
            // Failures are turned into a message by MensagemDeErroDaBase; the undo flag stays
            // false, so the user can try again.
            ResultadoImport = "Não deu para desfazer a importação: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
        // These notifications run after success and after failure alike.
        OnPropertyChanged(nameof(ResultadoImport));
        NotificarCategorizar();
        AoDesfazerNaFila();
    });

    public string ResultadoImport
    {
        get => _resultadoImport;
        // The setter raises only TemResultado, so callers must announce ResultadoImport
        // themselves, as the commands above do.
        private set
        {
            _resultadoImport = value;
            OnPropertyChanged(nameof(TemResultado));
        }
    }
}
