/*
 * Builds the state behind a screen that lists stock trades and corporate events of one asset or of
 * all assets, each row showing the running quantity and average price, and that records purchases,
 * sales, corporate events and dividend-type income, plus option series that lack an expiry. The
 * constructor creates every repository and service on the one shared SqliteConnection, then loads
 * the accounts, the asset list, the option text, the grid filters and the grid itself. Each write
 * goes through ExigirEscrita and a repository. It then calls Atualizar, which rebuilds the filter
 * lists, the grid rows (through PosicaoService) and the income list. Trade, event and edit flows
 * also call RecalculoDeApuracaoRv.AposMudanca for the affected month. Writes that could leave a
 * sale without the shares behind it run inside Atomico.ExecutarSe with a before-and-after
 * AlgumaVendaSemLastro check. Deletes need two clicks, tracked in _exclusaoPendente and
 * _excluirProvento.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A tela de Operações e Proventos. A grade mostra as operações de um ativo (ou de todos), com a posição
/// e o preço médio depois de cada linha. Na mesma tela se registram operações, eventos corporativos e
/// proventos, e se acompanham as opções de ações.
/// </summary>
public sealed class OperacoesViewModel : ViewModelBase
{
    /// <summary>
    /// One connection shared by every repository and service built in the constructor, and queried
    /// directly with Dapper for the small lookups in this class.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly AtivoRepository _ativos;
    private readonly OperacaoRepository _ops;
    private readonly ProventoRepository _proventos;
    private readonly PosicaoService _posicao;
    /// <summary>
    /// Count of option operations found by the last MontarOpcoes run; TituloDasOpcoes shows it in
    /// parentheses. A SqliteException leaves it at its previous value.
    /// </summary>
    private int _operacoesDeOpcao;

    private RelayCommand _cmdInformarVencimentoDaSerie;
    /// <summary>
    /// The asset selected in the combo. Several methods set this field directly and raise the
    /// notification themselves, so that the setter's grid reload does not run a second time.
    /// </summary>
    private AtivoOpcao _ativoEscolhido;
    private long? _ativoDaGrade;

    /// <summary>Opções de ações cuja série não traz vencimento.</summary>
    public IReadOnlyList<SerieSemVencimento> SeriesSemVencimento { get; private set; } = System.Array.Empty<SerieSemVencimento>();

    /// <summary>
    /// Index into SeriesSemVencimento of the chosen series; -1 when the list is empty or nothing is
    /// chosen.
    /// </summary>
    private int _serieSemVencimento = -1;

    /// <summary>
    /// hojeIso, when given, must be yyyy-MM-dd. It replaces today's date both as the form's default
    /// date and as the reference for the future-date warning. ativoInicial opens the grid on that
    /// asset instead of on all assets.
    /// </summary>
    public OperacoesViewModel(SqliteConnection conn, string hojeIso = null, long? ativoInicial = null)
    {
        _conn = conn;
        _ativos = new AtivoRepository(conn);
        _ops = new OperacaoRepository(conn);
        // The services for cash entries, events and the recalculation of the monthly assessment
        // must exist before CarregarContasDaOperacao and the grid loads below, because those paths
        // use these fields.
        _perna = new PernaDoDinheiroService(conn);
        _proventos = new ProventoRepository(conn);
        _posicao = new PosicaoService(conn);
        _eventos = new EventoCorporativoRepository(conn);
        _recalculo = new Services.RecalculoDeApuracaoRv(conn);
        // Loaded before the grid so that ContaDaOperacaoEscolhida already holds the default
        // account when the form first shows.
        CarregarContasDaOperacao();
        // The grid's delete and edit buttons call back into this class: PedirExclusaoPelaTela gets
        // negative ids for events, and EditarOperacaoPelaTela gets operation ids.
        Tronco = new TroncoDoExtratoVM("investimento") { AoExcluir = PedirExclusaoPelaTela, AoEditar = EditarOperacaoPelaTela };
        // The six extra columns match, in order, the six-item string arrays built for each row in
        // LinhasDoAtivo: quantity, price, costs, total, average price and accumulated quantity.
        Tronco.UsarGradePropria(new[] { "Qtde", "Preço", "Custos", "Total", "Preço médio", "Posição (qtde)" }, "Data");
        // The same ISO day feeds the form date, in screen format, and _hojeDoAviso, kept as ISO so
        // AvisoDaDataDaOperacao can compare it with the ISO date of an operation.
        _novaData = BRABELIX.Vocabulario.DataDoDominio.ParaTela(hojeIso ?? System.DateTime.Today.ToString("yyyy-MM-dd"));
        _hojeDoAviso = hojeIso ?? System.DateTime.Today.ToString("yyyy-MM-dd");
        // The income form starts on the same date as the trade form.
        _provData = _novaData;
        AtivosDisponiveis = Ativos();
        OpcoesDeAcoes = MontarOpcoes();
        MontarSeriesSemVencimento();
        RecarregarFiltrosDaGrade();
        // Sets the field rather than AtivoEscolhido, because the setter would reload the grid and
        // then CarregarDe would reload it again. CarregarDe then finds the field already matching
        // and only loads once.
        if (ativoInicial is { } id)
        {
            _ativoEscolhido = AtivosDisponiveis.FirstOrDefault(a => a.Id == id);
            CarregarDe(id);
            return;
        }
        // Without an initial asset the grid opens with all assets, since _ativoDaGrade is still
        // null.
        RecarregarGrade();
    }

    /// <summary>
    /// Built once and cached in the field. An InvalidOperationException from the call is shown in
    /// VozDoVencimento instead of escaping the command; other exception types are not caught here.
    /// </summary>
    public RelayCommand InformarVencimentoDaSerieCommand => _cmdInformarVencimentoDaSerie ??= new RelayCommand(() =>
    {
        try
        {
            InformarVencimentoDaSerie();
        }
        catch (System.InvalidOperationException e)
        {
            VozDoVencimento = e.Message;
        }
    });

    /// <summary>Grava na série a data que a nota de corretagem traz.</summary>
    public bool InformarVencimentoDaSerie()
    {
        // The write check runs before any validation, so on a read-only base even an empty choice
        // ends in the exception path rather than in a validation message.
        ExigirEscrita();
        // The bounds check covers both -1, when nothing is chosen, and an index left over from a
        // longer list before MontarSeriesSemVencimento rebuilt it.
        if (_serieSemVencimento < 0 || _serieSemVencimento >= SeriesSemVencimento.Count)
        {
            VozDoVencimento = "Escolha a série na lista.";
            return false;
        }
        // LerParaIso returns null for text it cannot read as a date, and that null is the only
        // failure case checked before writing.
        var iso = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(VencimentoDaSerieTexto);
        if (iso is null) { VozDoVencimento = "Informe a data do vencimento como dd/mm/aaaa, a que está na nota de corretagem."; return false; }
        var serie = SeriesSemVencimento[_serieSemVencimento];
        // A false return from InformarVencimento is read as the series id no longer existing in
        // the base.
        if (!new OpcaoRepository(_conn).InformarVencimento(serie.Id, iso)) { VozDoVencimento = "A série não foi encontrada. Feche e abra a tela."; return false; }
        // With an expiry now stored, the option text shows "vence em …" for this series, and
        // MontarSeriesSemVencimento drops it from the list of series without expiry.
        OpcoesDeAcoes = MontarOpcoes();
        OnPropertyChanged(nameof(OpcoesDeAcoes));
        OnPropertyChanged(nameof(TemOpcoes));
        OnPropertyChanged(nameof(TituloDasOpcoes));
        // Rebuilding the list also resets the choice to its first entry and refills the date text
        // from that entry's suggestion.
        MontarSeriesSemVencimento();
        VozDoVencimento = $"O vencimento de {serie.Rotulo} ficou em {BRABELIX.Vocabulario.DataDoDominio.ParaTela(iso)}. A apuração do mês do vencimento passa a ter " +
            "o resultado da série; se esse mês já tem apuração gravada, use «Recomputar gravada» na apuração de renda variável.";
        return true;
    }
    public string VencimentoDaSerieTexto
    {
        get => _vencimentoDaSerieTexto;
        set => SetProperty(ref _vencimentoDaSerieTexto, value ?? "");
    }
    private string _vencimentoDaSerieTexto = "";

    /// <summary>
    /// One option series that has operations but no expiry. Rotulo is the code and nature shown in
    /// the combo; Sugestao is a suggested date already in screen format, or empty.
    /// </summary>
    public sealed record SerieSemVencimento(long Id, string Rotulo, string Sugestao);

    /// <summary>
    /// One grid row before display. Iso and Conta feed the month and account filter, EhEvento keeps
    /// events out of the Operacoes collection, Op is the trade or the event's synthetic operation,
    /// and Linha is the built row.
    /// </summary>
    private readonly record struct LinhaDaGrade(string Iso, long? Conta, bool EhEvento, Operacao Op, LinhaDoTronco Linha);

    public IReadOnlyList<string> OpcoesDeAcoes { get; private set; }
    public bool TemOpcoes => OpcoesDeAcoes.Count > 0;
    public string TituloDasOpcoes => $"Opções de ações ({_operacoesDeOpcao})";
    /// <summary>
    /// Builds the option section as plain text lines. For each series there is a header with code,
    /// nature, expiry and strike, then one indented line per operation, then the service's result
    /// sentences. On a SqliteException the section is empty.
    /// </summary>
    private IReadOnlyList<string> MontarOpcoes()
    {
        try
        {
            var ops = new OpcaoRepository(_conn);
            var operacoes = ops.Operacoes();
            _operacoesDeOpcao = operacoes.Count;
            // With no operations the series and history queries are skipped entirely, and
            // TemOpcoes becomes false.
            if (operacoes.Count == 0 ) return System.Array.Empty<string>();
            var series = ops.Series().ToDictionary(s => s.Id);
            var historia = new OpcoesDeAcoesService(_conn).Historia();
            var linhas = new List<string>();
            // Groups are sorted by series code with ordinal comparison. A group whose series is
            // missing sorts under the empty string, that is first, but the next line skips it, so
            // it never prints.
            foreach (var grupo in operacoes.GroupBy(o => o.SerieId).OrderBy(g => series.TryGetValue(g.Key, out var s) ? s.Codigo : "", System.StringComparer.Ordinal))
            {
                if (!series.TryGetValue(grupo.Key, out var s)) continue;
                // An expiry stored as a ten-character yyyy-MM-dd string is rearranged by slicing:
                // characters 8–9 give the day, 5–6 the month and 0–3 the year, giving dd/mm/yyyy.
                // Any other length prints the "not informed" text.
                var vence = s.Vencimento is { Length: 10 } v
                    ? $"vence em {v[8..10]}/{v[5..7]}/{v[..4]}"
                    : "vencimento ainda não informado";
                linhas.Add($"{s.Codigo} · {s.Natureza} · {vence}" + (s.Strike is { } k ? " · preço de exercício " + k.ToString("N2", BrEntrada) : ""));
                foreach (var o in grupo)
                {
                    // Operation dates get the same slicing. Shorter strings are shown unchanged,
                    // so a malformed date does not throw an index error.
                    var data = o.Data.Length >= 10 ? $"{o.Data[8..10]}/{o.Data[5..7]}/{o.Data[..4]}" : o.Data;
                    // An exercise line carries no premium or costs because the share purchase
                    // itself is in the operations grid. Other types print quantity, premium and
                    // costs, and add the IRRF only when it is non-zero.
                    linhas.Add(o.Tipo == "exercicio"
                        ? $"   {data} · exercício de {o.Quantidade.ToString("N0", BrEntrada)} — a ação entrou em Operações pelo preço de exercício ajustado pelo prêmio"
                        : $"   {data} · {o.Tipo} de {o.Quantidade.ToString("N0", BrEntrada)} a {o.Premio.ToString("N2", BrEntrada)} (prêmio) · custos {o.Custos.ToString("N2", BrEntrada)}" + (o.Irrf != 0 ? " · IRRF " + o.Irrf.ToString("N2", BrEntrada) : ""));
                }
                // Only the history results of this series are listed, and those whose Natureza is
                // "lançamento" are left out.
                foreach (var r in historia.Resultados.Where(r => r.SerieId == s.Id && r.Natureza != "lançamento"))
                    linhas.Add("   resultado: " + r.Frase);
            }
            return linhas;
        }
        catch (SqliteException) { return System.Array.Empty<string>(); }
    }

    /// <summary>
    /// A new list is built on every read. MontarSeriesSemVencimento raises its change notification
    /// after replacing SeriesSemVencimento.
    /// </summary>
    public IReadOnlyList<string> RotulosDasSeriesSemVencimento => SeriesSemVencimento.Select(s => s.Rotulo).ToList();
    public bool TemSerieSemVencimento => SeriesSemVencimento.Count > 0;
    public int SerieSemVencimentoEscolhida
    {
        get => _serieSemVencimento;
        // When the index really changes, the date text is replaced by that series' suggestion, or
        // cleared for an out-of-range index such as -1.
        set
        {
            if (!SetProperty(ref _serieSemVencimento, value)) return;
            VencimentoDaSerieTexto = value >= 0 && value < SeriesSemVencimento.Count ? SeriesSemVencimento[value].Sugestao : "";
        }
    }

    /// <summary>
    /// Lists the series that have no expiry but do have at least one operation, because only those
    /// affect the assessment. A SqliteException yields an empty list.
    /// </summary>
    private void MontarSeriesSemVencimento()
    {
        try
        {
            var ops = new OpcaoRepository(_conn);
            var comOperacao = ops.Operacoes().Select(o => o.SerieId).ToHashSet();
            SeriesSemVencimento = ops.Series()
                .Where(s => s.Vencimento is null && comOperacao.Contains(s.Id))
                .Select(s => new SerieSemVencimento(s.Id, s.Codigo + " · " + s.Natureza,
                    s.VencimentoSugerido is { Length: 10 } v ? BRABELIX.Vocabulario.DataDoDominio.ParaTela(v) : ""))
                .ToList();
        }
        catch (SqliteException) { SeriesSemVencimento = System.Array.Empty<SerieSemVencimento>(); }
        OnPropertyChanged(nameof(SeriesSemVencimento));
        OnPropertyChanged(nameof(RotulosDasSeriesSemVencimento));
        OnPropertyChanged(nameof(TemSerieSemVencimento));
        // Selects the first series when there is one. The property setter fills the date text only
        // when the index changes.
        SerieSemVencimentoEscolhida = SeriesSemVencimento.Count > 0 ? 0 : -1;
        // Covers the case where the index was already 0: SetProperty then returns false, the
        // setter skips the refill, and the text would otherwise keep the value typed for the
        // previous list.
        if (_serieSemVencimento == 0) VencimentoDaSerieTexto = SeriesSemVencimento[0].Sugestao;
    }

    public string VozDoVencimento
    {
        get => _vozDoVencimento;
        private set => SetProperty(ref _vozDoVencimento, value);
    }
    private string _vozDoVencimento = "";

    /// <summary>As operações de ação que vieram do exercício de uma opção: o código da série e o ajuste do prêmio.</summary>
    private Dictionary<long, (string Codigo, decimal Ajuste)> ExerciciosDasAcoes()
    {
        try
        {
            return _conn.Query<(long OperacaoId, string Codigo, string Ajuste)>(
                    "SELECT x.operacao_acao_id, s.codigo, CAST(x.ajuste_premio AS TEXT) FROM opcao_operacao x JOIN opcao_serie s ON s.id = x.serie_id WHERE x.tipo='exercicio' AND x.operacao_acao_id IS NOT NULL")
                .GroupBy(t => t.OperacaoId)
                .ToDictionary(g => g.Key, g => (g.First().Codigo,
                    decimal.TryParse(g.First().Ajuste, NumberStyles.Number, CultureInfo.InvariantCulture, out var ajuste) ? ajuste : 0m));
        }
        catch (SqliteException) { return new Dictionary<long, (string Codigo, decimal Ajuste)>(); }
    }

    public IReadOnlyList<AtivoOpcao> AtivosDisponiveis { get; private set; }

    /// <summary>
    /// Only assets flagged Ativo_ appear in the selector, ordered by ticker ignoring case. The
    /// label appends the name after a dash when the name is non-empty; for example, a ticker with
    /// an empty name shows the ticker alone.
    /// </summary>
    private IReadOnlyList<AtivoOpcao> Ativos() =>
        _ativos.Listar()
            .Where(a => a.Ativo_)
            .OrderBy(a => a.Ticker, System.StringComparer.OrdinalIgnoreCase)
            .Select(a => new AtivoOpcao(a.Id, a.Ticker, a.Nome is { Length: > 0 } nome ? a.Ticker + " — " + nome : a.Ticker))
            .ToList();

    public AtivoOpcao AtivoEscolhido
    {
        get => _ativoEscolhido;
        set
        {
            // Choosing an asset narrows the grid to it. Setting null widens it to all assets,
            // since _ativoDaGrade follows the choice.
            if (SetProperty(ref _ativoEscolhido, value))
            {
                _ativoDaGrade = value?.Id;
                RecarregarGrade();
            }
        }
    }

    private void RecarregarAtivos()
    {
        AtivosDisponiveis = Ativos();
        OnPropertyChanged(nameof(AtivosDisponiveis));
    }

    public TroncoDoExtratoVM Tronco { get; }

    /// <summary>
    /// Tronco is returned as the child for the base class's FilhosDaGuarda member, so whatever the
    /// base class applies to its children also reaches the grid.
    /// </summary>
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda => new ViewModelBase[] { Tronco };

    public bool SemProventos => Proventos.Count == 0;

    public string MensagemProventosVazio => TodosOsAtivos
        ? "Nenhum provento lançado. Dividendos e JCP aparecem aqui quando registrados."
        : "Nenhum provento lançado para este ativo. Dividendos e JCP aparecem aqui quando registrados.";

    /// <summary>
    /// Opens the grid on one asset, optionally only up to corteIso (ISO). The default far-future
    /// cut includes every operation.
    /// </summary>
    public void CarregarDe(long ativoId, string corteIso = "9999-12-31")
    {
        _ativoDaGrade = ativoId;
        // Assigns the backing field and raises the notification by hand, so the AtivoEscolhido
        // setter does not reload the grid before the reload below with the right cut date.
        if (_ativoEscolhido is null || _ativoEscolhido.Id != ativoId)
        {
            _ativoEscolhido = AtivosDisponiveis.FirstOrDefault(a => a.Id == ativoId);
            OnPropertyChanged(nameof(AtivoEscolhido));
        }
        RecarregarGrade(corteIso);
    }

    public bool TodosOsAtivos => _ativoDaGrade is null;

    /// <summary>
    /// Rebuilds everything the grid shows: the filtered rows, the Operacoes collection, the grid
    /// lines, the income list and the derived titles. Callers must set _ativoDaGrade and the filter
    /// fields first.
    /// </summary>
    private void RecarregarGrade(string corteIso = "9999-12-31")
    {
        var filtro = FiltroEmVigor;
        // In the all-assets view the ids come from every asset listed, including those without the
        // Ativo_ flag that the selector hides, in case-insensitive ticker order.
        var ids = _ativoDaGrade is { } id
            ? new[] { id }
            : _ativos.Listar().OrderBy(a => a.Ticker, System.StringComparer.OrdinalIgnoreCase).Select(a => a.Id).ToArray();
        // Queried once per reload and passed to each asset, rather than once per asset.
        var exercidas = ExerciciosDasAcoes();
        var linhas = new List<LinhaDaGrade>();
        foreach (var ativoId in ids)
            linhas.AddRange(LinhasDoAtivo(ativoId, corteIso, exercidas).Where(l => BRABELIX.App.Services.GradeDeOperacoes.Passa(filtro, l.Iso, l.Conta, l.EhEvento)));
        // A single asset keeps the order its extract produced. Several assets are merged by ISO
        // date; OrderBy is stable, so rows on the same date stay in ticker order and then in
        // extract order.
        var ordenadas = ids.Length == 1 ? linhas : linhas.OrderBy(l => l.Iso, System.StringComparer.Ordinal).ToList();
        Operacoes.Clear();
        // Events have no trade to list, so only trades go into Operacoes, while the grid lines
        // below include both.
        foreach (var l in ordenadas.Where(l => !l.EhEvento))
            Operacoes.Add(new OperacaoLinhaVM(l.Op));
        Tronco.Recarregar(ordenadas.Select(l => l.Linha));
        RecarregarProventos();
        foreach (var p in new[] { nameof(TodosOsAtivos), nameof(TituloDaGrade), nameof(VozDaGrade), nameof(TemFiltroNaGrade), nameof(MensagemProventosVazio) }) OnPropertyChanged(p);
    }

    /// <summary>As linhas da grade de um ativo: cada operação e cada evento, com a posição e o custo acumulados.</summary>
    private IEnumerable<LinhaDaGrade> LinhasDoAtivo(long ativoId, string corteIso, Dictionary<long, (string Codigo, decimal Ajuste)> exercidas)
    {
        // A deleted or unknown asset still gets a label: "#" followed by its id.
        var ticker = _ativos.Obter(ativoId)?.Ticker ?? $"#{ativoId}";
        // Operations up to the cut are passed to DayTradeDoDia.NaPosicao; the map it returns is
        // read below only to annotate rows with a day-trade quantity.
        var casadas = DayTradeDoDia.NaPosicao(_ops.AteCorte(ativoId, corteIso));
        var porTitular = _posicao.ExtratoPorTitular(ativoId, corteIso);
        // Once any asset returns a per-holder extract, the flag stays true: it is only ever set
        // here with |=, so VozDaGrade then describes the rows as per holder.
        _gradePorTitular |= porTitular is not null;
        // Uses the per-holder extract when the service gives one; otherwise it falls back to the
        // extract of the whole asset, with no person.
        foreach (var lp in porTitular ?? _posicao.ExtratoPosicional(ativoId, corteIso, null))
            yield return new LinhaDaGrade(lp.Evento?.Data ?? lp.Operacao.Data, lp.Evento is not null ? null : lp.Operacao.ContaId,
                lp.Evento is not null, lp.Operacao, Linha(lp));

        // Turns one extract line into a grid row. For example, QtdAcumulada 200 and CustoAcumulado
        // 3000 give the balance "200 un · 3.000,00" and the average price 15,00.
        LinhaDoTronco Linha(LinhaPosicional lp)
        {
            var op = lp.Operacao;
            var ev = lp.Evento;
            var saldo = lp.QtdAcumulada.ToString("N0", BrEntrada) + " un · " + lp.CustoAcumulado.ToString("N2", BrEntrada);
            if (ev is not null)
            {
                // Event rows show a "+" for non-negative quantities; a negative quantity already
                // carries its minus sign from formatting.
                var sinal = op.Quantidade >= 0 ? "+" : "";
                // The event id is negated so that PedirExclusaoPelaTela can tell events, below
                // zero, from operations, above zero, when the delete callback comes back.
                return new LinhaDoTronco(-ev.Id,
                    System.DateTime.TryParse(ev.Data, out var dataEv) ? dataEv.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : ev.Data,
                    "", "Evento", $"{ticker} · {ev.Rotulo} · {sinal}{op.Quantidade.ToString("N0", BrEntrada)} un", ev.Observacao ?? "",
                    "", "", false, "", false, "", saldo,
                    false, false, true, false, "", false, false, false, "", false, false,
                    new[] { sinal + Qt(op.Quantidade), "", "", "", Pm(lp.QtdAcumulada, lp.CustoAcumulado), Qt(lp.QtdAcumulada) },
                    false, false, false);
            }
            // Costs raise a purchase's total and lower a sale's. For example, 100 × 10,00 with
            // 5,00 in costs is 1.005,00 for a purchase and 995,00 for a sale.
            var total = op.Quantidade * op.PrecoUnitario + (op.Tipo == "compra" ? op.Custos : -op.Custos);
            string detalhe;
            // The annotations are checked in order, and the first one that applies wins: exercise
            // origin, the "not day trade" mark, then a partial day-trade match.
            if (exercidas.TryGetValue(op.Id, out var exercicio))
                detalhe = $" · exercício de {exercicio.Codigo}: prêmio de {System.Math.Abs(exercicio.Ajuste).ToString("N2", BrEntrada)} {((op.Tipo == "compra") == (exercicio.Ajuste >= 0) ? "somado ao" : "abatido do")} preço de exercício";
            else if (op.NaoDayTrade)
                detalhe = " · marcada: não foi day trade";
            else if (casadas.TryGetValue(op.Id, out var casada) && casada.Item1 < op.Quantidade)
                detalhe = " · day trade: " + (op.Quantidade - casada.Item1).ToString("#,##0.##", BrEntrada) + " un";
            else
                detalhe = "";
            // A trade row keeps its positive operation id, which the edit and delete callbacks
            // use. The total goes in the purchase or the sale column according to the type.
            return new LinhaDoTronco(op.Id,
                System.DateTime.TryParse(op.Data, out var dataOp) ? dataOp.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : op.Data,
                "", op.Tipo == "compra" ? "Compra" : "Venda", ticker + detalhe, "",
                "", "", false, op.Tipo == "compra" ? total.ToString("N2", BrEntrada) : "", false, op.Tipo == "venda" ? total.ToString("N2", BrEntrada) : "", saldo,
                false, false, true, true, "", false, false, false, "", false, false,
                new[] { Qt(op.Quantidade), op.PrecoUnitario.ToString("N2", BrEntrada), op.Custos.ToString("N2", BrEntrada), total.ToString("N2", BrEntrada), Pm(lp.QtdAcumulada, lp.CustoAcumulado), Qt(lp.QtdAcumulada) },
                false, false, false);
        }
    }

    /// <summary>
    /// Rounds to six decimals and drops trailing zeros, with grouping. For example, 3,5749354 shows
    /// as 3,574935 and 1200 as 1.200.
    /// </summary>
    private static string Qt(decimal q) => System.Math.Round(q, 6).ToString("#,##0.######", BrEntrada);

    public ObservableCollection<OperacaoLinhaVM> Operacoes { get; } = new();
    public ObservableCollection<ProventoLinhaVM> Proventos { get; } = new();

    // Os proventos marcados por caixinha e a classificação escolhida para marcá-los em conjunto.
    private readonly HashSet<long> _provMarcados = new();
    private int _classificacaoEmLote = 1; // 0 ainda não classifiquei, 1 isento, 2 exclusiva, 3 tributável

    private RelayCommand _cmdMarcarTodosProventos;
    private RelayCommand _cmdClassificarMarcados;

    /// <summary>Provento com as ações extras abertas (por id). Um só por vez.</summary>
    private long? _maisAcoesDoProvento;
    /// <summary>
    /// Toggles the expanded actions for one income row; clicking the open row closes it.
    /// </summary>
    private RelayCommand<long> _cmdMaisAcoesDoProvento;

    /// <summary>Totais de cada ano com proventos, para conferir o informe de rendimentos.</summary>
    private IReadOnlyList<BRABELIX.App.Services.TotalDeProventos> _totaisDoAno = System.Array.Empty<BRABELIX.App.Services.TotalDeProventos>();

    /// <summary>
    /// Rebuilds the income rows for the asset in the grid, or for all assets ordered by date then
    /// id. It also reapplies each row's ticks, expanded state and pending-delete state, and
    /// recomputes the yearly totals.
    /// </summary>
    private void RecarregarProventos()
    {
        Proventos.Clear();
        // Tickers of all assets, used both to list every asset's income in the all-assets view and
        // to label each row.
        var tickers = _ativos.Listar().ToDictionary(a => a.Id, a => a.Ticker);
        IReadOnlyList<Provento> lista = _ativoDaGrade is { } id
            ? _proventos.PorAtivo(id)
            : tickers.Keys.SelectMany(i => _proventos.PorAtivo(i)).OrderBy(p => p.Data, System.StringComparer.Ordinal).ThenBy(p => p.Id).ToList();
        // Drops ticks for income that is no longer in the list, for example after the asset
        // changed, so MarcadosTxt and the batch action count only visible rows.
        _provMarcados.IntersectWith(lista.Select(p => p.Id));
        // Closes the expanded panel when its row is gone.
        if (_maisAcoesDoProvento is { } aberto && lista.All(p => p.Id != aberto)) _maisAcoesDoProvento = null;
        foreach (var p in lista)
        {
            var linha = new ProventoLinhaVM(p)
            {
                PedindoExclusao = p.Id == _excluirProvento,
                Ticker = tickers.GetValueOrDefault(p.AtivoId, ""),
                MaisAcoesAbertas = p.Id == _maisAcoesDoProvento || p.Id == _excluirProvento,
                AoMarcar = AoMarcarProvento,
            };
            Proventos.Add(linha.ComMarca(_provMarcados.Contains(p.Id)));
        }
        _totaisDoAno = BRABELIX.App.Services.TotaisDeProventos.PorAnoENatureza(lista);
        OnPropertyChanged(nameof(SemProventos));
        OnPropertyChanged(nameof(RotuloDosProventos));
        OnPropertyChanged(nameof(MensagemProventosVazio));
        OnPropertyChanged(nameof(TotaisDoAnoTxt));
        OnPropertyChanged(nameof(TemTotaisDoAno));
        OnPropertyChanged(nameof(MarcadosTxt));
    }

    /// <summary>
    /// Called by each row when its box is ticked or unticked. It updates only the set and the count
    /// text, without rebuilding the list.
    /// </summary>
    private void AoMarcarProvento(long id, bool marcada)
    {
        if (marcada) _provMarcados.Add(id);
        else _provMarcados.Remove(id);
        OnPropertyChanged(nameof(MarcadosTxt));
    }

    public string MarcadosTxt => _provMarcados.Count == 0
        ? "Nenhum provento marcado."
        : BRABELIX.App.Services.Plural.De(_provMarcados.Count, "provento marcado", "proventos marcados") + ".";

    public int ClassificacaoEmLote { get => _classificacaoEmLote; set => SetProperty(ref _classificacaoEmLote, value); }

    /// <summary>Marca todos os proventos da lista; se todos já estão marcados, desmarca.</summary>
    public RelayCommand MarcarTodosOsProventosCommand => _cmdMarcarTodosProventos ??= new RelayCommand(() =>
    {
        var todos = Proventos.Count > 0 && Proventos.All(l => _provMarcados.Contains(l.Id));
        foreach (var l in Proventos)
        {
            if (todos) _provMarcados.Remove(l.Id);
            else _provMarcados.Add(l.Id);
        }
        // The list is rebuilt so each row's box reflects the new set.
        RecarregarProventos();
    });

    /// <summary>Grava a classificação escolhida em todos os proventos marcados, de uma vez (tudo ou nada).</summary>
    public RelayCommand ClassificarMarcadosCommand => _cmdClassificarMarcados ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (_provMarcados.Count == 0) { Resultado = "Marque os proventos na caixa de cada linha e escolha como o informe os classifica."; return; }
            // Index 0 maps to null, so a batch with "not yet classified" clears the classification
            // of the ticked rows.
            var classificacao = _classificacaoEmLote switch { 1 => "isento", 2 => "exclusiva", 3 => "tributavel", _ => null };
            var feitos = 0;
            // The inner try catches only database, invalid-operation and argument errors from the
            // batch; anything else reaches the outer catch. feitos counts only ids still found,
            // and ids deleted meanwhile are skipped.
            try
            {
                Atomico.Executar(_conn, "classificar_proventos", () =>
                {
                    foreach (var id in _provMarcados.ToList())
                    {
                        var p = _proventos.Obter(id);
                        if (p is null) continue;
                        _proventos.Atualizar(p with { Classificacao = classificacao });
                        feitos++;
                    }
                });
            }
            catch (System.Exception e) when (e is SqliteException or System.InvalidOperationException or System.ArgumentException)
            {
                Resultado = "Nenhum provento foi classificado (a gravação parou no meio e foi desfeita): " + BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação") + " As marcas continuam; tente de novo.";
                // Returns before the set is cleared, so the ticks remain for a retry.
                return;
            }
            _provMarcados.Clear();
            RecarregarProventos();
            // The label index is clamped to 0–3, so an out-of-range ClassificacaoEmLote still
            // names an entry.
            Resultado = BRABELIX.App.Services.Plural.De(feitos, "provento classificado", "proventos classificados")
                + " como «" + ClassificacoesDoInforme[System.Math.Clamp(_classificacaoEmLote, 0, ClassificacoesDoInforme.Count - 1)] + "».";
        }
        catch (System.Exception e) { Resultado = BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        finally { NotificarResultado(); }
    });

    public RelayCommand<long> MaisAcoesDoProventoCommand => _cmdMaisAcoesDoProvento ??= new RelayCommand<long>((long id) =>
    {
        // Choosing the row that is already open closes it; any other id replaces it, so at most
        // one row is open.
        _maisAcoesDoProvento = _maisAcoesDoProvento == id ? null : id;
        RecarregarProventos();
    });

    public bool TemTotaisDoAno => _totaisDoAno.Count > 0;

    /// <summary>
    /// One line per year, with each kind of income as "label gross (count)", plus ", IRRF x" when
    /// withholding is positive, joined by " · ".
    /// </summary>
    public string TotaisDoAnoTxt => string.Join(System.Environment.NewLine, _totaisDoAno.GroupBy(t => t.Ano).Select(g =>
        $"{g.Key}: " + string.Join(" · ", g.Select(t =>
            $"{Rotulo(t.Tipo)} {t.Bruto.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} ({t.Quantos}"
            + (t.Irrf > 0 ? ", IRRF " + t.Irrf.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) : "") + ")"))));

    /// <summary>
    /// Refreshes after a write. In the all-assets view the whole grid is rebuilt; otherwise the
    /// grid moves to ativoId, the asset just changed, even if a different single asset was shown.
    /// </summary>
    private void Atualizar(long ativoId)
    {
        // The filters go first, so a month or account that appeared or vanished with the write is
        // reflected before the rows are filtered.
        RecarregarFiltrosDaGrade();
        if (TodosOsAtivos) { RecarregarGrade(); return; }
        CarregarDe(ativoId);
    }

    /// <summary>
    /// ISO months behind the filter combo, in the order GradeDeOperacoes.MesesComOperacao returns
    /// them. Combo index i above 0 stands for _mesesIso[i - 1].
    /// </summary>
    private IReadOnlyList<string> _mesesIso = System.Array.Empty<string>();

    /// <summary>Os meses com operação — o filtro da grade. Na 1ª posição, «todos».</summary>
    public IReadOnlyList<string> MesesDoFiltro { get; private set; } = new[] { "Todos os meses" };

    private RelayCommand _cmdVerTodosOsAtivos;
    private int _mesDoFiltro;
    private int _corretoraDoFiltro;
    /// <summary>
    /// Accounts behind the account filter. Index i above 0 stands for _corretoras[i - 1], whose Id
    /// can be null.
    /// </summary>
    private IReadOnlyList<(long? Id, string Nome)> _corretoras = System.Array.Empty<(long? Id, string Nome)>();
    private RelayCommand _cmdLimparFiltrosDaGrade;
    private bool _gradePorTitular;

    /// <summary>As corretoras com operação — o filtro da grade. Na 1ª posição, todas.</summary>
    public IReadOnlyList<string> CorretorasDoFiltro { get; private set; } = new[] { "Todas as corretoras" };

    public RelayCommand VerTodosOsAtivosCommand => _cmdVerTodosOsAtivos ??= new RelayCommand(() =>
    {
        // Clears the asset restriction, and also the selector through its field so its setter does
        // not reload. Then one reload shows all assets.
        _ativoDaGrade = null;
        if (_ativoEscolhido is not null)
        {
            _ativoEscolhido = null;
            OnPropertyChanged(nameof(AtivoEscolhido));
        }
        RecarregarGrade();
    });

    public int MesDoFiltro
    {
        get => _mesDoFiltro;
        // Negative indices, such as a combo reporting no selection, are ignored instead of being
        // stored.
        set { if (value >= 0 && SetProperty(ref _mesDoFiltro, value)) RecarregarGrade(); }
    }

    public int CorretoraDoFiltro
    {
        get => _corretoraDoFiltro;
        set { if (value >= 0 && SetProperty(ref _corretoraDoFiltro, value)) RecarregarGrade(); }
    }

    private BRABELIX.App.Services.GradeDeOperacoes.Filtro FiltroEmVigor
    {
        get
        {
            // Index 0 means all months. For example, index 3 selects _mesesIso[2], and an index
            // past the list end also means no month filter.
            var mes = _mesDoFiltro >= 1 && _mesDoFiltro <= _mesesIso.Count ? _mesesIso[_mesDoFiltro - 1] : null;
            // FiltraConta is separate from ContaId because a selected account entry can have a
            // null Id, and that still filters, on rows without an account.
            var filtraConta = _corretoraDoFiltro >= 1 && _corretoraDoFiltro <= _corretoras.Count;
            return new BRABELIX.App.Services.GradeDeOperacoes.Filtro(mes, filtraConta, filtraConta ? _corretoras[_corretoraDoFiltro - 1].Id : null);
        }
    }

    /// <summary>Refaz as listas dos filtros e mantém o mês e a corretora escolhidos, se ainda existem.</summary>
    private void RecarregarFiltrosDaGrade()
    {
        // Reads the active filter before the lists are replaced, so the chosen month and account
        // can be found again by value.
        var atual = FiltroEmVigor;
        _mesesIso = BRABELIX.App.Services.GradeDeOperacoes.MesesComOperacao(_conn);
        MesesDoFiltro = new[] { "Todos os meses" }.Concat(_mesesIso.Select(BRABELIX.App.Services.GradeDeOperacoes.MesNaTela)).ToList();
        var mes = atual.Mes is { } m ? _mesesIso.ToList().IndexOf(m) : -1;
        // Writes the backing field directly, since the MesDoFiltro setter would reload the grid. A
        // month no longer in the list falls back to 0, all months.
        _mesDoFiltro = mes >= 0 ? mes + 1 : 0;
        _corretoras = BRABELIX.App.Services.GradeDeOperacoes.CorretorasComOperacao(_conn);
        CorretorasDoFiltro = new[] { "Todas as corretoras" }.Concat(_corretoras.Select(c => c.Nome)).ToList();
        var corretora = -1;
        if (atual.FiltraConta)
        {
            for (var i = 0; i < _corretoras.Count; i++)
            {
                if (_corretoras[i].Id == atual.ContaId) { corretora = i; break; }
            }
        }
        // The same for the account: it is matched by Id, and 0 is used when it is gone. The
        // notifications below update the combos without a reload.
        _corretoraDoFiltro = corretora >= 0 ? corretora + 1 : 0;
        foreach (var p in new[] { nameof(MesesDoFiltro), nameof(MesDoFiltro), nameof(CorretorasDoFiltro), nameof(CorretoraDoFiltro) }) OnPropertyChanged(p);
    }

    /// <summary>
    /// The asset restriction also counts as a filter, which switches VozDaGrade's empty message.
    /// </summary>
    public bool TemFiltroNaGrade => !TodosOsAtivos || FiltroEmVigor.Ligado;

    public RelayCommand LimparFiltrosDaGradeCommand => _cmdLimparFiltrosDaGrade ??= new RelayCommand(() =>
    {
        // Zeroes the backing fields rather than the properties, whose setters would each reload
        // the grid; the single reload comes from VerTodosOsAtivosCommand.
        _mesDoFiltro = 0;
        _corretoraDoFiltro = 0;
        OnPropertyChanged(nameof(MesDoFiltro));
        OnPropertyChanged(nameof(CorretoraDoFiltro));
        VerTodosOsAtivosCommand.Execute(null);
    });

    public string TituloDaGrade => TodosOsAtivos
        ? "Todas as operações"
        : "Operações de " + (_ativoEscolhido?.Ticker ?? (_ativoDaGrade is { } id ? _ativos.Obter(id)?.Ticker : null) ?? "um ativo");

    public string VozDaGrade
    {
        get
        {
            var filtro = FiltroEmVigor;
            var onde = (filtro.Mes is { } m ? " em " + BRABELIX.App.Services.GradeDeOperacoes.MesNaTela(m) : "")
                + (filtro.FiltraConta ? filtro.ContaId is null ? " sem conta" : " na conta «" + _corretoras[_corretoraDoFiltro - 1].Nome + "»" : "");
            // Counts the grid lines, which include events, not only trades.
            var n = Tronco.Linhas.Count;
            if (n == 0)
                return TemFiltroNaGrade
                    ? "Nenhuma operação neste filtro."
                    : "Nenhuma operação registrada. Registre a primeira acima, ou importe a nota de corretagem («Importar nota de corretagem…», no alto da tela).";
            return BRABELIX.App.Services.Plural.De(n, "linha", "linhas") + (TodosOsAtivos ? " de todos os ativos" : "") + onde
                + (_gradePorTitular
                    ? ". A posição e o preço médio de cada linha são os do titular da conta dela, naquela data."
                    : ". A posição e o preço médio de cada linha são os do ativo dela, naquela data.");
        }
    }

    private RelayCommand _cmdVerOperacoes;
    private RelayCommand _cmdVerProventos;
    private RelayCommand _cmdVerEvento;
    private RelayCommand _cmdVerOpcoes;

    /// <summary>A aba em exibição: «operacoes», «proventos», «evento» ou «opcoes».</summary>
    private string _aba = "operacoes";

    public bool AbaOperacoes => _aba == "operacoes";
    public bool AbaProventos => _aba == "proventos";
    public bool AbaEvento => _aba == "evento";
    public bool AbaOpcoes => _aba == "opcoes";

    /// <summary>
    /// Only one tab flag is true at a time, since all four compare the same field.
    /// </summary>
    private void IrParaAba(string aba)
    {
        _aba = aba;
        foreach (var p in new[] { nameof(AbaOperacoes), nameof(AbaProventos), nameof(AbaEvento), nameof(AbaOpcoes) }) OnPropertyChanged(p);
    }

    public RelayCommand VerOperacoesCommand => _cmdVerOperacoes ??= new RelayCommand(() => IrParaAba("operacoes"));
    /// <summary>
    /// Clicking the button of the open tab returns to the operations tab, so these buttons act as
    /// toggles.
    /// </summary>
    public RelayCommand VerProventosCommand => _cmdVerProventos ??= new RelayCommand(() => IrParaAba(AbaProventos ? "operacoes" : "proventos"));
    public RelayCommand VerEventoCommand => _cmdVerEvento ??= new RelayCommand(() => IrParaAba(AbaEvento ? "operacoes" : "evento"));
    public RelayCommand VerOpcoesCommand => _cmdVerOpcoes ??= new RelayCommand(() => IrParaAba(AbaOpcoes ? "operacoes" : "opcoes"));

    public string RotuloDosProventos => $"Proventos do ativo ({Proventos.Count})";

    private RelayCommand _cmdRegistrarCompraCommand;
    private RelayCommand _cmdRegistrarVendaCommand;
    private RelayCommand _cmdImportarNota;

    /// <summary>Competência da apuração de renda variável da última venda registrada — o link «Apurar MM/AAAA»
    /// manda para ela. Nula enquanto nada foi registrado.</summary>
    private (int Ano, int Mes, long? PessoaId)? _apurar;
    /// <summary>
    /// Opens the assessment screen of the stored month; it does nothing while _apurar is null.
    /// </summary>
    private RelayCommand _cmdApurarCompetencia;

    private string _novoTicker = "";
    private string _novaData;
    private string _novaQtde = "";
    private string _novoPreco = "";
    /// <summary>
    /// Costs start as "0", which DinheiroDigitado reads as zero, so a blank costs field is not
    /// needed for a valid purchase.
    /// </summary>
    private string _novosCustos = "0";
    private string _resultado = "";
    private readonly EventoCorporativoRepository _eventos;
    public string[] RotulosDeEvento { get; } = TiposDeEvento.Select(t => t.Rotulo).ToArray();
    private int _evTipo;
    private string _evData = "";
    private string _evProporcao = "";
    private string _evPercentual = "";
    private string _evCusto = "";
    private string _evObs = "";
    private RelayCommand _cmdRegistrarEventoCommand;
    /// <summary>
    /// The last duplicate event that was warned about. A second click with the same asset, date,
    /// type and factor records it anyway.
    /// </summary>
    private (long AtivoId, string Iso, string Tipo, decimal Fator)? _eventoRepetido;
    /// <summary>
    /// The order fixes the combo indices read through _evTipo: 0 split, 1 reverse split, 2 bonus.
    /// </summary>
    public static readonly (string tipo, string Rotulo)[] TiposDeEvento =
    {
        ("desdobramento", "Desdobramento (1 vira N)"),
        ("grupamento", "Grupamento (N viram 1)"),
        ("bonificacao", "Bonificação (N% de ações novas)"),
    };

    private RelayCommand _cmdRegistrarDividendoCommand;
    private RelayCommand _cmdRegistrarJcpCommand;
    private RelayCommand _cmdRegistrarRendimentoCommand;

    /// <summary>A data de hoje, para o aviso de uma operação com data futura.</summary>
    private readonly string _hojeDoAviso;

    /// <summary>O aviso da classe numa compra de ticker NOVO — vazio numa compra de ticker já na base.</summary>
    private string _vozDaClasse;
    private string _vozDaPerna = "";
    private readonly Services.RecalculoDeApuracaoRv _recalculo;
    private readonly PernaDoDinheiroService _perna;
    /// <summary>
    /// Combo index of the trade's account; 0 is the "no account" entry, and i above 0 is
    /// ContasDaOperacao[i - 1].
    /// </summary>
    private int _contaDaOperacao;
    /// <summary>
    /// Index to restore after a save or cancel: 1 when exactly one brokerage exists, otherwise 0.
    /// </summary>
    private int _contaPadrao;
    private RelayCommand _cmdAcertarPernas;
    /// <summary>
    /// Owner person of each account id, or null, used for the account labels and for VozDoDono.
    /// </summary>
    private Dictionary<long, long?> _donoDaConta = new();
    private int _provClassificacao;
    private long? _editandoProvento;
    private int _provTipoEdicao;
    private RelayCommand<long> _cmdEditarProvento;
    private RelayCommand _cmdGravarProvento;
    private RelayCommand _cmdCancelarEdicaoProvento;

    /// <summary>Provento com o 1º clique de excluir.</summary>
    private long? _excluirProvento;
    private RelayCommand<long> _cmdExcluirProvento;
    private RelayCommand _cmdCancelarExclusaoProvento;
    private string _avisoDoIrrf = "";

    private string _tipoEmEdicao = "";
    /// <summary>
    /// The form texts as loaded for editing. SalvarEdicaoCommand compares against them to keep
    /// untouched fields at their stored values without reparsing their formatted text.
    /// </summary>
    private (string Qtde, string Preco, string Custos, string Irrf) _abertoNaEdicao;
    private RelayCommand _cmdCancelarEdicaoCommand;
    private RelayCommand _cmdSalvarEdicaoCommand;

    /// <summary>
    /// Abre outra tela pela rota; devolve a mensagem de erro, ou nulo se abriu. Nulo fora de uma janela principal.
    /// </summary>
    public System.Func<string, string> Navegar { get; set; }

    public RelayCommand ImportarNotaCommand => _cmdImportarNota ??= new RelayCommand(() =>
    {
        // A null Navegar is reported as a message instead of throwing; Navegar returns null on
        // success, so only an error text sets Resultado.
        var erro = Navegar is null ? "Esta tela não tem navegador." : Navegar("tela.importar");
        if (erro is not null) Resultado = "A importação não abriu: " + erro;
    });

    /// <summary>
    /// The "TemLinkDeApurar" notification is raised by string, since there is no member of that
    /// name in this class to pass to nameof.
    /// </summary>
    private void DefinirLinkDeApurar((int Ano, int Mes, long? PessoaId)? alvo)
    {
        _apurar = alvo;
        foreach (var p in new[] { "TemLinkDeApurar", nameof(RotuloDoLinkDeApurar), nameof(RotaDoLinkDeApurar) }) OnPropertyChanged(p);
    }

    public string RotuloDoLinkDeApurar => _apurar is { } a ? $"Apurar {a.Mes:D2}/{a.Ano}" : "";
    /// <summary>
    /// The route carries the year, month and person of the sale, so the assessment opens on the
    /// month and holder the sale belongs to.
    /// </summary>
    public string RotaDoLinkDeApurar => _apurar is { } a ? BRABELIX.App.Services.RotaComCompetencia.Montar("tela.apuracao-rv", a.Ano, a.Mes, a.PessoaId, true) : "";
    public RelayCommand ApurarCompetenciaCommand => _cmdApurarCompetencia ??= new RelayCommand(() =>
    {
        if (_apurar is not { } a) return;
        var erro = Navegar is null ? "Esta tela não tem navegador." : Navegar(RotaDoLinkDeApurar);
        if (erro is not null) Resultado = "A apuração não abriu: " + erro;
    });

    /// <summary>Preço médio da posição; «—» quando não há posição.</summary>
    private static string Pm(decimal qtd, decimal custo) => qtd > 0 ? (custo / qtd).ToString("N2", BrEntrada) : "—";

    /// <summary>
    /// O layout brasileiro — ponto de milhar e vírgula decimal.
    /// </summary>
    private static readonly CultureInfo BrEntrada = new("pt-BR");

    public string NovoTicker { get => _novoTicker; set => SetProperty(ref _novoTicker, value); }
    public string NovaData { get => _novaData; set => SetProperty(ref _novaData, value); }
    public string NovaQtde { get => _novaQtde; set => SetProperty(ref _novaQtde, value); }
    public string NovoPreco { get => _novoPreco; set => SetProperty(ref _novoPreco, value); }
    public string NovosCustos { get => _novosCustos; set => SetProperty(ref _novosCustos, value); }
    public string Resultado
    {
        get => _resultado;
        // TemResultado is raised only when the text actually changed, which is why several flows
        // also call NotificarResultado.
        set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); }
    }
    public bool TemResultado => Resultado.Length > 0;

    public int EventoTipoEscolhido
    {
        get => _evTipo;
        set { if (SetProperty(ref _evTipo, value)) { OnPropertyChanged(nameof(EhBonificacao)); OnPropertyChanged(nameof(EhDesdobramentoOuGrupamento)); } }
    }
    /// <summary>
    /// Clamping keeps an out-of-range index from throwing: it reads the first or the last entry
    /// instead.
    /// </summary>
    public bool EhBonificacao => TiposDeEvento[System.Math.Clamp(_evTipo, 0, TiposDeEvento.Length - 1)].tipo == "bonificacao";
    public bool EhDesdobramentoOuGrupamento => !EhBonificacao;

    /// <summary>A data do evento em branco é a data da nova operação — o caso comum.</summary>
    public string EventoData { get => _evData.Length == 0 ? NovaData : _evData; set => SetProperty(ref _evData, value); }
    public string EventoProporcao { get => _evProporcao; set => SetProperty(ref _evProporcao, value); }
    public string EventoPercentual { get => _evPercentual; set => SetProperty(ref _evPercentual, value); }
    public string EventoCustoUnitario { get => _evCusto; set => SetProperty(ref _evCusto, value); }
    public string EventoObservacao { get => _evObs; set => SetProperty(ref _evObs, value); }

    /// <summary>
    /// Only this command and RegistrarEventoPelaTela register an event; both go through the same
    /// flow.
    /// </summary>
    public RelayCommand RegistrarEventoCommand => _cmdRegistrarEventoCommand ??= new RelayCommand(RegistrarEventoPelaTela);

    /// <summary>
    /// Registra o evento pela tela, sempre pelo id do ativo. O evento não é gravado se deixar alguma venda
    /// sem as ações que a sustentam.
    /// </summary>
    public void RegistrarEventoPelaTela()
    {
        try
        {
            // The asset selector comes first. When nothing is selected, the ticker typed in the
            // trade form is used if it names an existing asset.
            var ativo = AtivoEscolhido ?? AtivoDoTickerDigitado();
            if (ativo is null) { Resultado = "Escolha o ativo no filtro «Ativo» da grade — o evento é dele."; return; }

            var iso = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(EventoData);
            if (iso is null || !System.DateTime.TryParse(iso, out var d))
            { Resultado = "Data inválida: «" + EventoData + "». Use o formato dd/mm/aaaa."; return; }

            var tipo = TiposDeEvento[System.Math.Clamp(_evTipo, 0, TiposDeEvento.Length - 1)].tipo;
            decimal fator;
            decimal? custo = null;
            if (tipo == "bonificacao")
            {
                var pct = DinheiroDigitado.Ler(EventoPercentual);
                if (!pct.EhOk || pct.Valor <= 0)
                { Resultado = "Percentual inválido: «" + EventoPercentual + "». Informe o percentual de ações novas — ex.: 10 = 10%."; return; }
                // A bonus percentage becomes a fraction; for example, 10 is stored as fator 0,10.
                fator = pct.Valor / 100m;
                if (!string.IsNullOrWhiteSpace(EventoCustoUnitario))
                {
                    var c = DinheiroDigitado.Ler(EventoCustoUnitario);
                    if (!c.EhOk || c.Valor < 0)
                    { Resultado = "Custo unitário inválido: «" + EventoCustoUnitario + "». " + (c.Mensagem ?? "Informe o valor por ação nova — ex.: 20,00."); return; }
                    custo = c.Valor;
                }
            }
            else
            {
                var proporcao = DinheiroDigitado.Ler(EventoProporcao);
                // A ratio of exactly 1 is rejected along with zero and negatives, because it would
                // not change the position.
                if (!proporcao.EhOk || proporcao.Valor <= 0 || proporcao.Valor == 1)
                { Resultado = "Proporção inválida: «" + EventoProporcao + "». Informe N maior que 1 — desdobramento 1:10 → 10; grupamento 10:1 → 10."; return; }
                // For example, a 1:10 split gives fator 10, and a 10:1 reverse split, typed as 10,
                // gives fator 0,1.
                fator = tipo == "desdobramento" ? proporcao.Valor : 1m / proporcao.Valor;
            }

            // All validation messages come before the write check, so a read-only base still
            // reports form errors first.
            ExigirEscrita();

            var isoEv = d.ToString("yyyy-MM-dd");

            // O mesmo evento, no mesmo dia e com a mesma proporção, pede um segundo clique para ser gravado.
            var yaRegistrado = _eventos.DoAtivo(ativo.Id).Any(x => x.Data == isoEv && x.Tipo == tipo && x.Fator == fator);
            // Equality on the decimal factor means the same ratio typed differently, such as 10
            // and 10,0, still matches.
            if (yaRegistrado)
            {
                // The first click records the tuple and stops; a click with the same tuple falls
                // through and records the duplicate.
                if (_eventoRepetido != (ativo.Id, isoEv, tipo, fator))
                {
                    _eventoRepetido = (ativo.Id, isoEv, tipo, fator);
                    Resultado = $"{ativo.Ticker} já tem este evento em {d:dd/MM/yyyy}, com a mesma proporção. Clique de novo só se houve mesmo dois eventos; registrar duas vezes muda a posição duas vezes.";
                    return;
                }
            }
            // Any other outcome clears the pending duplicate, so a later identical event needs two
            // clicks again.
            _eventoRepetido = null;

            // A quantidade que a posição tinha ANTES do evento.
            var antes = 0m;
            // Position at the end of the day before the event. A DomainException, such as a
            // position that does not close, leaves antes at 0, which the message treats as no
            // position.
            try { antes = _posicao.Posicao(ativo.Id, d.AddDays(-1).ToString("yyyy-MM-dd")).Quantidade; }
            catch (BRABELIX.Data.Domain.DomainException) { }

            // Measured before the insert, so sales that were already unsupported do not block this
            // event; only problems the event creates do.
            var lastroAntes = AlgumaVendaSemLastro(ativo.Id, null);
            EventoCorporativo e = null;
            string semLastro = null;
            if (!Atomico.ExecutarSe(_conn, "registrar_evento", () =>
            {
                e = _eventos.Inserir(EventoCorporativo.Novo(ativo.Id, isoEv, tipo, fator, custo,
                    string.IsNullOrWhiteSpace(EventoObservacao) ? null : EventoObservacao.Trim()));
                // Returning false from the lambda makes ExecutarSe report failure, and the message
                // below then names the first unsupported sale.
                if (lastroAntes || !AlgumaVendaSemLastro(ativo.Id, null)) return true;
                semLastro = PrimeiraVendaSemLastro(ativo.Id, null);
                return false;
            })) { Atualizar(ativo.Id); Resultado = "Nada foi gravado: com este evento, " + (semLastro ?? "uma venda deste ativo") + " ficaria sem as ações que a sustentam. Confira a data e a proporção."; return; }
            // Recalculates the assessment from the month of the stored event date.
            var (ano, mes) = CompetenciaDe(e.Data);
            var aviso = _recalculo.AposMudanca(ano, mes);
            Atualizar(ativo.Id);
            var efeitoNoPm = antes == 0 ? "não havia posição nessa data, então a quantidade e o preço médio não mudaram."
                : $"o preço médio já o considera: {antes.ToString("#,##0.##", BrEntrada)} viram {(tipo == "bonificacao" ? antes * (1 + fator) : antes * fator).ToString("#,##0.##", BrEntrada)}.";
            Resultado = $"{e.Rotulo} registrado em {d:dd/MM/yyyy} para {ativo.Ticker} — {efeitoNoPm}" + (aviso is null ? "" : " " + aviso)
                + BRABELIX.App.Services.AvisoDaDataDaOperacao.De(isoEv, _hojeDoAviso, true);
            // The event fields are cleared only after success; EventoData is left as typed.
            EventoProporcao = "";
            EventoPercentual = "";
            EventoCustoUnitario = "";
            EventoObservacao = "";
        }
        catch (System.Exception e) { Resultado = "Não foi possível registrar o evento" + BRABELIX.App.Services.MensagemDeErroDaBase.Tipo(e) + ": " + BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        OnPropertyChanged(nameof(TemResultado));
    }

    /// <summary>
    /// Builds an option from an existing ticker, normalized to upper case, without adding it to
    /// AtivosDisponiveis. It returns null for a blank or unknown ticker.
    /// </summary>
    private AtivoOpcao AtivoDoTickerDigitado()
    {
        if (string.IsNullOrWhiteSpace(NovoTicker)) return null;
        var a = _ativos.PorTicker(NovoTicker.Trim().ToUpperInvariant());
        return a is null ? null : new AtivoOpcao(a.Id, a.Ticker, a.Ticker);
    }

    /// <summary>
    /// Exclui o EVENTO pela tela, pela linha do extrato. A apuração da competência é refeita e o preço médio
    /// do ativo volta ao que era antes do evento.
    /// </summary>
    public void ExcluirEventoPelaTela(long id)
    {
        // Declared outside the try so the lambda can read it after the assignment below.
        var lastroAntesEv = false;
        try
        {
            var e = _eventos.Obter(id);
            if (e is null) { Resultado = $"Evento {id} não existe mais."; return; }
            ExigirEscrita();
            // Same pattern as registering: only a sale that becomes unsupported because of the
            // removal rejects it.
            lastroAntesEv = AlgumaVendaSemLastro(e.AtivoId, null);
            string semLastroEv = null;
            if (!Atomico.ExecutarSe(_conn, "excluir_evento", () =>
            {
                _eventos.Excluir(id);
                if (lastroAntesEv || !AlgumaVendaSemLastro(e.AtivoId, null)) return true;
                semLastroEv = PrimeiraVendaSemLastro(e.AtivoId, null);
                return false;
            })) { Atualizar(e.AtivoId); Resultado = "Nada foi excluído: sem este evento, " + (semLastroEv ?? "uma venda deste ativo") + " ficaria sem as ações que a sustentam. Exclua ou ajuste primeiro essa venda."; return; }
            var (ano, mes) = CompetenciaDe(e.Data);
            var aviso = _recalculo.AposMudanca(ano, mes);
            Atualizar(e.AtivoId);
            // The message restates only what the removal and recalculation did; the grid already
            // shows the new average price after Atualizar.
            Resultado = e.Rotulo + " de " + BRABELIX.Vocabulario.DataDoDominio.ParaTela(e.Data) + " excluído — o preço médio voltou ao que era." + (aviso is null ? "" : " " + aviso);
        }
        catch (System.Exception e) { Resultado = BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        finally { NotificarEdicao(); }
    }

    public RelayCommand RegistrarCompraCommand => _cmdRegistrarCompraCommand ??= new RelayCommand(() => RegistrarPelaTela("compra"));

    public RelayCommand RegistrarVendaCommand => _cmdRegistrarVendaCommand ??= new RelayCommand(() => RegistrarPelaTela("venda"));

    /// <summary>
    /// Há fração de ação? "12,5" não passa pela regra; "3,57493541" sim — três ou mais casas depois do separador.
    /// </summary>
    internal static bool TemFracaoDeAcao(string qtde) => System.Text.RegularExpressions.Regex.IsMatch((qtde ?? "").Trim(), @"^-?\d+[.,]\d{3,}$");

    private string _novaIrrf = "";
    public string NovaIrrf { get => _novaIrrf; set => SetProperty(ref _novaIrrf, value); }
    private bool _naoFoiDayTrade;
    public bool NaoFoiDayTrade { get => _naoFoiDayTrade; set => SetProperty(ref _naoFoiDayTrade, value); }

    private void RegistrarPelaTela(string tipo)
    {
        // Clears the link to the monthly assessment first, so a failed attempt does not keep the
        // previous sale's link.
        DefinirLinkDeApurar(null);
        try
        {
            var ticker = NovoTicker.Trim().ToUpperInvariant();
            if (ticker.Length == 0) { Resultado = "Informe o ticker (por exemplo, PETR4)."; return; }
            var iso = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(NovaData);
            // DataCalendario.EhValida also bounds the year, as the message states, besides the
            // date being readable.
            if (iso is null || !BRABELIX.Data.Domain.DataCalendario.EhValida(iso) || !System.DateTime.TryParse(iso, out var dataOp))
            { Resultado = "Data inválida: «" + NovaData + "». Use o formato dd/mm/aaaa, com o ano entre 1900 e 2100."; return; }

            // A foreign-currency account takes its own path: fractional quantities, no exchange or
            // ticker checks here, and registration delegated to OperacaoNoExteriorService.
            if (ContaEscolhidaEhExterior)
            {
                // Conta em moeda estrangeira: a quantidade aceita fração.
                if (!decimal.TryParse((NovaQtde ?? "").Trim(), NumberStyles.Number, BrEntrada, out var qtdeEx) || qtdeEx <= 0)
                { Resultado = "Quantidade ilegível: «" + NovaQtde + "». Informe as unidades, com fração se houver (ex.: 3,57493541)."; OnPropertyChanged(nameof(TemResultado)); return; }
                var precoEx = DinheiroDigitado.Ler(NovoPreco);
                if (!precoEx.EhOk || precoEx.Valor <= 0)
                { Resultado = precoEx.Mensagem ?? $"Preço inválido: «{NovoPreco}»."; OnPropertyChanged(nameof(TemResultado)); return; }
                var custosEx = 0m;
                if (!string.IsNullOrWhiteSpace(NovosCustos))
                {
                    var c = DinheiroDigitado.Ler(NovosCustos);
                    if (!c.EhOk || c.Valor < 0)
                    { Resultado = c.Mensagem ?? $"Custos inválidos: «{NovosCustos}»."; OnPropertyChanged(nameof(TemResultado)); return; }
                    custosEx = c.Valor;
                }
                Resultado = RegistrarNoExterior(tipo, ticker, dataOp.ToString("yyyy-MM-dd"), qtdeEx, precoEx.Valor, custosEx, ContaDaOperacao);
                // The quantity and price fields are cleared unless the returned text starts with
                // either of the two prefixes, in which case the typed values stay in the form.
                if (!Resultado.StartsWith("Sem PTAX", System.StringComparison.Ordinal) && !Resultado.StartsWith("Você está vendendo", System.StringComparison.Ordinal)) { NovaQtde = ""; NovoPreco = ""; }
                OnPropertyChanged(nameof(TemResultado));
                return;
            }

            // Numa conta em reais a quantidade é a da B3, em ações inteiras.
            var qtdeLida = BRABELIX.Data.Domain.DinheiroDigitado.Ler(NovaQtde);
            if (!qtdeLida.EhOk || qtdeLida.Valor <= 0)
            {
                // Gives the longer hint about foreign accounts only when the text looks like a
                // fractional share; other unreadable input uses the parser's own message.
                Resultado = TemFracaoDeAcao(NovaQtde)
                    ? $"«{NovaQtde}» tem fração de ação: isso é ativo do exterior (EUA), que não entra nesta tela — escolha a conta em dólar (Avenue, BTG EUA) no campo «Conta» desta tela, que a operação vai para IRPF › Bens e renda no exterior com a PTAX do dia, ou importe o extrato da corretora (Arquivo › Importar arquivo…). Numa conta em reais a quantidade é a da B3, em unidades."
                    : qtdeLida.Mensagem ?? $"Quantidade inválida: «{NovaQtde}». Ela precisa ser maior que zero.";
                return;
            }
            var qtde = qtdeLida.Valor;
            // For example, 100 passes and 12,5 is rejected, since decimal.Truncate(12,5) is 12.
            if (qtde != decimal.Truncate(qtde))
            { Resultado = $"«{NovaQtde}» tem fração: numa conta em reais a quantidade é a da B3, em ações inteiras. Se a operação é no exterior, escolha a conta em dólar no campo «Conta»."; return; }
            var precoLido = DinheiroDigitado.LerPreco(NovoPreco);
            if (!precoLido.EhOk || precoLido.Valor <= 0)
            { Resultado = precoLido.Mensagem ?? $"Preço inválido: «{NovoPreco}». Ele precisa ser maior que zero."; return; }
            var preco = precoLido.Valor;
            var custos = 0m;
            if (!string.IsNullOrWhiteSpace(NovosCustos))
            {
                var l = DinheiroDigitado.Ler(NovosCustos);
                if (!l.EhOk || l.Valor < 0) { Resultado = l.Mensagem ?? $"Custos inválidos: «{NovosCustos}»."; return; }
                custos = l.Valor;
            }
            // O IRRF já retido na venda; vazio = zero.
            var irrf = 0m;
            if (!string.IsNullOrWhiteSpace(NovaIrrf))
            {
                var lidoIrrf = DinheiroDigitado.Ler(NovaIrrf);
                if (!lidoIrrf.EhOk || lidoIrrf.Valor < 0)
                { Resultado = "IRRF inválido: " + (lidoIrrf.Mensagem ?? $"«{NovaIrrf}»."); return; }
                irrf = lidoIrrf.Valor;
            }

            var isoOp = dataOp.ToString("yyyy-MM-dd");
            var (anoOp, mesOp) = CompetenciaDe(isoOp);
            // The lookup uses the upper-cased ticker, so the same asset is found whatever case was
            // typed.
            var ativoExistente = _ativos.PorTicker(ticker);
            // Venda a descoberto (vender sem ter comprado) é recusada antes de inserir.
            if (tipo == "venda" && ativoExistente is null)
            { Resultado = $"Você está vendendo {ticker} sem nenhuma compra registrada — registre a compra primeiro (vender sem custo inflaria o imposto)."; return; }
            // New tickers must match four letters and one or two digits after TickerDoLotePadrao;
            // for example, "ABCD3" and "ABCD11" pass, "AB3" fails.
            if (ativoExistente is null && !System.Text.RegularExpressions.Regex.IsMatch(Ativo.TickerDoLotePadrao(ticker), "^[A-Z]{4}[0-9]{1,2}$"))
            { Resultado = $"«{NovoTicker}» não é o código de um ativo da B3. Use as quatro letras e o número, como ITUB4 ou PETR4."; return; }
            // Ticker novo sem classe conhecida: recusa, em vez de cadastrar como ação — a classe muda o imposto.
            if (ativoExistente is null && new BRABELIX.App.Services.RotulosDoRobo(_conn).Classe(ticker) is null && BRABELIX.Import.Nota.NotaImportService.ClasseARever(_conn, ticker))
            { Resultado = $"Nada foi gravado: o BRABELIX não tem a classe de {ticker}, e ela muda o imposto (ação, FII, ETF e BDR têm regras diferentes). Crie o ativo em {BRABELIX.App.Services.MenuPrincipal.CaminhoDe("tela.ativos")}, com a classe, e registre de novo."; return; }

            if (tipo == "venda")
            {
                // Checks that the sale fits the position of the account's holder on the sale date;
                // AlertaVenda returns null when it fits.
                var alerta = AlertaVenda(ativoExistente.Id, isoOp, qtde, PessoaDaConta(ContaDaOperacaoId));
                if (alerta is not null) { Resultado = alerta; return; }
                // A back-dated sale must also leave later sales covered. For example, if the
                // position from this date on dips to 100, a sale of 150 would leave one later sale
                // short and is refused.
                if (MenorPosicaoDaquiEmDiante(ativoExistente.Id, isoOp, PessoaDaConta(ContaDaOperacaoId)) is { } depois
                    && qtde > depois + 0.000001m)
                { Resultado = $"Nada foi gravado: depois de {dataOp:dd/MM/yyyy} há vendas que usam estas ações — a posição desce a {depois.ToString("N0", BrEntrada)}, e a venda de {qtde.ToString("N0", BrEntrada)} deixaria uma delas sem compra. Confira a quantidade e a data."; return; }
                // Only purchases skip IRRF: they always store 0 whatever the form holds.
                RegistrarNaMesmaTransacao(ativoExistente, ticker, "venda", isoOp, qtde, preco, custos, irrf);
            }
            else { RegistrarNaMesmaTransacao(ativoExistente, ticker, "compra", isoOp, qtde, preco, custos, 0m); }
            // Recalculation starts from the trade's month.
            var aviso = _recalculo.AposMudanca(anoOp, mesOp);
            // O link vai para a apuração da competência desta venda.
            if (tipo == "venda") DefinirLinkDeApurar((anoOp, mesOp, PessoaDaConta(ContaDaOperacaoId)));
            // The cash amount in the no-account warning is gross minus costs for a sale and gross
            // plus costs for a purchase. For example, 100 × 10,00 with 5,00 costs gives 995,00 or
            // 1.005,00.
            Resultado = $"{(tipo == "venda" ? "Venda" : "Compra")} registrada: {ticker} · {qtde.ToString("N0", BrEntrada)} × {BRABELIX.Data.Domain.DinheiroDigitado.FormaDoPreco(preco)} em {dataOp:dd/MM/yyyy}."
                      + (aviso is null ? "" : " " + aviso) + _vozDaClasse + VozDoDono(ContaDaOperacaoId) + _vozDaPerna + (ContaDaOperacaoId is null ? $" O dinheiro {(tipo == "venda" ? "da venda" : "da compra")} ({((tipo == "venda" ? (qtde * preco) - custos : qtde * preco + custos)).ToString("N2", BrEntrada)}) ficou sem conta: escolha a corretora em «Conta» para o lançamento do dinheiro entrar." : "")
                      + BRABELIX.App.Services.AvisoDaDataDaOperacao.De(isoOp, _hojeDoAviso, true);
            // Ticker, date and costs stay filled, so consecutive trades of the same asset only
            // need the quantity and price retyped.
            NovaQtde = ""; NovoPreco = "";
        }
        catch (System.Exception e) { Resultado = "Não foi possível registrar" + BRABELIX.App.Services.MensagemDeErroDaBase.Tipo(e) + ": " + BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        // Raised on every path because the early returns in the try only set Resultado.
        OnPropertyChanged(nameof(TemResultado));
    }
    /// <summary>A conta escolhida para a operação.</summary>
    private Conta ContaDaOperacao => ContaDaOperacaoId is { } id ? ContasDaOperacao.FirstOrDefault(c => c.Id == id) : null;

    /// <summary>A conta da operação é em moeda estrangeira — então a operação é do exterior.</summary>
    public bool ContaEscolhidaEhExterior
    {
        get
        {
            var c = ContaDaOperacao;
            // Either the account type or a currency other than BRL, compared ignoring case, marks
            // the trade as foreign.
            return c is not null && (c.Tipo == "exterior" || !string.Equals(c.Moeda, "BRL", System.StringComparison.OrdinalIgnoreCase));
        }
    }
    public string MoedaDaConta => ContaDaOperacao?.Moeda?.ToUpperInvariant() is { Length: > 0 } m ? m : "BRL";
    public string RotuloDoPreco => ContaEscolhidaEhExterior ? $"Preço unitário ({MoedaDaConta})" : "Preço unitário";
    public string RotuloDaQuantidade => ContaEscolhidaEhExterior ? "Quantidade (aceita fração)" : "Quantidade";
    public string VozDaConta => ContaDaOperacao is null ? "Sem conta, a operação entra sem o lançamento do dinheiro e fora da apuração por pessoa — escolha a corretora."
        : ContaEscolhidaEhExterior
            ? $"Conta em {MoedaDaConta}: a operação vai para IRPF › Bens e renda no exterior (aporte ou alienação com a PTAX de venda do dia) e o dinheiro sai ou entra de «{ContaDaOperacao.Nome}»."
            : $"Conta em reais: operação da B3; o dinheiro sai ou entra de «{ContaDaOperacao.Nome}», amarrado à operação (a linha que o extrato já trouxe é reconhecida pela data e pelo valor).";
    /// <summary>
    /// Raised when the account choice changes, because all five properties derive from
    /// ContaDaOperacao.
    /// </summary>
    private void NotificarConta()
    {
        foreach (var p in new[] { nameof(ContaEscolhidaEhExterior), nameof(MoedaDaConta), nameof(RotuloDoPreco), nameof(RotuloDaQuantidade), nameof(VozDaConta) }) OnPropertyChanged(p);
    }

    /// <summary>Operações ainda sem o lançamento do dinheiro.</summary>
    public int OperacoesSemPerna => _perna.OperacoesSemPerna();
    public bool TemOperacoesSemPerna => OperacoesSemPerna > 0;
    public string AcertoDasPernasRotulo => "Criar os lançamentos do dinheiro de " + BRABELIX.App.Services.Plural.De(OperacoesSemPerna, "operação antiga", "operações antigas");

    /// <summary>Cria os lançamentos do dinheiro das operações antigas. Operações sem conta ficam de fora.</summary>
    public RelayCommand AcertarPernasCommand => _cmdAcertarPernas ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            // The message reports each count from the result; notes and accounts left out appear
            // only when their counts are positive.
            var r = _perna.AcertarAntigas();
            ResultadoAcerto = "Lançamentos do dinheiro: " + BRABELIX.App.Services.Plural.De(r.Criadas, "lançamento criado", "lançamentos criados")
                + ", " + BRABELIX.App.Services.Plural.De(r.Amarradas, "linha do extrato amarrada", "linhas do extrato amarradas")
                + (r.Notas > 0 ? $" ({BRABELIX.App.Services.Plural.De(r.Notas, "nota de corretagem", "notas de corretagem")} com um lançamento cada, o líquido)" : "")
                + (r.SemConta > 0 ? $". {BRABELIX.App.Services.Plural.De(r.SemConta, "operação sem conta ficou", "operações sem conta ficaram")} de fora: edite e escolha a conta." : ".");
        }
        catch (System.Exception e) { ResultadoAcerto = "Não acertei os lançamentos do dinheiro: " + BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        OnPropertyChanged(nameof(ResultadoAcerto));
        OnPropertyChanged(nameof(OperacoesSemPerna));
        OnPropertyChanged(nameof(TemOperacoesSemPerna));
        OnPropertyChanged(nameof(AcertoDasPernasRotulo));
    });

    public string ResultadoAcerto { get; private set; } = "";

    /// <summary>Registro numa conta em moeda estrangeira: IRPF › Bens e renda no exterior, com a perna do caixa na conta.</summary>
    private string RegistrarNoExterior(string tipo, string ticker, string iso, decimal q, decimal p, decimal c, Conta conta)
    {
        ExigirEscrita();
        // The service handles both the asset and the cash side; this method adds only the write
        // check and passes the account currency and the pt-BR culture.
        return new BRABELIX.App.Services.OperacaoNoExteriorService(_conn, _perna).Registrar(tipo, ticker, iso, q, p, c, conta, MoedaDaConta, BrEntrada);
    }

    /// <summary>Descreve a perna do dinheiro (criada, amarrada ou reconhecida no extrato).</summary>
    private static string VozDaPerna(PernaGarantida perna, string moeda, string conta) =>
        Services.OperacaoNoExteriorService.VozDaPerna(perna, moeda, conta, BrEntrada);

    public IReadOnlyList<Conta> ContasDaOperacao { get; private set; } = System.Array.Empty<Conta>();
    public IReadOnlyList<string> RotulosDaContaDaOperacao { get; private set; } = System.Array.Empty<string>();

    /// <summary>Índice da conta escolhida no combo; 0 = «Sem conta».</summary>
    public int ContaDaOperacaoEscolhida { get => _contaDaOperacao; set { if (SetProperty(ref _contaDaOperacao, value)) NotificarConta(); } }

    /// <summary>Id da conta do registro, ou nulo para «Sem conta».</summary>
    private long? ContaDaOperacaoId => _contaDaOperacao is > 0 and var i && i <= ContasDaOperacao.Count ? ContasDaOperacao[i - 1].Id : null;

    private void CarregarContasDaOperacao()
    {
        // Any failure while loading, of any exception type, leaves an empty account list with only
        // the "no account" label, and the default is set to that entry.
        try
        {
            // Dono só para o rótulo e o aviso de titularidade.
            var pessoas = new PessoaRepository(_conn).Listar().ToDictionary(p => p.Id, p => p.Nome);
            _donoDaConta = _conn.Query<(long Id, long? PessoaId)>("SELECT id, pessoa_id FROM conta")
                .ToDictionary(x => x.Id, x => x.PessoaId);
            // Corretoras primeiro.
            ContasDaOperacao = new ContaRepository(_conn).Listar()
                .Where(c => c.Ativa && c.Tipo != "cartao")
                .OrderBy(c => c.Tipo == "corretora" ? 0 : 1).ThenBy(c => c.Nome, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The labels are offset by one from ContasDaOperacao because of the leading "no
            // account" entry; the owner's name is appended when the account has one.
            RotulosDaContaDaOperacao = new[] { "Sem conta" }
                .Concat(ContasDaOperacao.Select(c =>
                    c.Nome + (_donoDaConta.TryGetValue(c.Id, out var pid) && pid is { } pp && pessoas.TryGetValue(pp, out var nome) ? " · " + nome : "")))
                .ToList();
            // Uma só corretora cadastrada: ela é o padrão.
            var corretoras = ContasDaOperacao.Count(c => c.Tipo == "corretora");
            // Brokerages sort first, so when there is exactly one, it sits at ContasDaOperacao[0]
            // and combo index 1 selects it.
            _contaPadrao = corretoras == 1 ? 1 : 0;
        }
        catch { ContasDaOperacao = System.Array.Empty<Conta>(); RotulosDaContaDaOperacao = new[] { "Sem conta" }; _contaPadrao = 0; }
        // Sets the field rather than the property, so NotificarConta is not triggered during
        // construction; the notifications below still update the combo.
        _contaDaOperacao = _contaPadrao;
        OnPropertyChanged(nameof(ContasDaOperacao));
        OnPropertyChanged(nameof(RotulosDaContaDaOperacao));
        OnPropertyChanged(nameof(ContaDaOperacaoEscolhida));
    }

    /// <summary>
    /// Aviso de que a operação ficou sem titular: o DARF é por CPF, e sem pessoa na conta a apuração por
    /// pessoa não a vê.
    /// </summary>
    private string VozDoDono(long? contaId)
    {
        if (contaId is null)
            return " Atenção: a operação ficou sem conta, então a apuração por pessoa (o DARF é por CPF) não a vê. Escolha a corretora em «Conta» (pela edição da linha também).";
        var conta = ContasDaOperacao.FirstOrDefault(c => c.Id == contaId.Value);
        return conta is null || _donoDaConta.GetValueOrDefault(conta.Id) is not null ? ""
            : $" Atenção: a conta «{conta.Nome}» não tem titular, então a apuração por pessoa não vê esta operação. Informe o titular em Cadastros › Contas.";
    }

    /// <summary>Cria o ativo novo (se o ticker não existir) e registra a operação na mesma transação.</summary>
    private long RegistrarNaMesmaTransacao(Ativo existente, string ticker, string tipo, string iso, decimal q, decimal p, decimal c, decimal irrf)
    {
        ExigirEscrita();
        // Ticker novo: a classe vem da classificação pública da B3; sem ela, ação, com o aviso de conferir.
        var classeDaB3 = existente is null ? new BRABELIX.App.Services.RotulosDoRobo(_conn).Classe(ticker) : null;
        // A class from the public list is used only if it is one of ClassesDoApp. An unknown or
        // unsupported class falls back to "acao", and _vozDaClasse explains which case happened.
        var classe = classeDaB3 is not null && BRABELIX.App.Services.RotulosDoRobo.ClassesDoApp.Contains(classeDaB3) ? classeDaB3 : "acao";
        // Null for an existing ticker; string concatenation treats null as empty, so the final
        // message simply omits it.
        _vozDaClasse = existente is not null ? null
            : classeDaB3 is null ? $" {ticker} entrou como ação (sem rótulo na lista pública) — confira a classe em Investimentos › Ativos."
            : classe == classeDaB3 ? $" {ticker} entrou como {BRABELIX.App.Services.RotulosDoRobo.Dito(classeDaB3)}, pela classificação pública da B3."
            : $" A classificação pública da B3 diz que {ticker} é {BRABELIX.App.Services.RotulosDoRobo.Dito(classeDaB3)} — o BRABELIX o registrou como ação; confira a classe em Investimentos › Ativos antes de apurar.";
        long ativoId;
        long id;
        // The new asset and its first operation are written in one transaction, so an error in the
        // operation insert does not leave an asset with no trades.
        using (var tx = _conn.BeginTransaction())
        {
            var donoExistente = existente ?? _ativos.Inserir(Ativo.Novo(ticker, classe, "BRL"), tx);
            var op = tipo == "venda"
                ? Operacao.Nova(donoExistente.Id, "venda", iso, q, p, c, ContaDaOperacaoId, irrf: irrf)
                : Operacao.Nova(donoExistente.Id, "compra", iso, q, p, c, ContaDaOperacaoId);
            var r = _ops.Inserir(op, tx);
            tx.Commit();
            ativoId = donoExistente.Id;
            id = r.Id;
        }
        _vozDaPerna = "";
        if (ContaDaOperacaoId is { } contaId)
        {
            // The cash amount comes from PernaDoDinheiroService.ValorDaPerna. Garantir then
            // returns the entry it used, and the operation is tied to that entry's id.
            var valor = PernaDoDinheiroService.ValorDaPerna(tipo, q, p, c, irrf);
            var pernaGarantida = _perna.Garantir(contaId, iso, valor, PernaDoDinheiroService.DescricaoDaPerna(tipo, q, ticker, p));
            _perna.AmarrarOperacao(id, pernaGarantida.LancamentoId);
            _vozDaPerna = " " + VozDaPerna(pernaGarantida, "BRL", ContaDaOperacao?.Nome ?? "conta");
        }
        // Ativo novo: recarrega a lista de ativos e os filtros e abre a grade nele.
        if (existente is null)
        {
            RecarregarAtivos();
            RecarregarFiltrosDaGrade();
            CarregarDe(ativoId);
        }
        else Atualizar(ativoId);
        return id;
    }

    /// <summary>
    /// O ativo do ticker; se o ticker não existe, cadastra-o com a classe e a moeda dadas.
    /// </summary>
    public Ativo GarantirAtivo(string ticker, string classe, string moeda = "BRL")
    {
        ExigirEscrita();
        return _ativos.PorTicker(ticker) ?? _ativos.Inserir(Ativo.Novo(ticker, classe, moeda));
    }

    /// <summary>
    /// Inserts directly with no position checks, no cash entry and no recalculation, unlike
    /// RegistrarPelaTela; it only refreshes the screen.
    /// </summary>
    public Operacao RegistrarCompra(long ativoId, string data, decimal qtde, decimal preco, decimal custos = 0m, long? contaId = null)
    {
        ExigirEscrita();
        var r = _ops.Inserir(Operacao.Nova(ativoId, "compra", data, qtde, preco, custos, contaId));
        Atualizar(ativoId);
        return r;
    }

    /// <summary>A mensagem de recusa quando a venda supera a posição na data; nulo quando cabe.</summary>
    public string AlertaVenda(long ativoId, string data, decimal qtde, long? pessoaId = null)
    {
        var disponivel = QuantidadeDisponivel(ativoId, data, pessoaId);
        if (qtde <= disponivel + 0.000001m) return null;
        return $"Nada foi gravado: a venda de {qtde.ToString("N0", BrEntrada)} supera a posição na data ({disponivel.ToString("N0", BrEntrada)}). "
            + "Confira a quantidade, ou registre antes a compra, a bonificação ou o desdobramento que falta.";
    }

    /// <summary>O titular da conta, ou nulo.</summary>
    private long? PessoaDaConta(long? contaId) =>
        contaId is { } c ? _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@c", new { c }) : null;

    /// <summary>A menor posição do ativo da data em diante; nulo se não há linhas ou a posição não fecha.</summary>
    private decimal? MenorPosicaoDaquiEmDiante(long ativoId, string data, long? pessoaId)
    {
        try
        {
            // All rows of the holder up to the far-future cut, filtered by ordinal comparison of
            // ISO dates, which orders the same way the dates do.
            var linhas = _posicao.ExtratoPosicional(ativoId, "9999-12-31", pessoaId)
                .Where(l => string.CompareOrdinal(l.Operacao.Data, data) >= 0).ToList();
            // No row on or after the date gives null, which RegistrarPelaTela reads as no later
            // constraint. A DomainException also gives null.
            return linhas.Count == 0 ? null : linhas.Min(l => l.QtdAcumulada);
        }
        catch (BRABELIX.Data.Domain.DomainException) { return null; }
    }

    /// <summary>Alguma venda do ativo (no geral ou do titular) fica sem as ações que a sustentam?</summary>
    private bool AlgumaVendaSemLastro(long ativoId, long? pessoaId)
    {
        // Always checks the asset as a whole; when a person is given, it also checks that person's
        // own position.
        foreach (var pid in pessoaId is null ? new long?[] { null } : new long?[] { null, pessoaId })
        {
            // Position at the far-future date replays every operation; a DomainException from
            // PosicaoService is taken as a sale lacking shares.
            try { _posicao.Posicao(ativoId, "9999-12-31", pid); }
            catch (BRABELIX.Data.Domain.DomainException) { return true; }
        }
        return false;
    }

    /// <summary>
    /// A quantidade do ativo na data. Se a posição não fecha, soma as compras e subtrai as vendas até lá.
    /// </summary>
    private decimal QuantidadeDisponivel(long ativoId, string data, long? pessoaId = null)
    {
        // The service's position comes first. If it throws, a plain sum of purchases minus sales
        // up to the date is used, so a warning can still show a number.
        try { return _posicao.Posicao(ativoId, data, pessoaId).Quantidade; }
        catch (BRABELIX.Data.Domain.DomainException) { }
        var qtd = 0m;
        foreach (var o in _ops.AteCorte(ativoId, data))
            qtd += o.Tipo == "compra" ? o.Quantidade : -o.Quantidade;
        return qtd;
    }

    /// <summary>O IRRF é o já retido na venda; vazio = zero.</summary>
    public Operacao RegistrarVenda(long ativoId, string data, decimal qtde, decimal preco, decimal custos = 0m, decimal irrf = 0m, long? contaId = null)
    {
        ExigirEscrita();
        var r = _ops.Inserir(Operacao.Nova(ativoId, "venda", data, qtde, preco, custos, contaId, irrf: irrf));
        Atualizar(ativoId);
        return r;
    }

    /// <summary>
    /// Every income form field notifies the JCP preview, since JcpDoFormulario reads all of them.
    /// </summary>
    public string NovoProvData
    {
        get => _provData;
        set { if (SetProperty(ref _provData, value)) NotificarJcp(); }
    }
    private string _provData = "";

    public string NovoProvValor
    {
        get => _provValor;
        set { if (SetProperty(ref _provValor, value)) NotificarJcp(); }
    }
    private string _provValor = "";

    public string NovoProvIrrf
    {
        get => _provIrrf;
        set { if (SetProperty(ref _provIrrf, value)) NotificarJcp(); }
    }
    private string _provIrrf = "";

    private void NotificarJcp()
    {
        OnPropertyChanged(nameof(JcpCalculadoTxt));
        OnPropertyChanged(nameof(TemJcpCalculado));
    }

    /// <summary>
    /// O JCP do formulário. Com o IRRF em branco, a alíquota é a da lei na data; com ele digitado, vale o digitado.
    /// Nulo enquanto a data ou o valor não forem legíveis.
    /// </summary>
    private AliquotasDaLei.ValoresDoJcp JcpDoFormulario()
    {
        var iso = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(NovoProvData);
        if (iso is null) return null;
        var valor = DinheiroDigitado.Ler(NovoProvValor);
        if (!valor.EhOk || valor.Valor <= 0) return null;
        if (!string.IsNullOrWhiteSpace(NovoProvIrrf))
        {
            var irrf = DinheiroDigitado.Ler(NovoProvIrrf);
            if (!irrf.EhOk || irrf.Valor < 0) return null;
            var aliquota = AliquotasDaLei.Na(AliquotasDaLei.IrrfJcp, iso);
            if (aliquota is null) return null;
            // With base 1 (net), the gross is the value plus the typed IRRF. For example, net 850
            // and IRRF 150 give gross 1000 and net 850.
            var bruto = ProvBase == 1 ? valor.Valor + irrf.Valor : valor.Valor;
            return new AliquotasDaLei.ValoresDoJcp(bruto, irrf.Valor, bruto - irrf.Valor, aliquota);
        }
        // Without a typed IRRF, the legal rate of the date derives both values, from the net when
        // ProvBase is 1 and from the gross otherwise.
        return ProvBase == 1 ? AliquotasDaLei.JcpPeloLiquido(valor.Valor, iso) : AliquotasDaLei.JcpPeloBruto(valor.Valor, iso);
    }

    /// <summary>O cálculo do JCP do formulário, para conferência antes de registrar.</summary>
    public string JcpCalculadoTxt
    {
        get
        {
            var c = JcpDoFormulario();
            if (c is null) return "";
            // The preview changes wording when the IRRF is typed, because then the legal rate is
            // not the source of the withholding.
            if (!string.IsNullOrWhiteSpace(NovoProvIrrf)) return $"Se for JCP: {c.FraseSemAliquota}, com o IRRF digitado.";
            return $"Se for JCP: {c.Frase}. O IRRF é o da alíquota da lei na data ({c.Aliquota.Norma}); " +
                "se o informe de rendimentos disser outro, digite-o no campo IRRF.";
        }
    }
    public bool TemJcpCalculado => JcpCalculadoTxt.Length > 0;

    /// <summary>Se o valor digitado é o bruto ou o líquido.</summary>
    public IReadOnlyList<string> BasesDoValor { get; } = new[] { "bruto (antes do imposto)", "líquido (o que caiu na conta)" };
    /// <summary>
    /// 0 means the value typed is gross and 1 means net, matching the order of BasesDoValor.
    /// </summary>
    public int ProvBase { get => _provBase; set { if (SetProperty(ref _provBase, value)) NotificarJcp(); } }
    private int _provBase;

    /// <summary>
    /// Como o informe de rendimentos classifica o provento.
    /// </summary>
    public IReadOnlyList<string> ClassificacoesDoInforme { get; } = new[]
    {
        "ainda não classifiquei", "isento (Rendimentos Isentos e Não Tributáveis)",
        "Tributação Exclusiva/Definitiva", "Rendimentos Tributáveis",
    };
    public int ProvClassificacao { get => _provClassificacao; set => SetProperty(ref _provClassificacao, value); }
    /// <summary>
    /// Same index order as ClassificacoesDoInforme: 1 exempt, 2 exclusive, 3 taxable, anything else
    /// unclassified.
    /// </summary>
    private string ClassificacaoEscolhida => _provClassificacao switch { 1 => "isento", 2 => "exclusiva", 3 => "tributavel", _ => null };
    public IReadOnlyList<string> TiposDeProvento { get; } = new[] { "Dividendo", "JCP", "Rendimento" };
    public int ProvTipoEdicao { get => _provTipoEdicao; set => SetProperty(ref _provTipoEdicao, value); }

    /// <summary>
    /// Index order of TiposDeProvento: 1 JCP, 2 income, and 0 or anything else a dividend.
    /// </summary>
    private static string TipoDoIndice(int i) => i switch { 1 => "jcp", 2 => "rendimento", _ => "dividendo" };

    /// <summary>Carrega o provento no formulário e aciona o modo de edição — grava sobre a linha (id preservado).</summary>
    public RelayCommand<long> EditarProventoCommand => _cmdEditarProvento ??= new RelayCommand<long>((long id) =>
    {
        // Editing reuses the entry form, so starting an edit replaces whatever was typed there.
        var p = _proventos.Obter(id);
        if (p is null) { Resultado = "Este provento não está mais na base."; NotificarResultado(); return; }
        _editandoProvento = id;
        ProvTipoEdicao = p.Tipo switch { "jcp" => 1, "rendimento" => 2, _ => 0 };
        NovoProvData = BRABELIX.Vocabulario.DataDoDominio.ParaTela(p.Data);
        NovoProvValor = p.ValorBruto.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        NovoProvIrrf = p.IrrfInformado > 0 ? p.IrrfInformado.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) : "";
        // Stored values are gross, so the base is reset to gross and the value loads as typed.
        ProvBase = 0;
        ProvClassificacao = p.Classificacao switch { "isento" => 1, "exclusiva" => 2, "tributavel" => 3, _ => 0 };
        OnPropertyChanged("EditandoProvento");
        Resultado = $"Editando o provento de {BRABELIX.Vocabulario.DataDoDominio.ParaTela(p.Data)}: " +
            $"corrija como está no informe e clique em «Gravar a correção».";
        NotificarResultado();
    });

    /// <summary>Grava os campos do formulário sobre o provento em edição e sai do modo.</summary>
    public RelayCommand GravarCorrecaoProventoCommand => _cmdGravarProvento ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            // Returns with a message when no edit is active or when the row was deleted in the
            // meantime.
            if (_editandoProvento is not long id || _proventos.Obter(id) is not { } antes) { Resultado = "Nenhum provento em edição."; return; }
            var tipo = TipoDoIndice(ProvTipoEdicao);
            if (!LerFormularioDoProvento(out var iso, out var bruto, out var irrf, tipo)) return;
            // The warning is computed before saving and appended to the message; it never changes
            // the stored amounts.
            var aviso = AvisoDoIrrf(tipo, iso, bruto, irrf);
            // Copies the stored record with the new fields, so the id and the untouched fields
            // such as AtivoId stay as they were.
            _proventos.Atualizar(antes with { Tipo = tipo, Data = iso, ValorBruto = bruto, IrrfInformado = irrf, Classificacao = ClassificacaoEscolhida });
            CancelarEdicaoDoProvento(); // antes de Atualizar: o Atualizar recarrega o extrato
            Atualizar(antes.AtivoId);
            Resultado = $"Provento corrigido: {Rotulo(tipo)} de {bruto.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} (bruto), " +
                $"IRRF {irrf.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}" +
                (tipo == "jcp" ? $", líquido {(bruto - irrf).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}" : "") + "." + aviso;
        }
        catch (System.Exception e) { Resultado = BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        finally { NotificarResultado(); }
    });

    /// <summary>Sai do modo de edição sem mexer na linha.</summary>
    public RelayCommand CancelarEdicaoProventoCommand => _cmdCancelarEdicaoProvento ??= new RelayCommand(() =>
    {
        CancelarEdicaoDoProvento();
        Resultado = "Edição cancelada: nada foi alterado.";
        NotificarResultado();
    });

    /// <summary>
    /// Clears the form fields except the date and leaves the stored row untouched.
    /// </summary>
    private void CancelarEdicaoDoProvento()
    {
        _editandoProvento = null;
        NovoProvValor = "";
        NovoProvIrrf = "";
        ProvBase = 0;
        ProvClassificacao = 0;
        ProvTipoEdicao = 0;
        OnPropertyChanged("EditandoProvento");
    }

    /// <summary>Botão Excluir em dois cliques: o 1º pede a confirmação, o 2º exclui.</summary>
    public RelayCommand<long> ExcluirProventoCommand => _cmdExcluirProvento ??= new RelayCommand<long>((long id) =>
    {
        try
        {
            ExigirEscrita();
            var p = _proventos.Obter(id);
            if (p is null) { Resultado = "Este provento não está mais na base."; return; }
            // The first click only marks the row and reloads, so the row shows its pending state;
            // the return skips the delete.
            if (_excluirProvento != id) { _excluirProvento = id; Atualizar(p.AtivoId); return; } // renderiza «pedindo exclusão»
            _excluirProvento = null;
            _proventos.Excluir(id);
            Atualizar(p.AtivoId); // recarrega o extrato de Proventos e os totais anuais
            // Only the income record is removed; when it was tied to a cash entry, the message
            // points out that entry is kept.
            Resultado = $"Provento de {BRABELIX.Vocabulario.DataDoDominio.ParaTela(p.Data)} excluído" + (p.LancamentoId is null ? "." : ". O crédito no extrato continua lá: ele é o dinheiro que entrou.");
        }
        catch (System.Exception e) { Resultado = BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        finally { NotificarResultado(); }
    });

    /// <summary>Cancela o 1º clique do excluir provento (volta a «Excluir»).</summary>
    public RelayCommand CancelarExclusaoProventoCommand => _cmdCancelarExclusaoProvento ??= new RelayCommand(() =>
    {
        // Reloads only when the pending row still exists, to clear its pending state on screen.
        long? ativo = null;
        if (_excluirProvento is long id) { var p = _proventos.Obter(id); if (p is not null) ativo = p.AtivoId; }
        _excluirProvento = null;
        if (ativo is { } a) Atualizar(a); // recarrega o extrato de Proventos
        Resultado = "Nada foi excluído.";
        NotificarResultado();
    });
    private void NotificarResultado() // Resultado e TemResultado: os dois têm de acompanhar a frase
    {
        OnPropertyChanged(nameof(Resultado));
        OnPropertyChanged(nameof(TemResultado));
    }

    /// <summary>
    /// Lê data/valor/IRRF do formulário de proventos. Com «líquido», o bruto é o valor mais o IRRF.
    /// </summary>
    private bool LerFormularioDoProvento(out string iso, out decimal bruto, out decimal irrf, string tipo = null)
    {
        iso = ""; bruto = 0; irrf = 0;
        var isoLido = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(NovoProvData);
        // LerParaIso's result is checked again with an exact yyyy-MM-dd parse, so a string that is
        // not a valid calendar day is rejected.
        if (isoLido is null || !System.DateTime.TryParseExact(isoLido, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
        { Resultado = "Data inválida: «" + NovoProvData + "». Use o formato dd/mm/aaaa."; return false; }
        var valor = DinheiroDigitado.Ler(NovoProvValor);
        if (!valor.EhOk || valor.Valor <= 0)
        { Resultado = valor.Mensagem ?? "Valor inválido: «" + NovoProvValor + "». Ele precisa ser maior que zero."; return false; }
        if (!string.IsNullOrWhiteSpace(NovoProvIrrf))
        {
            var l = DinheiroDigitado.Ler(NovoProvIrrf);
            if (!l.EhOk || l.Valor < 0) { Resultado = l.Mensagem ?? "IRRF inválido: «" + NovoProvIrrf + "»."; return false; }
            irrf = l.Valor;
        }
        iso = isoLido;
        // Net base adds the typed IRRF; for a blank IRRF, irrf is still 0 here, so the gross
        // equals the value typed.
        bruto = ProvBase == 1 ? valor.Valor + irrf : valor.Valor;
        // JCP sem IRRF digitado assume a alíquota vigente na data do pagamento.
        if (tipo == "jcp" && string.IsNullOrWhiteSpace(NovoProvIrrf))
        {
            var deLei = ProvBase == 1 ? AliquotasDaLei.JcpPeloLiquido(valor.Valor, iso)
                                      : AliquotasDaLei.JcpPeloBruto(valor.Valor, iso);
            // With no legal rate for the date, deLei is null and the code falls through, keeping a
            // zero IRRF.
            if (deLei is not null) { iso = isoLido; bruto = deLei.Bruto; irrf = deLei.Irrf; return true; }
        }
        // Only the gross base can have IRRF above the gross, since with a net base the gross
        // already includes the IRRF.
        if (ProvBase == 0 && irrf > bruto)
        { Resultado = "O IRRF (" + irrf.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + ") é maior que o valor bruto. Se o valor digitado é o que caiu na conta, escolha «líquido»."; return false; }
        return true;
    }

    public string AvisoProvento => "Os proventos daqui servem ao seu controle e à conferência do informe. O que entra no espelho da declaração: Ajuda (F1).";

    public RelayCommand RegistrarDividendoCommand => _cmdRegistrarDividendoCommand ??= new RelayCommand(() => LancarProvento("dividendo"));
    public RelayCommand RegistrarJcpCommand => _cmdRegistrarJcpCommand ??= new RelayCommand(() => LancarProvento("jcp"));
    public RelayCommand RegistrarRendimentoCommand => _cmdRegistrarRendimentoCommand ??= new RelayCommand(() => LancarProvento("rendimento"));

    /// <summary>
    /// Confere o IRRF informado: o JCP tem a alíquota da lei na data e o dividendo era isento até 31/12/2025.
    /// O valor fica como foi digitado; o aviso só aponta a divergência.
    /// </summary>
    private static string AvisoDoIrrf(string tipo, string dataIso, decimal bruto, decimal irrf)
    {
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        if (tipo == "jcp")
        {
            var aliquota = AliquotasDaLei.Na(AliquotasDaLei.IrrfJcp, dataIso);
            if (aliquota is not null)
            {
                // The tolerance is the larger of 0,05 and half a percent of the gross. For
                // example, gross 1000 allows a 5,00 gap, and gross 4,00 allows 0,05.
                var esperado = decimal.Round(bruto * aliquota.Aliquota, 2);
                if (System.Math.Abs(irrf - esperado) > System.Math.Max(0.05m, decimal.Round(bruto * 0.005m, 2)))
                    return $" Atenção: o IRRF informado ({irrf.ToString("N2", cultura)}) não bate com a alíquota de " +
                        $"{(aliquota.Aliquota * 100m).ToString("0.#", cultura)}% vigente em " +
                        $"{BRABELIX.Vocabulario.DataDoDominio.ParaTela(dataIso)} ({esperado.ToString("N2", cultura)} sobre " +
                        $"{bruto.ToString("N2", cultura)}). Confira no informe de rendimentos; o valor ficou como você digitou.";
            }
        }
        // Both dividend checks compare ISO strings ordinally against the cutoff, which orders them
        // as dates.
        if (tipo == "dividendo" && irrf > 0)
        {
            const string corte = "2026-01-01";
            if (string.CompareOrdinal(dataIso, corte) < 0)
                return " Atenção: dividendo pago até 31/12/2025 era isento e não tinha retenção na fonte. " +
                    "Confira se o IRRF informado é mesmo deste provento; o valor ficou como você digitou.";
        }
        // This check needs all three conditions: a dividend with no IRRF, a gross above 50000, and
        // a date on or after the cutoff.
        if (tipo == "dividendo" && irrf == 0 && bruto > 50000m && string.CompareOrdinal(dataIso, "2026-01-01") >= 0)
            return " Atenção: desde 2026, acima de R$ 50 mil no mês da mesma empresa há retenção de 10% " +
                "(Lei 15.270/2025), e nenhum IRRF foi informado. Confira o informe; o valor ficou como você digitou.";
        return "";
    }

    /// <summary>Lê ticker/data/valor/IRRF do formulário e registra o provento.</summary>
    private void LancarProvento(string tipo)
    {
        DefinirLinkDeApurar(null);
        try
        {
            // O ticker digitado manda; o ativo escolhido é o atalho quando o campo está vazio.
            var ticker = (NovoTicker ?? "").Trim().ToUpperInvariant();
            if (ticker.Length == 0) ticker = AtivoEscolhido?.Ticker ?? "";
            if (ticker.Length == 0) { Resultado = "Escolha o ativo no seletor ou informe o ticker (por exemplo, PETR4) para lançar o provento."; return; }
            if (!LerFormularioDoProvento(out var iso, out var bruto, out var irrf, tipo)) return;
            _avisoDoIrrf = AvisoDoIrrf(tipo, iso, bruto, irrf);
            // Provento para ticker NOVO cadastra o ativo: a classe vem da classificação pública da B3;
            // sem ela, FII em rendimento e ação nos demais.
            var existe = _ativos.PorTicker(ticker) is not null;
            // The public class is looked up only for tickers not yet in the base.
            var classeRefinada = existe ? null : new BRABELIX.App.Services.RotulosDoRobo(_conn).Classe(ticker);
            // Income of type "rendimento" skips the refusal because it has its own fallback class,
            // "fii", on the next line.
            if (!existe && tipo != "rendimento" && classeRefinada is null && BRABELIX.Import.Nota.NotaImportService.ClasseARever(_conn, ticker))
            { Resultado = $"Nada foi gravado: o BRABELIX não tem a classe de {ticker}, e ela muda o imposto (ação, FII, ETF e BDR têm regras diferentes). Crie o ativo em {BRABELIX.App.Services.MenuPrincipal.CaminhoDe("tela.ativos")}, com a classe, e registre de novo."; return; }
            var ativo = GarantirAtivo(ticker, classeRefinada is not null && BRABELIX.App.Services.RotulosDoRobo.ClassesDoApp.Contains(classeRefinada) ? classeRefinada : tipo == "rendimento" ? "fii" : "acao", "BRL");
            // For a new asset the selector, filters and grid are rebuilt and opened on it;
            // RegistrarProvento refreshes once more after the insert.
            if (!existe) { RecarregarAtivos(); RecarregarFiltrosDaGrade(); CarregarDe(ativo.Id); }
            var registrado = RegistrarProvento(ativo.Id, tipo, iso, bruto, irrf, ClassificacaoEscolhida);
            // The date and the ticker stay in the form; value, IRRF, base and classification are
            // cleared.
            NovoProvValor = ""; NovoProvIrrf = ""; ProvBase = 0; ProvClassificacao = 0;
            Resultado = $"{Rotulo(tipo)} de {bruto.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} (bruto) registrado em {BRABELIX.Vocabulario.DataDoDominio.ParaTela(registrado.Data)} para {ticker}"
                      + (tipo == "jcp" ? $": IRRF {irrf.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} e líquido {(bruto - irrf).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}" : "")
                      + "." + _avisoDoIrrf
                      + (QuantidadeDisponivel(ativo.Id, iso) <= 0 ? $" Confira o ativo e a data: o BRABELIX não tem posição de {ticker} em {BRABELIX.Vocabulario.DataDoDominio.ParaTela(iso)}." : "")
                      + BRABELIX.App.Services.AvisoDaDataDaOperacao.De(iso, _hojeDoAviso, false);
        }
        catch (System.Exception e) { Resultado = BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        finally { OnPropertyChanged(nameof(Resultado)); OnPropertyChanged(nameof(TemResultado)); }
    }

    private static string Rotulo(string tipo) => tipo switch { "dividendo" => "Dividendo", "jcp" => "JCP", _ => "Rendimento" };

    /// <summary>
    /// Registra o provento sem depender do formulário (testável). Data ISO — a tela converte o dd/mm/aaaa.
    /// </summary>
    public Provento RegistrarProvento(long ativoId, string tipo, string data, decimal valorBruto, decimal irrf = 0m, string classificacao = null)
    {
        ExigirEscrita();
        var r = _proventos.Inserir(Provento.Novo(ativoId, tipo, data, valorBruto, irrf) with { Classificacao = classificacao });
        Atualizar(ativoId);
        return r;
    }

    /// <summary>Corrige os campos da operação sem excluir e registrar de novo. irrf: null mantém o gravado.</summary>
    public Operacao EditarOperacao(long id, string tipo, string data, decimal qtde, decimal preco,
        decimal custos = 0m, decimal? irrf = null, bool? naoDayTrade = null, bool definirConta = false, long? contaId = null)
    {
        ExigirEscrita();
        var antiga = _ops.PorId(id) ?? throw new System.ArgumentException($"Operação {id} inexistente.", nameof(id));
        var alterada = antiga with { Tipo = tipo, Data = data, Quantidade = qtde, PrecoUnitario = preco, Custos = custos,
            Irrf = irrf ?? antiga.Irrf, NaoDayTrade = naoDayTrade ?? antiga.NaoDayTrade,
            ContaId = definirConta ? contaId : antiga.ContaId };
        _ops.Atualizar(alterada);
        // O lançamento do dinheiro amarrado acompanha a edição.
        var ticker = _ativos.Obter(antiga.AtivoId)?.Ticker ?? "";
        // The tied cash entry is updated with the new date, amount and account. It receives both
        // the old and the new description, so the service can find and rewrite the text built for
        // the previous values.
        _perna.AtualizarPernaDaOperacao(id, data, PernaDoDinheiroService.ValorDaPerna(tipo, qtde, preco, custos, alterada.Irrf), alterada.ContaId,
            PernaDoDinheiroService.DescricaoDaPerna(antiga.Tipo, antiga.Quantidade, ticker, antiga.PrecoUnitario),
            PernaDoDinheiroService.DescricaoDaPerna(tipo, qtde, ticker, preco));
        Atualizar(antiga.AtivoId);
        return alterada;
    }

    /// <summary>Exclui a operação e o lançamento do dinheiro amarrado a ela.</summary>
    public void ExcluirOperacao(long id)
    {
        // Deletes the tied cash entry before the operation, while the link between them is still
        // in the base.
        ExigirEscrita();
        var op0 = _ops.PorId(id) ?? throw new System.ArgumentException($"Operação {id} inexistente.", nameof(id));
        _perna.ApagarPernaDaOperacao(id);
        _ops.Excluir(id);
        Atualizar(op0.AtivoId);
    }
    /// <summary>Id da operação em edição (null = nova).</summary>
    public long? EditandoOperacaoId { get; private set; }

    /// <summary>
    /// An unreadable date falls back to (9999, 12), the latest possible month, so the recalculation
    /// from it covers the least.
    /// </summary>
    private static (int Y, int M) CompetenciaDe(string iso) =>
        System.DateTime.TryParse(iso, out var d) ? (d.Year, d.Month) : (9999, 12);

    /// <summary>Carrega os campos do formulário com a operação escolhida e aciona o modo de edição.</summary>
    public void EditarOperacaoPelaTela(long id)
    {
        var o = _ops.PorId(id);
        if (o is null) { Resultado = $"Operação {id} não existe mais."; NotificarEdicao(); return; }
        EditandoOperacaoId = id; _tipoEmEdicao = o.Tipo;
        NovoTicker = _ativos.Obter(o.AtivoId)?.Ticker ?? NovoTicker;
        NovaData = BRABELIX.Vocabulario.DataDoDominio.ParaTela(o.Data);
        // The quantity is written with up to 28 decimals and no grouping, so a fractional foreign
        // quantity is shown in full and, when untouched, matches _abertoNaEdicao on save.
        NovaQtde = o.Quantidade.ToString("0.############################", BrEntrada); NovoPreco = BRABELIX.Data.Domain.DinheiroDigitado.FormaDoPreco(o.PrecoUnitario);
        NovosCustos = o.Custos == 0m ? "" : BRABELIX.Data.Domain.DinheiroDigitado.FormaDoPreco(o.Custos);
        NovaIrrf = o.Irrf == 0m ? "" : BRABELIX.Data.Domain.DinheiroDigitado.FormaDoPreco(o.Irrf);
        _abertoNaEdicao = (NovaQtde, NovoPreco, NovosCustos, NovaIrrf);
        NaoFoiDayTrade = o.NaoDayTrade;
        // Finds the operation's account in the loaded list and adds 1 for the "no account" slot.
        // An account not in the list makes FirstOrDefault return a tuple with a null account, so
        // the index falls to 0.
        ContaDaOperacaoEscolhida = o.ContaId is { } cid && ContasDaOperacao.Select((x, i) => (x, i)).FirstOrDefault(y => y.x.Id == cid) is { x: not null } achada ? achada.i + 1 : 0;
        Resultado = $"Editando a {o.Tipo} #{id} — ajuste os campos e clique «Gravar a edição». O ticker não muda por aqui.";
        NotificarEdicao();
    }

    /// <summary>Sai do modo de edição sem gravar nada.</summary>
    public RelayCommand CancelarEdicaoCommand => _cmdCancelarEdicaoCommand ??= new RelayCommand(() =>
    { EditandoOperacaoId = null; _tipoEmEdicao = ""; NovaQtde = ""; NovoPreco = ""; NovosCustos = ""; NovaIrrf = ""; NaoFoiDayTrade = false; ContaDaOperacaoEscolhida = _contaPadrao;
      Resultado = "Edição cancelada — nada mudou."; NotificarEdicao(); });

    /// <summary>
    /// Grava a edição do formulário sobre a operação escolhida e refaz a apuração a partir da competência
    /// mais antiga entre a data antiga e a nova.
    /// </summary>
    public RelayCommand SalvarEdicaoCommand => _cmdSalvarEdicaoCommand ??= new RelayCommand(() =>
    {
        try
        {
            // Does nothing when no edit is active.
            if (EditandoOperacaoId is not { } id) return;
            var op = _ops.PorId(id);
            if (op is null) { Resultado = $"Operação {id} não existe mais."; return; }
            var iso = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(NovaData);
            if (iso is null || !BRABELIX.Data.Domain.DataCalendario.EhValida(iso) || !System.DateTime.TryParse(iso, out var dataEdicao))
            { Resultado = "Data inválida: «" + NovaData + "». Use o formato dd/mm/aaaa, com o ano entre 1900 e 2100."; return; }
            // O campo que o operador não mexeu mantém o valor gravado, sem passar de novo pela leitura.
            var quantidadeMudou = NovaQtde != _abertoNaEdicao.Qtde;
            var qLida = quantidadeMudou ? BRABELIX.Data.Domain.DinheiroDigitado.LerPreco(NovaQtde) : default;
            if (quantidadeMudou && (!qLida.EhOk || qLida.Valor <= 0))
            { Resultado = qLida.Mensagem ?? "Quantidade inválida: «" + NovaQtde + "»."; return; }
            var qtdeEd = quantidadeMudou ? qLida.Valor : op.Quantidade;
            // Fractional quantities are accepted only while the chosen account is foreign.
            if (quantidadeMudou && qtdeEd != decimal.Truncate(qtdeEd) && !ContaEscolhidaEhExterior)
            { Resultado = $"«{NovaQtde}» tem fração: numa conta em reais a quantidade é a da B3, em ações inteiras."; return; }
            var precoMudou = NovoPreco != _abertoNaEdicao.Preco;
            var pLida = precoMudou ? BRABELIX.Data.Domain.DinheiroDigitado.LerPreco(NovoPreco) : default;
            if (precoMudou && (!pLida.EhOk || pLida.Valor <= 0))
            { Resultado = pLida.Mensagem ?? "Preço inválido: «" + NovoPreco + "»."; return; }
            var precoEd = precoMudou ? pLida.Valor : op.PrecoUnitario;
            // Unchanged costs keep the stored value, costs changed to blank become 0, and any
            // other change is parsed.
            var custos = NovosCustos == _abertoNaEdicao.Custos ? op.Custos : 0m;
            if (NovosCustos != _abertoNaEdicao.Custos && !string.IsNullOrWhiteSpace(NovosCustos))
            {
                var lc = BRABELIX.Data.Domain.DinheiroDigitado.LerPreco(NovosCustos);
                if (!lc.EhOk || lc.Valor < 0) { Resultado = lc.Mensagem ?? "Custos inválidos: «" + NovosCustos + "»."; return; }
                custos = lc.Valor;
            }
            // irrf stays null unless a new non-blank value is typed, and a null irrf keeps the
            // stored IRRF inside EditarOperacao.
            decimal? irrf = null;
            if (NovaIrrf != _abertoNaEdicao.Irrf && !string.IsNullOrWhiteSpace(NovaIrrf))
            {
                var lIrrf = BRABELIX.Data.Domain.DinheiroDigitado.LerPreco(NovaIrrf);
                if (!lIrrf.EhOk || lIrrf.Valor < 0) { Resultado = "IRRF inválido: " + (lIrrf.Mensagem ?? $"«{NovaIrrf}»."); return; }
                irrf = lIrrf.Valor;
            }
            var isoEdicao = dataEdicao.ToString("yyyy-MM-dd");
            // As duas competências que a edição pode mudar: a antiga e a nova; refaz-se a partir da mais antiga.
            var competenciaAntiga = CompetenciaDe(op.Data);
            var competenciaNova = CompetenciaDe(isoEdicao);
            // Tuples compare year first, then month, so (ano, 3) against (ano − 1, 11) starts the
            // recalculation from the latter.
            var edFrom = competenciaAntiga.CompareTo(competenciaNova) > 0 ? competenciaNova : competenciaAntiga;
            var marca = NaoFoiDayTrade;
            var contaEd = ContaDaOperacaoId;
            // A posição é a de cada dono: a do dono antigo e a do novo têm de continuar sustentadas.
            var lastroAntes = AlgumaVendaSemLastro(op.AtivoId, PessoaDaConta(op.ContaId)) || AlgumaVendaSemLastro(op.AtivoId, PessoaDaConta(contaEd));
            if (!Atomico.ExecutarSe(_conn, "editar_operacao", () =>
                {
                    EditarOperacao(id, _tipoEmEdicao, isoEdicao, qtdeEd, precoEd, custos, irrf, naoDayTrade: marca, definirConta: true, contaId: contaEd);
                    // Reads as lastroAntes OR (neither owner has an unsupported sale): problems
                    // that existed before the edit do not block it.
                    return lastroAntes || !AlgumaVendaSemLastro(op.AtivoId, PessoaDaConta(op.ContaId)) && !AlgumaVendaSemLastro(op.AtivoId, PessoaDaConta(contaEd));
                }))
            { Atualizar(op.AtivoId); Resultado = "Nada foi alterado: com esta edição, uma venda deste ativo ficaria sem a compra que a sustenta (a quantidade, a data ou a conta mudaria a posição). Ajuste primeiro a venda, ou confira os números."; return; }
            // The form leaves edit mode only after the write was accepted; a rejected edit keeps
            // the typed values for another try.
            EditandoOperacaoId = null; _tipoEmEdicao = ""; ContaDaOperacaoEscolhida = _contaPadrao; NovaQtde = ""; NovoPreco = ""; NovosCustos = ""; NovaIrrf = ""; NaoFoiDayTrade = false;
            var aviso = _recalculo.AposMudanca(edFrom.Y, edFrom.M);
            var avisoMarca = marca == op.NaoDayTrade ? ""
                : marca ? " Marcada: não foi day trade — ela sai do casamento do dia e é apurada como operação comum."
                : " A marca «não foi day trade» saiu: a operação volta ao casamento do dia.";
            // The ownership warning is added only when the account changed.
            Resultado = $"Operação #{id} editada.{avisoMarca}" + (aviso is null ? "" : " " + aviso) + (contaEd == op.ContaId ? "" : VozDoDono(contaEd));
        }
        catch (System.Exception e) { Resultado = BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        finally { NotificarEdicao(); }
    });

    /// <summary>1º clique pede confirmação (mostra a linha a ser removida), 2º clique exclui. Id negativo é evento.</summary>
    public void PedirExclusaoPelaTela(long id)
    {
        // A click on a different id restarts the two-step confirmation for that id; only a second
        // click on the same id deletes.
        if (_exclusaoPendente != id)
        {
            _exclusaoPendente = id;
            // Negative ids are events, so no operation lookup is made, and the question asks about
            // an event.
            var op = id > 0 ? _ops.PorId(id) : null;
            Resultado = (op is null
                ? "Excluir este evento do ativo?"
                : $"Excluir a operação #{id} ({op.Tipo} de {op.Quantidade.ToString("N0", BrEntrada)} em {BRABELIX.Vocabulario.DataDoDominio.ParaTela(op.Data)})?")
                + " A posição, o preço médio e a apuração do mês são refeitos. Clique em «Excluir» de novo nesta linha para confirmar.";
            NotificarEdicao(); return;
        }
        _exclusaoPendente = null;
        // Events travel as negative ids from LinhasDoAtivo, so the sign is flipped back before the
        // event is looked up.
        if (id < 0) { ExcluirEventoPelaTela(-id); return; }
        ExcluirOperacaoPelaTela(id);
    }
    private long? _exclusaoPendente;

    /// <summary>
    /// Exclui a operação escolhida pela tela. A exclusão que deixaria uma venda sem a compra que a sustenta
    /// é desfeita na mesma hora.
    /// </summary>
    public void ExcluirOperacaoPelaTela(long id)
    {
        var lastroAntes = false;
        Operacao op = null;
        long? pessoa = null;
        string vendaSemLastro = null;
        try
        {
            op = _ops.PorId(id);
            // A vanished operation also leaves edit mode when it was the one being edited.
            if (op is null) { Resultado = $"Operação {id} não existe mais."; SairDaEdicaoDe(id); return; }
            // Operations created by a forward contract settlement are not deleted here; the user
            // is sent to the contract screen instead.
            if (TermoDaOperacao(id)) { Resultado = $"Nada foi excluído: a operação #{id} veio da liquidação de um contrato a termo. Apague o contrato em {BRABELIX.App.Services.MenuPrincipal.CaminhoDe("tela.termo")}, que ela sai junto."; return; }
            var (ano, mes) = CompetenciaDe(op.Data);
            pessoa = PessoaDaConta(op.ContaId);
            lastroAntes = AlgumaVendaSemLastro(op.AtivoId, pessoa);
            vendaSemLastro = null;
            // Same before-and-after check as for events. If ExcluirOperacao fails midway, the
            // exception reaches the catch below.
            if (!Atomico.ExecutarSe(_conn, "excluir_operacao", () =>
                {
                    ExcluirOperacao(id);
                    if (lastroAntes || !AlgumaVendaSemLastro(op.AtivoId, pessoa)) return true;
                    vendaSemLastro = PrimeiraVendaSemLastro(op.AtivoId, pessoa);
                    return false;
                }))
            { Atualizar(op.AtivoId); Resultado = "Nada foi excluído: " + (vendaSemLastro ?? "uma venda deste ativo") + " ficaria sem a compra que a sustenta. Exclua ou ajuste primeiro essa venda."; return; }
            // Leaves edit mode only after a successful delete, so a rejected delete keeps the form
            // as it was.
            SairDaEdicaoDe(id);
            var aviso = _recalculo.AposMudanca(ano, mes);
            Resultado = $"Operação #{id} ({op.Tipo} de {BRABELIX.Vocabulario.DataDoDominio.ParaTela(op.Data)}) excluída."
                      + (aviso is null ? " A posição e a apuração desta tela já foram refeitas sem ela." : " " + aviso);
        }
        catch (System.Exception e) { Resultado = BRABELIX.App.Services.MensagemDeErroDaBase.Para(e, "gravação"); }
        finally { NotificarEdicao(); }
    }

    /// <summary>Sai da edição se ela é da linha apagada.</summary>
    private void SairDaEdicaoDe(long id)
    {
        if (EditandoOperacaoId != id) return;
        EditandoOperacaoId = null; _tipoEmEdicao = ""; NovaQtde = ""; NovoPreco = ""; NovosCustos = ""; NovaIrrf = ""; NaoFoiDayTrade = false;
        ContaDaOperacaoEscolhida = _contaPadrao;
    }

    /// <summary>A operação veio da liquidação de um contrato a termo?</summary>
    private bool TermoDaOperacao(long id)
    {
        // A SqliteException is read as "not from a contract", so the delete proceeds.
        try { return _conn.ExecuteScalar<long>("SELECT COUNT(*) FROM termo_contrato WHERE operacao_id=@id", new { id }) > 0; }
        catch (SqliteException) { return false; }
    }

    /// <summary>A primeira venda (pela data) que fica sem o lastro de compra — para a mensagem, que a nomeia.</summary>
    private string PrimeiraVendaSemLastro(long ativoId, long? pessoaId)
    {
        // Walks sales by date, then id, and checks the position on each sale's date, overall and
        // for the holder. The first date that throws a DomainException is named in the message.
        foreach (var o in _ops.AteCorte(ativoId, "9999-12-31").Where(o => o.Tipo == "venda").OrderBy(o => o.Data, System.StringComparer.Ordinal).ThenBy(o => o.Id))
            foreach (var pid in pessoaId is null ? new long?[] { null } : new long?[] { null, pessoaId })
            {
                try { _posicao.Posicao(ativoId, o.Data, pid); }
                catch (BRABELIX.Data.Domain.DomainException) { return "a venda de " + BRABELIX.Vocabulario.DataDoDominio.ParaTela(o.Data); }
            }
        return null;
    }

    private void NotificarEdicao()
    {
        // "EmEdicaoDeOperacao" is raised by string because no member of that name is declared in
        // this class.
        foreach (var p in new[] { nameof(Resultado), nameof(TemResultado), nameof(EditandoOperacaoId), "EmEdicaoDeOperacao", nameof(NaoFoiDayTrade) }) OnPropertyChanged(p);
    }
}
