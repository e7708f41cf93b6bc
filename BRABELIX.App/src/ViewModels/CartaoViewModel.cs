/*
 * Backs the credit card screen: the constructor wires an embedded statement editor and a line
 * view, then Recarregar reads the account and, for a card, pulls the bill figures, the drawn card,
 * the institution check, the paying accounts, upcoming instalment months, the billing cycles and
 * the full card statement through services that share one SqliteConnection. The statement lines
 * and lookups are cached in fields, and MostrarLinhas filters them into Tronco, either for the
 * chosen cycle or for the whole history up to today. The many formatted properties only read those
 * cached values, so Notificar must raise them after each reload. The commands step between cycles,
 * pay the closed bill with a transfer, join loose bill payments and undo joined transfers, and
 * each reports through ResultadoPagamento.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Cartão de crédito: os números da fatura no topo e o extrato do cartão abaixo.</summary>
public sealed class CartaoViewModel : ViewModelBase, IOfereceSelecao
{
    // Data de pagamento anterior à primeira compra do cartão: pergunta uma vez
    // pela data digitada antes de gravar.
    private string? _dataAntigaConfirmada;
    private readonly ExtratoService _extrato;
    private readonly FaturaCartaoService _fatura;
    private readonly ContaRepository _contas;
    private readonly CategoriaRepository _categorias;
    private readonly long _contaId;
    private readonly string _hoje;
    private readonly LancamentoRepository _lanc;
    /// <summary>
    /// Kept for direct Dapper queries and for the services this class creates per call
    /// (FaturaDaInstituicao, TransferenciaRepository, ConciliacaoDoOpenFinance).
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly LancamentoParteRepository _partes;
    /// <summary>
    /// Each command is built on first access and then reused; none has a CanExecute, so each
    /// command body checks its own conditions.
    /// </summary>
    private RelayCommand? _cmdFaturaAnterior, _cmdFaturaSeguinte, _cmdUnirSoltos, _cmdPagar;
    private bool _todoOHistorico;
    public TroncoDoExtratoVM Tronco { get; }
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda
        => [Tronco];
    /// <summary>
    /// Count of future instalments from the last reload; only ProximasFaturasFmt uses it.
    /// </summary>
    private int _parcelasFuturasN;

    public ExtratoViewModel Lancamentos { get; }
    /// <summary>Todas as faturas do cartão, da antiga à corrente.</summary>
    public IReadOnlyList<FaturaDoCiclo> Faturas { get; private set; } = Array.Empty<FaturaDoCiclo>();
    /// <summary>
    /// Position in Faturas of the cycle on screen; -1 means none, which makes FaturaEscolhida null
    /// and MostrarLinhas fall back to the whole history up to today.
    /// </summary>
    private int _indiceDaFatura = -1;
    /// <summary>O nome da conta cartão para o cabeçalho da tela.</summary>
    public string NomeDaConta { get; }
    /// <summary>O título da tela: "Cartão de crédito — " com o nome da conta, ou só "Cartão de crédito".</summary>
    public string Titulo
        => string.IsNullOrWhiteSpace(NomeDaConta)
            ? "Cartão de crédito"
            : "Cartão de crédito — " + NomeDaConta;
    /// <summary>A conta cartão fica "selecionada" como as demais contas.</summary>
    public ItemSelecionado Selecionado => new("conta", _contaId, NomeDaConta);

    /// <summary>
    /// Null until a reload finds a card account; a later reload that hits a blocked account leaves
    /// this and Limite at their previous values.
    /// </summary>
    public TresNumerosCartao? Numeros { get; private set; }
    public decimal? Limite { get; private set; }
    public bool Bloqueado { get; private set; }
    public string? Motivo { get; private set; }

    /// <summary>
    /// Builds the embedded statement editor for the calendar year of hojeIso, wires it to Tronco in
    /// both directions, and runs the first Recarregar once every service field is set.
    /// </summary>
    public CartaoViewModel(SqliteConnection conn, long contaId, string hojeIso)
    {
        _extrato = new ExtratoService(conn);
        _fatura = new FaturaCartaoService(conn);
        _contas = new ContaRepository(conn);
        _categorias = new CategoriaRepository(conn);
        _contaId = contaId;
        _lanc = new LancamentoRepository(conn); _conn = conn; _partes = new LancamentoParteRepository(conn);
        _hoje = hojeIso;
        // The year is the first four characters of hojeIso, or "2000" when the string is shorter;
        // a today value starting with year Y gives Lancamentos the range Y-01-01 to Y-12-31.
        var ano = hojeIso.Length >= 4 ? hojeIso[..4] : "2000";
        Lancamentos = new ExtratoViewModel(conn, contaId,
            desde: $"{ano}-01-01", ate: $"{ano}-12-31", hojeIso);
        // Edit, delete and start-insert on a line go to the statement editor; the unjoin action
        // comes back to DesunirPelaTela on this class.
        Tronco = new TroncoDoExtratoVM("cartao")
        {
            AoEditar = id => Lancamentos.EditarLancamentoPelaTela(id),
            AoExcluir = id => Lancamentos.ExcluirPelaTela(id),
            AoComecarInclusao = () => Lancamentos.ComecarInclusaoNaLinha(),
            MostraParcelasNaLinha = true,
            AoDesunir = id => DesunirPelaTela(id),
            RotuloDoDesunir = "desunir",
        };
        // The link goes both ways: Tronco edits lines through Lancamentos, and Lancamentos mirrors
        // its changes into Tronco.
        Tronco.EditorDaLinha = Lancamentos;
        Lancamentos.TroncoEspelho = Tronco;
        // Any reload of the statement editor, for example after an edit or a transfer it recorded,
        // rebuilds this whole screen as well.
        Lancamentos.Recarregou += Recarregar;
        PropertyChanged += (_, e) =>
        {
            // Whenever PodeEscreverAgora changes, this class passes its Guard to the statement
            // editor, so both follow the same Guard.
            if (e.PropertyName == nameof(PodeEscreverAgora)) Lancamentos.Guarda = Guarda;
        };
        // Read once here; a missing account leaves an empty name, and Titulo then drops the
        // suffix.
        NomeDaConta = _contas.Obter(contaId)?.Nome ?? "";
        Recarregar();
    }

    /// <summary>
    /// Refreshes everything from the base. The order matters: Numeros comes before the payment
    /// defaults and the statement start date, Faturas before the initial balance note, and the
    /// cached lines, names and instalment numbers before MostrarLinhas, which reads them.
    /// </summary>
    public void Recarregar()
    {
        var c = _contas.Obter(_contaId);
        // A missing account or one whose Tipo is not "cartao" blocks the screen; the return skips
        // every refresh below.
        if (c is null || c.Tipo != "cartao")
        {
            Bloqueado = true;
            Motivo = c is null
                ? "Conta não encontrada."
                : $"«{c.Nome}» é {c.Tipo}, não cartão — fatura é conceito de cartão. "
                  + "Selecione um cartão (ou use o Extrato para esta conta).";
            Notificar();
            return;
        }
        Bloqueado = false; Motivo = null;
        LerPagamentosSoltos();
        Limite = c.Limite;
        Numeros = _fatura.TresNumeros(_contaId, _hoje);
        Desenho = _fatura.Desenho(_contaId, _hoje);
        // An SqliteException here leaves Marca null, and the card keeps its calculated days.
        try { Marca = LogosDasInstituicoes.Ler(_conn).DaConta(_contaId); }
        catch (SqliteException) { Marca = null; } // schema antigo: sem logo, dias calculados
        DaInstituicao = new FaturaDaInstituicao(_conn).UltimaFechada(_contaId, _hoje);
        QuitacaoDaInstituicao = new FaturaDaInstituicao(_conn).UltimaQuitacao(_contaId);
        // A conta que paga a fatura: a escolhida antes, senão a sugerida, senão a primeira da lista.
        var pagadoraAntes = ContaPagadora?.Id;
        ContasPagadoras.Clear();
        foreach (var p in ContasQuePodemPagar(c))
            ContasPagadoras.Add(new ContaPagadoraVM(p.Id, p.Nome));
        var sugerida = SugerirPagadora(_conn, _contaId,
            ContasPagadoras.Select(p => p.Id).ToList());
        ContaPagadora = ContasPagadoras.FirstOrDefault(x => x.Id == pagadoraAntes)
            ?? ContasPagadoras.FirstOrDefault(x => x.Id == sugerida)
            ?? ContasPagadoras.FirstOrDefault();
        var nums = Numeros;
        // Only a positive amount due replaces the typed value; with nothing due, whatever the user
        // typed stays.
        if (nums is not null && nums.APagarAgora > 0)
            ValorPagamento = nums.APagarAgora.ToString("N2", Br);
        // Today is filled in only when the field is empty, so a date the user typed survives
        // reloads.
        if (string.IsNullOrWhiteSpace(DataPagamento)) DataPagamento = DataDoDominio.ParaTela(_hoje);
        // Parcelas já compradas, agrupadas por mês de vencimento.
        ProximasFaturas.Clear();
        // c2 is sliced as an ISO date: characters 5 to 7 and 0 to 4 give the "MM/yyyy" label, so
        // c2 needs at least seven characters.
        foreach (var (c2, total, n) in _lanc.ProximasFaturas(_hoje, _contaId))
            ProximasFaturas.Add(new ProximaFaturaVM(
                $"{c2[5..7]}/{c2[..4]}", total.ToString("N2", Br), n));
        _parcelasFuturasN = _lanc.ParcelasFuturas(_hoje, _contaId).Count;
        // A fatura escolhida é lembrada pelo fechamento; se ela sumiu da lista, volta à fatura padrão.
        var antes = FaturaEscolhida?.FechamentoIso;
        Faturas = _fatura.Faturas(_contaId, _hoje);
        // The cycle is found again by its closing date; when no cycle has that date any more,
        // IndicePadrao picks one.
        var recuperada = antes is null ? -1
            : Faturas.ToList().FindIndex(f => f.FechamentoIso == antes);
        _indiceDaFatura = recuperada >= 0 ? recuperada : IndicePadrao(Faturas);
        // O extrato começa na primeira compra do cartão.
        var de = _lanc.PrimeiraData(_contaId) ?? Numeros.InicioDaDividaIso ?? Numeros.Fechada.InicioIso;
        // The open upper bound also loads entries dated after today; MostrarLinhas decides which
        // of them to show.
        _linhasDoCartao = _extrato.Extrato(_contaId, de, "9999-12-31");
        _catNomes = _categorias.Listar().ToDictionary(k => k.Id, k => k.Nome);
        _divididos = _partes.DaConta(_contaId);
        _parcelas = NumerarParcelas(_linhasDoCartao);
        // Runs after Faturas is replaced, because the note looks up the cycle that holds the first
        // balance entry.
        SaldoInicialTxt = MontarSaldoInicial();
        MostrarLinhas();
        Notificar();
    }

    private IReadOnlyList<LinhaExtrato> _linhasDoCartao = Array.Empty<LinhaExtrato>();

    // «n/N» of each instalment of a purchase, by entry id.
    private IReadOnlyDictionary<long, string> _parcelas = new Dictionary<long, string>();

    /// <summary>
    /// Null for entries that are not instalments or whose purchase has no number.
    /// </summary>
    private string? ParcelaDe(LinhaExtrato x) => _parcelas.TryGetValue(x.Lancamento.Id, out var p) ? p : null;

    /// <summary>
    /// Numbers the instalments of each purchase by date (then id): the n-th of the purchase's
    /// N instalments reads «n/N». A base without the purchase table numbers nothing.
    /// </summary>
    private IReadOnlyDictionary<long, string> NumerarParcelas(IReadOnlyList<LinhaExtrato> linhas)
    {
        Dictionary<long, int> totais;
        try
        {
            // Maps each instalment purchase of this account to its declared total; an
            // SqliteException here returns an empty map.
            totais = _conn.Query<(long Id, long Total)>("SELECT id, parcelas_total FROM compra_parcelada WHERE conta_id=@c", new { c = _contaId })
                .ToDictionary(t => t.Id, t => (int)t.Total);
        }
        catch (SqliteException) { return new Dictionary<long, string>(); }
        var numeros = new Dictionary<long, string>();
        foreach (var g in linhas.Where(x => x.Lancamento.CompraParceladaId is not null).GroupBy(x => x.Lancamento.CompraParceladaId!.Value))
        {
            var n = 0;
            // Without a row for the purchase, the total is the number of its lines in the list:
            // three lines of a purchase with parcelas_total 10 read 1/10, 2/10, 3/10, while
            // without the row they read 1/3, 2/3, 3/3.
            var total = totais.TryGetValue(g.Key, out var t) ? t : g.Count();
            // Ordinal order of ISO date strings is date order; entries on the same day follow
            // their id.
            foreach (var x in g.OrderBy(x => x.Lancamento.Data, StringComparer.Ordinal).ThenBy(x => x.Lancamento.Id))
                numeros[x.Lancamento.Id] = $"{++n}/{total}";
        }
        return numeros;
    }
    private Dictionary<long, string> _catNomes = new();
    private IReadOnlyDictionary<long, IReadOnlyList<ParteDoLancamento>> _divididos = new Dictionary<long, IReadOnlyList<ParteDoLancamento>>();

    /// <summary>
    /// Null whenever the index is -1 or past the end, for example after Faturas shrinks.
    /// </summary>
    public FaturaDoCiclo? FaturaEscolhida =>
        _indiceDaFatura >= 0 && _indiceDaFatura < Faturas.Count ? Faturas[_indiceDaFatura] : null;

    /// <summary>A fechada mais recente que ainda deve; senão a aberta, se tem compras ou não há fechada;
    /// senão a última fechada.</summary>
    private static int IndicePadrao(IReadOnlyList<FaturaDoCiclo> faturas)
    {
        // Worked case: for [fechada with nothing owed, fechada with nothing owed, aberta with
        // Compras 0], nothing is still owed, the open cycle has no purchases and a closed one
        // exists, so index 1 is returned. An empty list gives Count - 1, that is -1, so no cycle
        // is chosen.
        var lista = faturas.ToList();
        var ultimaFechada = lista.FindLastIndex(f => f.Situacao != "aberta");
        // Any Situacao other than "aberta" counts as closed; the last closed cycle with EmAberto
        // above zero wins over everything else.
        var aindaDevida = lista.FindLastIndex(f => f.Situacao != "aberta" && f.EmAberto > 0);
        if (aindaDevida >= 0) return aindaDevida;
        var corrente = lista.FindIndex(f => f.Situacao == "aberta");
        if (corrente >= 0 && (lista[corrente].Compras != 0 || ultimaFechada < 0)) return corrente;
        return ultimaFechada >= 0 ? ultimaFechada : lista.Count - 1;
    }

    /// <summary>
    /// The checks run in order: a closed cycle without purchases, then a negative purchase total (a
    /// credit, shown as a positive amount), then a closed cycle still owed whose due date is before
    /// today (overdue), then the plain line. Month names come from the pt-BR culture.
    /// </summary>
    public string FaturaEscolhidaFmt
    {
        get
        {
            var f = FaturaEscolhida;
            if (f is null) return "";
            var venc = DateTime.ParseExact(f.VencimentoIso, "yyyy-MM-dd", null);
            var compras = f.Compras > 0 ? "R$ " + f.Compras.ToString("N2", Br) : "sem compras";
            // The "em aberto" part appears only for a closed cycle that has received payments.
            var emAberto = f.Situacao == "fechada" && f.Pagamentos > 0
                ? " · em aberto R$ " + f.EmAberto.ToString("N2", Br) : "";
            if (f.Situacao == "fechada" && f.Compras == 0)
                return $"Fatura de {venc.ToString("MMMM", Br)}/{venc:yyyy} · vence {venc:dd/MM} · sem compras";
            if (f.Compras < 0)
                return $"Fatura de {venc.ToString("MMMM", Br)}/{venc:yyyy} · vence {venc:dd/MM}"
                    + $" · crédito de R$ {(-f.Compras).ToString("N2", Br)}";
            // Venceu e ainda deve: fatura vencida.
            if (f.Situacao == "fechada" && f.EmAberto > 0
                && string.CompareOrdinal(f.VencimentoIso, _hoje) < 0)
                return $"Fatura de {venc.ToString("MMMM", Br)}/{venc:yyyy} · venceu {venc:dd/MM} · vencida · {compras}{emAberto}";
            return $"Fatura de {venc.ToString("MMMM", Br)}/{venc:yyyy} · vence {venc:dd/MM} · {f.Situacao} · {compras}{emAberto}";
        }
    }

    /// <summary>Os dois dias que desenham a fatura: janela de compras e dia do fechamento.</summary>
    public string FaturaJanelaFmt
    {
        get
        {
            var f = FaturaEscolhida;
            if (f is null) return "";
            return $"Compras de {DataCurta(f.InicioIso)} a {DataCurta(f.FechamentoIso)}, o dia em que ela fecha";
        }
    }

    /// <summary>
    /// Reorders an ISO "yyyy-MM-dd" string into dd/MM/yyyy by slicing, so it needs all ten
    /// characters.
    /// </summary>
    private static string DataCurta(string iso) => $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}";

    /// <summary>
    /// Both stepping flags are false in whole-history mode; otherwise they keep the index between 0
    /// and Count - 1.
    /// </summary>
    public bool PodeVerFaturaAnterior => !TodoOHistorico && _indiceDaFatura > 0;
    public bool PodeVerFaturaSeguinte => !TodoOHistorico && _indiceDaFatura >= 0 && _indiceDaFatura < Faturas.Count - 1;
    public RelayCommand FaturaAnteriorCommand => _cmdFaturaAnterior ??= new(() =>
    {
        // The command has no CanExecute, so the same check guards the index here.
        if (!PodeVerFaturaAnterior) return;
        _indiceDaFatura--;
        MostrarLinhas();
        NotificarFatura();
    });
    public RelayCommand FaturaSeguinteCommand => _cmdFaturaSeguinte ??= new(() =>
    {
        if (!PodeVerFaturaSeguinte) return;
        _indiceDaFatura++;
        MostrarLinhas();
        NotificarFatura();
    });

    public bool TodoOHistorico
    {
        get => _todoOHistorico;
        // Only a real change redraws the lines and raises the cycle properties, since PorFatura
        // and the stepping flags depend on this value.
        set { if (SetProperty(ref _todoOHistorico, value)) { MostrarLinhas(); NotificarFatura(); } }
    }
    public bool PorFatura => !TodoOHistorico;

    /// <summary>
    /// Raises every property that depends on the chosen cycle or on the history mode.
    /// </summary>
    private void NotificarFatura()
    {
        foreach (var p in new[] { nameof(FaturaEscolhida), nameof(FaturaEscolhidaFmt), nameof(FaturaJanelaFmt),
            nameof(PodeVerFaturaAnterior), nameof(PodeVerFaturaSeguinte), nameof(PorFatura) })
            OnPropertyChanged(p);
    }

    /// <summary>Todo o histórico (ou sem fatura escolhida): as linhas até hoje; senão, as da fatura escolhida.</summary>
    private void MostrarLinhas()
    {
        var fatura = FaturaEscolhida;
        // Whole-history mode and "no cycle chosen" both show the running list, limited to entries
        // dated up to today.
        var comSaldo = _todoOHistorico || fatura is null;
        var linhas = comSaldo
            ? _linhasDoCartao.Where(x => string.CompareOrdinal(x.Lancamento.Data, _hoje) <= 0)
            : _linhasDoCartao.Where(x => fatura!.Contem(x.Lancamento.Data, x.Lancamento.DataFatura));
        // Locals hold the current dictionaries, so the lambda keeps using them even if the fields
        // are later given new dictionaries.
        var catNomes = _catNomes;
        var divididos = _divididos;
        Tronco.Recarregar(linhas.Select(x => new LinhaDoTronco(x, catNomes, divididos, ParcelaDe(x))));
    }

    public string SaldoInicialTxt { get; private set; } = "";

    /// <summary>
    /// True only when MontarSaldoInicial produced a note.
    /// </summary>
    public bool TemSaldoInicial => SaldoInicialTxt.Length > 0;

    /// <summary>A nota do saldo inicial do cartão: data, valor, a fatura em que cai e quantos acertos a mais existem.</summary>
    private string MontarSaldoInicial()
    {
        List<(string data, string valor, string dataFatura)> lancs;
        try
        {
            // Reads this account's entries in one category code, passed through
            // DataCalendario.SqlLente and sorted by date and id; an SqliteException means no note.
            lancs = _conn.Query<(string, string, string)>(
                "SELECT l.data, l.valor, l.data_fatura FROM lancamento l JOIN categoria k ON k.id = l.categoria_id "
                + "WHERE l.conta_id=@c AND k.codigo=@cod AND " + DataCalendario.SqlLente("l.data") + " ORDER BY l.data, l.id",
                new { c = _contaId, cod = "V2-11-05-02" }).ToList();
        }
        catch (SqliteException)
        { return ""; }
        // Valor zero não conta como saldo inicial.
        lancs = lancs.Where(l => decimal.TryParse(l.valor, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v) && v != 0).ToList();
        if (lancs.Count == 0) return "";
        // The earliest remaining entry is the one reported; the rest are only counted.
        var (data, valor, dataFatura) = lancs[0];
        var fatura = Faturas.FirstOrDefault(f => f.Contem(data, dataFatura));
        // When no cycle holds that entry, the note has no "na fatura de" part.
        var naFatura = fatura is null ? ""
            : ", na fatura de " + DateTime.ParseExact(fatura.VencimentoIso, "yyyy-MM-dd", null).ToString("MMMM", Br)
              + "/" + fatura.VencimentoIso[..4];
        // With three entries the note adds Plural.De for the remaining two.
        var outros = lancs.Count > 1
            ? " · mais " + Plural.De(lancs.Count - 1, "acerto", "acertos") + " de saldo com a instituição" : "";
        return $"Saldo inicial em {DataCurta(data)}: R$ "
            + decimal.Parse(valor, System.Globalization.CultureInfo.InvariantCulture).ToString("N2", Br)
            + naFatura + outros + ". "
            + "Ele conta no saldo do cartão; «Ver todas as compras» mostra a linha.";
    }

    // — Cartão ——————————————————————————————————————————————

    private bool Tem => Numeros is { TemMovimento: true };
    /// <summary>
    /// Tem needs Numeros to exist with movement; without it the amounts show a dash.
    /// </summary>
    public string SaldoFmt => Tem ? Numeros.SaldoConta.ToString("N2", Br) : "—";
    /// <summary>
    /// A positive SaldoConta means the card holds money in the user's favour; zero or negative is
    /// debt.
    /// </summary>
    public string SaldoRotuloTxt => Tem && Numeros.SaldoConta > 0
        ? "saldo a seu favor, pago a mais: " : "saldo, tudo que se deve: ";
    public string FaturaFechadaFmt => Tem ? Numeros.Fechada.EmAberto.ToString("N2", Br) : "—";
    public string EmFormacaoFmt => Tem ? Numeros.EmFormacao.ToString("N2", Br) : "—";
    /// <summary>
    /// The closing and due dates are shown whenever Numeros exists, even without movement, always
    /// as dd/MM/yyyy in the invariant culture.
    /// </summary>
    public string FechamentoFmt => Numeros is null ? "—" : DateTime.ParseExact(Numeros.Fechada.FechamentoIso, "yyyy-MM-dd", null).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    public string VencimentoFmt => Numeros is null ? "—" : DateTime.ParseExact(Numeros.Fechada.VencimentoIso, "yyyy-MM-dd", null).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    public bool TemAnteriores => Tem && Numeros.AnterioresEmAberto > 0;

    /// <summary>
    /// The date of the oldest debt shows a dash when Numeros has no InicioDaDividaIso.
    /// </summary>
    public string AnterioresFmt => TemAnteriores
        ? $"+ {Numeros.AnterioresEmAberto.ToString("N2", Br)} de faturas anteriores em aberto (desde {DataDaDivida})" : "";
    private string DataDaDivida
    {
        get { var iso = Numeros?.InicioDaDividaIso; return iso is null ? "—" : DateTime.ParseExact(iso, "yyyy-MM-dd", null).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture); }
    }

    public ConferenciaDaFatura? DaInstituicao { get; private set; }
    public FaturaDaInstituicao.QuitacaoDaFatura? QuitacaoDaInstituicao { get; private set; }
    /// <summary>
    /// DaInstituicao is null when FaturaDaInstituicao has no last closed bill for this card.
    /// </summary>
    public bool TemConferenciaDaInstituicao => DaInstituicao is not null;
    public string ConferenciaDaInstituicaoFmt
    {
        get
        {
            if (DaInstituicao is not { } d) return "";
            var linha = $"Na instituição (fechou {DiaMesCurto(d.FechamentoIso)}, vence {DiaMesCurto(d.VencimentoIso)}): " +
                $"{d.TotalDaInstituicao.ToString("N2", Br)} · no BRABELIX: {d.NoBrabelix.ToString("N2", Br)} em {d.Linhas} lançamentos";
            var q = QuitacaoDaInstituicao;
            // agosto holds the clause on the last bill settled at the institution, and is empty
            // when there is none.
            var agosto = q is null ? ""
                : q.Quitada
                    ? $" · a fatura que venceu {DiaMesCurto(q.VencimentoIso)} foi quitada na instituição ({q.Pagos.ToString("N2", Br)} pagos)"
                    : $" · da fatura que venceu {DiaMesCurto(q.VencimentoIso)}, a instituição registra " +
                      $"{q.Pagos.ToString("N2", Br)} pagos e faltam {q.Falta.ToString("N2", Br)}";
            // A positive difference, together with an earlier due date on an unsettled quitação,
            // is explained as the institution carrying that unpaid balance into this bill, not as
            // a purchase missing from the app.
            if (d.Diferenca > 0 && q is { Quitada: false } && string.CompareOrdinal(q.VencimentoIso, d.VencimentoIso) < 0)
                return $"{linha} · diferença de {d.Diferenca.ToString("N2", Br)}: a fatura que venceu {DiaMesCurto(q.VencimentoIso)} ficou com {q.Falta.ToString("N2", Br)} em aberto, e a instituição leva esse saldo, com os encargos, para esta fatura (não é compra que falta no BRABELIX)" + agosto;
            // Zero difference reads "confere"; otherwise the sign decides which side is short, and
            // the amount is shown without its sign.
            var dif = d.Diferenca == 0 ? $"{linha} · confere"
                : $"{linha} · diferença de {Math.Abs(d.Diferenca).ToString("N2", Br)} ({(d.Diferenca > 0 ? "falta no BRABELIX" : "a mais no BRABELIX")})";
            return $"{dif}{agosto}";
        }
    }

    /// <summary>A composição do saldo do cartão: anteriores, fechada, em formação e os pagamentos agendados.</summary>
    public string ConferenciaFmt
    {
        get
        {
            // Without movement there is nothing to break down.
            if (!Tem) return "";
            var n = Numeros!;
            // A negative em formação amount is written with a minus sign and a positive amount.
            var soma = $"= {n.AnterioresEmAberto.ToString("N2", Br)} anteriores + {n.Fechada.EmAberto.ToString("N2", Br)} fechada " + (n.EmFormacao < 0 ? "− " + (-n.EmFormacao).ToString("N2", Br) : "+ " + n.EmFormacao.ToString("N2", Br)) + " em formação";
            if (n.CreditoDaAbertaUsado > 0) soma += " + " + n.CreditoDaAbertaUsado.ToString("N2", Br) + " desse crédito, que já abateu a fatura fechada";
            // SaldoConta is negative while money is owed, so adding the parts explains the balance
            // when the sum is zero. Example: SaldoConta −500, fechada 300, em formação 200, others
            // 0 gives 0 and only the sum is shown; SaldoConta −550 leaves −50, shown as 50,00 in a
            // bill not yet open.
            var esperado = n.AnterioresEmAberto + n.Fechada.EmAberto + n.EmFormacao + n.CreditoDaAbertaUsado + n.PagamentoAgendadoContado;
            var diferenca = Math.Round(n.SaldoConta + esperado, 2);
            if (n.PagamentoAgendadoContado > 0)
                soma += " · " + n.PagamentoAgendadoContado.ToString("N2", Br) + " de pagamento agendado, que já conta na fatura e sai da conta na data dele";
            if (n.PagamentoAgendadoDepois > 0)
                soma += " · " + n.PagamentoAgendadoDepois.ToString("N2", Br) + $" de pagamento agendado para depois do vencimento, que abate a fatura só nessa data";
            if (diferenca == 0) return soma;
            // A positive remainder reads as credit when CreditoDosCiclos is above zero, otherwise
            // as overpayment.
            return soma + (diferenca > 0
                ? " · " + diferenca.ToString("N2", Br) + $" {(n.CreditoDosCiclos > 0 ? "de crédito a seu favor" : "de pagamento a mais")}"
                : " · " + (-diferenca).ToString("N2", Br) + " em fatura ainda não aberta");
        }
    }

    /// <summary>O cartão como o usuário o vê: dias, limite e faturas, já calculados.</summary>
    public CartaoDesenhado? Desenho { get; private set; }
    /// <summary>A marca da instituição do cartão; null em schema antigo.</summary>
    public MarcaDaInstituicao? Marca { get; private set; }
    /// <summary>
    /// A blocked screen draws no card even if an old Desenho remains from an earlier load.
    /// </summary>
    public bool TemDesenho => !Bloqueado && Desenho is not null;

    private static string Reais(decimal v) => "R$ " + v.ToString("N2", Br);
    /// <summary>
    /// Slices dd/MM out of an ISO date; unlike DiaMesCurto, it does not check the length.
    /// </summary>
    private static string DiaMes(string iso) => iso[8..10] + "/" + iso[5..7];

    public string DiasDoCartaoFmt => Desenho is null ? ""
        : $"fecha dia {Desenho.DiaFechamento} · vence dia {Desenho.DiaVencimento}";

    /// <summary>
    /// Cases are tried top to bottom: limit and movement show used, limit and percentage; limit
    /// alone shows a dash; movement without a limit asks for one; no drawing shows a dash; anything
    /// else asks for the limit.
    /// </summary>
    public string LimiteUsadoFmt => Desenho switch
    {
        { Limite: { } l } d when d.TemMovimento => $"{Reais(d.LimiteUsado)} de {Reais(l)} ({d.PercentualUsado}%)",
        { Limite: { } l } => "— de " + Reais(l),
        { TemMovimento: true } d => Reais(d.LimiteUsado) + " · informe o limite em Cadastros › Contas",
        null => "—",
        _ => "— · informe o limite em Cadastros › Contas",
    };

    /// <summary>
    /// Capped at 100, while LimiteEmAtencao and LimiteNoFim read the raw percentage.
    /// </summary>
    public double PercentualUsado => Math.Min(100, Desenho?.PercentualUsado ?? 0);
    /// <summary>
    /// Bands: above 70 up to 90 is attention, above 90 is the end; 70 or less sets neither.
    /// </summary>
    public bool LimiteEmAtencao => Desenho?.PercentualUsado is > 70 and <= 90;
    public bool LimiteNoFim => Desenho?.PercentualUsado is > 90;

    public string FaturaAbertaFmt => Desenho is null ? ""
        : $"Aberta: {(Desenho.Aberta.Compras > 0 ? Reais(Desenho.Aberta.Compras) : "sem compras")}{DepoisDoCredito(Desenho.Aberta.Compras, Desenho.AbertaAPagar)} · vence {DiaMes(Desenho.Aberta.VencimentoIso)}";

    /// <summary>
    /// The note appears only when there are purchases and less is owed than was bought. Example:
    /// compras 500 and aPagar 420 add "(a pagar R$ 420,00, depois do crédito)".
    /// </summary>
    private static string DepoisDoCredito(decimal compras, decimal aPagar)
        => compras > 0 && aPagar < compras ? " (a pagar " + Reais(aPagar) + ", depois do crédito)" : "";

    public string ProximaFaturaFmt => Desenho is null ? ""
        : $"Próxima: {(Desenho.Proxima.Compras > 0 ? Reais(Desenho.Proxima.Compras) : "sem compras")}{DepoisDoCredito(Desenho.Proxima.Compras, Desenho.ProximaAPagar)} · vence {DiaMes(Desenho.Proxima.VencimentoIso)}";

    public string QuantoDevoRotuloTxt => Tem && Numeros.SaldoConta > 0
        ? "A SEU FAVOR HOJE · pago a mais" : "TUDO O QUE VOCÊ DEVE HOJE";

    public bool TemAbertaALancar
        => Desenho is { AbertaALancar: > 0 };
    /// <summary>
    /// One day uses "em" and more days use "a partir de"; the note explains why em formação,
    /// counted only up to today, is smaller than the open bill.
    /// </summary>
    public string AbertaALancarTxt => Desenho is { AbertaALancar: > 0 } d
        ? $"A aberta inclui {Reais(d.AbertaALancar)} a lançar {(d.AbertaALancarDias == 1 ? "em" : "a partir de")} {DiaMes(d.AbertaALancarDesdeIso)} (depois de hoje): "
          + $"por isso a em formação, só até hoje, é {(Numeros is { } n ? Reais(n.EmFormacao) : "—")}."
        : "";
    /// <summary>
    /// One plain sentence joining the drawn card's parts, built from the same formatted properties
    /// as the visual card.
    /// </summary>
    public string DesenhoAcessivel => Desenho is null ? ""
        : $"{NomeDaConta}: {DiasDoCartaoFmt}; limite usado {LimiteUsadoFmt}; disponível {DisponivelFmt}; {FaturaAbertaFmt}; {ProximaFaturaFmt}";

    /// <summary>O herói do cartão: disponível = limite + saldo da conta.</summary>
    public string DisponivelFmt =>
        Tem && Limite is { } l ? (Numeros!.SaldoConta + l).ToString("N2", Br) : "—";

    /// <summary>
    /// Every formatted property reads cached fields and has no change events of its own, so a new
    /// property of that kind must have its name added to this list to refresh after a reload.
    /// </summary>
    private void Notificar()
    {
        foreach (var p in new[] { nameof(DaInstituicao), nameof(TemConferenciaDaInstituicao),
            nameof(ConferenciaDaInstituicaoFmt), nameof(SaldoFmt), nameof(SaldoRotuloTxt),
            nameof(FaturaFechadaFmt), nameof(EmFormacaoFmt), nameof(TemAnteriores), nameof(AnterioresFmt),
            nameof(ConferenciaFmt), nameof(FechamentoFmt), nameof(VencimentoFmt),
            nameof(DisponivelFmt), nameof(Desenho), nameof(Marca), nameof(TemDesenho), nameof(DiasDoCartaoFmt),
            "TemLimite", nameof(LimiteUsadoFmt), nameof(PercentualUsado),
            nameof(LimiteEmAtencao), nameof(LimiteNoFim), nameof(FaturaAbertaFmt), nameof(ProximaFaturaFmt),
            nameof(DesenhoAcessivel), nameof(QuantoDevoRotuloTxt),
            nameof(TemAbertaALancar), nameof(AbertaALancarTxt),
            nameof(Bloqueado), nameof(Motivo),
            nameof(PodePagar), nameof(ResultadoPagamento), nameof(ContaPagadora),
            nameof(ValorPagamento), nameof(DataPagamento),
            nameof(TemProximasFaturas), nameof(ProximasFaturasFmt),
            nameof(SaldoInicialTxt), nameof(TemSaldoInicial) })
            OnPropertyChanged(p);
        NotificarFatura();
    }

    // — Pagamento da fatura ———————————————————————————————

    /// <summary>Conta para debitar o pagamento: a última que pagou ESTE cartão
    /// continua sendo a sugestão quando o ciclo vira.</summary>
    public static long? SugerirPagadora(SqliteConnection conn, long cartaoId,
        IReadOnlyList<long> candidatas)
    {
        // No candidates means no suggestion and no query.
        if (candidatas.Count == 0) return null;
        // The source of the latest transfer into this card (by date, then id) wins if it is still
        // a candidate.
        var ultima = conn.QueryFirstOrDefault<long?>(
            "SELECT conta_origem_id FROM transferencia "
            + "WHERE conta_destino_id = @c ORDER BY data DESC, id DESC LIMIT 1",
            new { c = cartaoId });
        if (ultima is { } u && candidatas.Contains(u)) return u;
        // The card's institution id, institution text and holder drive the fallback rules below.
        var cartao = conn.QueryFirstOrDefault<(long? inst, string? txt, long? pessoa)>(
            "SELECT instituicao_id, instituicao, pessoa_id FROM conta WHERE id = @c",
            new { c = cartaoId });
        // Todas as candidatas em uma consulta; o desempate segue a ordem da lista.
        var dados = conn.Query<(long id, long? inst, string? txt, long? pessoa, string tipo)>(
            "SELECT id, instituicao_id, instituicao, pessoa_id, tipo FROM conta WHERE id IN (SELECT value FROM json_each(@ids))",
            new { ids = System.Text.Json.JsonSerializer.Serialize(candidatas) }).ToList();
        // The position of each candidate in the list breaks ties, because the IN query does not
        // keep the list order.
        var ordem = candidatas.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        // Mesma instituição: primeiro a do mesmo titular, depois a corrente.
        var mesma = dados
            .Where(d => (cartao.inst is { } a && d.inst == a)
                || (Normalizar(cartao.txt).Length > 0 && Normalizar(d.txt) == Normalizar(cartao.txt)))
            .OrderByDescending(d => d.pessoa is { } p && d.pessoa == cartao.pessoa)
            .ThenByDescending(d => d.tipo == "corrente")
            .ThenBy(d => ordem[d.id]).ToList();
        // An institution matches by id when the card has one, or by Normalizar text when the
        // card's text is not blank; among matches, the same holder comes first, then "corrente",
        // then list order.
        if (mesma.Count > 0) return mesma[0].id;
        // Without a matching institution, only a "corrente" account of the same non-null holder
        // can be suggested; otherwise null.
        var entre = dados
            .Where(d => d.pessoa is { } p && d.pessoa == cartao.pessoa && d.tipo == "corrente")
            .OrderBy(d => ordem[d.id]).ToList();
        return entre.Count > 0 ? entre[0].id : null;
    }

    /// <summary>O nome da instituição sem espaços nas pontas e em maiúsculas, para comparar.</summary>
    private static string Normalizar(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Rebuilt on every reload from ContasQuePodemPagar, so an account that stops qualifying drops
    /// out of the choice.
    /// </summary>
    public ObservableCollection<ContaPagadoraVM> ContasPagadoras { get; } = new();
    public ContaPagadoraVM? ContaPagadora { get => _contaPagadora; set => SetProperty(ref _contaPagadora, value); }
    private ContaPagadoraVM? _contaPagadora;
    public string DataPagamento { get => _dataPagamento; set => SetProperty(ref _dataPagamento, value); }
    private string _dataPagamento = "";
    public string ValorPagamento { get => _valorPagamento; set => SetProperty(ref _valorPagamento, value); }
    private string _valorPagamento = "";
    /// <summary>
    /// The pay button needs an unblocked card with a positive amount due now.
    /// </summary>
    public bool PodePagar => !Bloqueado && Numeros is { APagarAgora: > 0 };
    /// <summary>
    /// The single status line shared by paying, joining and unjoining; each path sets it and then
    /// calls Notificar.
    /// </summary>
    public string? ResultadoPagamento { get; private set; }
    /// <summary>
    /// Splits a joined transfer back into two ordinary entries, one in each account. Anything
    /// thrown, including by ExigirEscrita, becomes the status message instead of leaving the
    /// screen.
    /// </summary>
    public void DesunirPelaTela(long lancamentoId)
    {
        try
        {
            ExigirEscrita();
            // Only lines tied to a transfer can be split; other lines stop here with a message.
            if (_lanc.Obter(lancamentoId) is not { TransferenciaId: { } transferenciaId })
            { ResultadoPagamento = "Esta linha não é uma transferência."; Notificar(); return; }
            // Desunir returns how many lines were freed; zero means the join had already been
            // undone.
            var desfeitas = new TransferenciaRepository(_conn).Desunir(transferenciaId);
            // Reloads before writing the message so the lines and figures shown already reflect
            // the split.
            Recarregar();
            ResultadoPagamento = desfeitas == 0
                ? "Essa união já tinha sido desfeita."
                : $"União desfeita: as {desfeitas} linhas ficaram como lançamentos comuns, uma em cada conta — esta agora é uma compra sem categoria; categorize-a pelo ✎.";
            Notificar();
        }
        catch (Exception ex) { ResultadoPagamento = "Não deu para desunir: " + ex.Message; Notificar(); }
    }

    public int PagamentosSoltos
    {
        get => _pagamentosSoltos;
        private set
        {
            // The dependent flag and text are raised only when the count really changes.
            if (SetProperty(ref _pagamentosSoltos, value))
            {
                OnPropertyChanged(nameof(TemPagamentosSoltos));
                OnPropertyChanged(nameof(PagamentosSoltosFmt));
            }
        }
    }
    private int _pagamentosSoltos;

    public bool TemPagamentosSoltos => PagamentosSoltos > 0;
    /// <summary>
    /// Empty when there are no loose payments, so the notice disappears.
    /// </summary>
    public string PagamentosSoltosFmt => PagamentosSoltos == 0 ? ""
        : $"{Plural.De(PagamentosSoltos, "pagamento de fatura saiu", "pagamentos de fatura saíram")} da conta e não chegaram a este cartão: «Unir os pagamentos de fatura soltos» junta cada um (nenhum conta como despesa).";

    private void LerPagamentosSoltos()
    {
        // Counts bill payments that left an account without a matching leg on this card; an
        // SqliteException here sets zero.
        try { PagamentosSoltos = new ConciliacaoDoOpenFinance(_conn).PagamentosSemPerna(_contaId).Count; }
        catch (SqliteException) { PagamentosSoltos = 0; } // banco antigo: a conciliação ainda não existe
    }

    public RelayCommand UnirPagamentosSoltosCommand => _cmdUnirSoltos ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            // UnirPagamentos returns the message shown; the reload then shows the joined lines.
            ResultadoPagamento = new ConciliacaoDoOpenFinance(_conn).UnirPagamentos(_contaId);
            Recarregar();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { ResultadoPagamento = "Não deu para unir: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        // Runs on success and on failure, so the message always appears.
        Notificar();
    });

    public RelayCommand PagarFaturaCommand => _cmdPagar ??= new(() =>
    {
        try
        {
            var cartao = Numeros;
            // With nothing due, the message depends on whether an already scheduled payment covers
            // the closed debt.
            if (cartao is not { APagarAgora: > 0 })
            {
                var fechada = Numeros;
                ResultadoPagamento = fechada is { DividaFechada: > 0, PagamentoAgendadoDepois: > 0 }
                    ? "O pagamento já agendado cobre o que está em aberto (" + Numeros!.PagamentoAgendadoDepois.ToString("N2", Br) + "): nada a pagar agora. Para trocar a data, corrija a transferência no extrato."
                    : "Não há fatura fechada em aberto para pagar.";
                Notificar();
                return;
            }
            // Each check below stops with its own message before any write.
            if (ContaPagadora is null)
            { ResultadoPagamento = "Escolha a conta que paga a fatura."; Notificar(); return; }
            var dataIso = DataDoDominio.LerParaIso(DataPagamento);
            if (dataIso is null)
            {
                // The dd/mm/aaaa pattern separates a well-formed date that does not exist on the
                // calendar from text in the wrong format.
                ResultadoPagamento = Regex.IsMatch((DataPagamento ?? "").Trim(), @"^\d{2}/\d{2}/\d{4}$")
                    ? $"A data «{DataPagamento}» não existe no calendário (dd/mm/aaaa). Confira o dia e o mês. Nada foi transferido."
                    : "Informe a data do pagamento no formato dd/mm/aaaa.";
                Notificar();
                return;
            }
            var ano = int.Parse(dataIso[..4], System.Globalization.CultureInfo.InvariantCulture);
            // Rejects years outside 1900 to 2100 before anything is written.
            if (ano is < 1900 or > 2100)
            { ResultadoPagamento = $"Ano {ano} fora do intervalo 1900–2100: confira a data digitada. Nada foi transferido."; Notificar(); return; }
            // Data anterior à primeira compra do cartão: pede confirmação uma vez.
            var primeira = _lanc.PrimeiraData(_contaId);
            // A date before the card's first entry stops the first time and stores that date;
            // pressing again with the same date passes, while a different old date asks again.
            if (primeira is not null && string.CompareOrdinal(dataIso, primeira) < 0
                && _dataAntigaConfirmada != dataIso)
            {
                _dataAntigaConfirmada = dataIso;
                ResultadoPagamento = $"A data {DataDoDominio.ParaTela(dataIso)} é anterior à primeira compra deste cartão ({DataDoDominio.ParaTela(primeira)}). "
                    + "Se ela estiver certa, clique em «Confirmar o pagamento» de novo. Nada foi transferido.";
                Notificar();
                return;
            }
            // Cleared once a date passes, so a later old date asks for confirmation again.
            _dataAntigaConfirmada = null;
            var lido = DinheiroDigitado.Ler(ValorPagamento);
            // Accepts only an amount that DinheiroDigitado reads as valid and above zero.
            if (lido is not { EhOk: true, Valor: > 0 })
            { ResultadoPagamento = "Informe o valor pago — positivo (ex.: 709,00)."; Notificar(); return; }
            var valor = lido.Valor;
            var pagadora = ContaPagadora;
            // The amount due and the cut-off are captured before the transfer, because Recarregar
            // replaces Numeros. The cut-off is the closed bill's due date when that is after
            // today, otherwise today.
            var aPagar = cartao.APagarAgora; var corte = string.CompareOrdinal(cartao.Fechada.VencimentoIso, _hoje) > 0 ? cartao.Fechada.VencimentoIso : _hoje;
            // The transfer goes from the chosen account to this card through the statement editor.
            Lancamentos.Transferir(dataIso, valor, pagadora.Id, _contaId, "Pagamento da fatura");
            Recarregar();
            ResultadoPagamento = FraseDoPagamento(valor, pagadora.Nome, dataIso, aPagar, corte);
            Notificar();
        }
        catch (Exception ex)
        {
            ResultadoPagamento = "Não deu para pagar: " + MensagemDeErroDaBase.SemParametro(ex);
            Notificar();
        }
    });

    /// <summary>A frase que confirma o pagamento: agendado, parcial ou fatura paga.</summary>
    private string FraseDoPagamento(decimal valor, string conta, string iso,
        decimal devidoAntes, string corteDaFatura)
    {
        // Chooses the wording by comparing ISO strings: a date after the cut-off reads as a
        // scheduled payment; otherwise less than owed is partial, and the rest pays the bill.
        // Example with 709,00 owed: 700,00 leaves 9,00 open, 750,00 leaves 41,00 of credit.
        var quando = DataDoDominio.ParaTela(iso);
        var futuro = string.CompareOrdinal(iso, _hoje) > 0;
        var saida = futuro
            ? $"{valor.ToString("N2", Br)} saem de «{conta}» em {quando} e entram no cartão."
            : $"{valor.ToString("N2", Br)} saíram de «{conta}» em {quando} e entraram no cartão.";
        if (string.CompareOrdinal(iso, corteDaFatura) > 0)
            return "Pagamento agendado: " + saida
                + " A data é depois do vencimento: a fatura segue em aberto até esse dia, e este pagamento "
                + "já é descontado do que há a pagar. O pagamento é transferência, não despesa — a "
                + "compra já contou no mês dela.";
        // A date after today but not after the cut-off gets the extra note that the payment leaves
        // the account's balance only on its date.
        var aviso = futuro ? " O pagamento está datado depois de hoje: ele já conta na fatura e sai do saldo da conta na data dele." : "";
        if (valor < devidoAntes)
            return $"Pagamento parcial: {saida} Ainda em aberto nas faturas fechadas: {(devidoAntes - valor).ToString("N2", Br)}.{aviso} "
                + "O pagamento é transferência, não despesa — a compra já contou no mês dela.";
        var troco = valor - devidoAntes;
        return "Fatura paga: " + saida + " A fatura fechada ficou zerada."
            + (troco > 0 ? " Sobraram " + troco.ToString("N2", Br) + " de crédito a seu favor, que abatem as próximas faturas." : "")
            + aviso + " O pagamento é transferência, não despesa — a compra já contou no mês dela.";
    }

    /// <summary>Contas ativas, na moeda do cartão, que podem pagá-lo: corrente, poupança, dinheiro,
    /// outra, ou qualquer uma que já tenha pago este cartão.</summary>
    private System.Collections.Generic.IEnumerable<Conta> ContasQuePodemPagar(Conta cartao)
    {
        // Accounts that have ever sent a transfer to this card, so they stay eligible whatever
        // their type.
        var jaPagaram = _conn.Query<long>(
            "SELECT DISTINCT conta_origem_id FROM transferencia WHERE conta_destino_id=@c", new { c = _contaId }).ToHashSet();
        // Only active accounts other than this one, not cards, with the card's currency (compared
        // without case) and of a listed type or a past payer.
        return _contas.Listar().Where(x => x.Ativa && x.Tipo != "cartao" && x.Id != _contaId
            && string.Equals(x.Moeda, cartao.Moeda, StringComparison.OrdinalIgnoreCase)
            && (x.Tipo is "corrente" or "poupanca" or "dinheiro" or "outra" || jaPagaram.Contains(x.Id)));
    }

    // Próximas faturas — parcelas já compradas que vencem depois de hoje, por mês.
    public ObservableCollection<ProximaFaturaVM> ProximasFaturas { get; } = new();
    /// <summary>
    /// True only when the last reload found instalments due after today.
    /// </summary>
    public bool TemProximasFaturas => ProximasFaturas.Count > 0;
    public string ProximasFaturasFmt => ProximasFaturas.Count == 0 ? ""
        : "Próximas faturas — parcelas já compradas que vencem depois de hoje ("
            + Plural.De(_parcelasFuturasN, "parcela", "parcelas") + ")";

    /// <summary>
    /// The pt-BR culture gives the N2 amount format and the month names used throughout.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>dd/MM de uma data ISO, ou "—" se ela falta.</summary>
    private static string DiaMesCurto(string? iso)
        => iso is null || iso.Length < 10 ? "—" : iso[8..10] + "/" + iso[5..7];

    public sealed record ProximaFaturaVM(string CompetenciaFmt, string TotalFmt, int Parcelas)
    {
        /// <summary>
        /// Label for one upcoming month: competência, total and instalment count.
        /// </summary>
        public string Rotulo => $"{CompetenciaFmt}: {TotalFmt} ({Plural.De(Parcelas, "parcela", "parcelas")})";
    }

    public sealed record ContaPagadoraVM(long Id, string Nome)
    {
        /// <summary>
        /// Returns the name, so a list that shows the object directly shows the account name.
        /// </summary>
        public override string ToString() => Nome;
    }
}
