/*
 * The view model behind the foreign-income screen. It keeps a local table of PTAX quotes, on both
 * the sell and the buy side, which are either typed by hand or fetched day by day from a snapshot
 * source. It lets the user register foreign holdings and record their events: income, tax paid
 * abroad, and buys and sells in units. From these it computes one hand-entered event and the
 * yearly result. Every fiscal step reads quotes through CotacaoLocalRepository and refuses any
 * quote that ProvedorCanonico does not accept for "Bacen"; buys and sells are replayed through
 * ExteriorCustoMotor before anything is written, so a sale the position cannot cover is rejected.
 * Commands share state such as the chosen holding index, the event under correction and the
 * once-only repeat warnings, and most of them end in Notificar so the bound view refreshes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;
using AplicacaoExterior = BRABELIX.Data.Domain.AplicacaoExterior;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Tela de Receitas no exterior — apurar um EVENTO à mão (rendimento
/// ganho/perda na moeda de origem + imposto pago lá fora). O rendimento é
/// convertido pela PTAX de venda do dia do fato gerador; o imposto pago lá
/// fora, pela PTAX de compra do dia em que foi pago. As cotações são lidas da
/// cotação local (<see cref="CotacaoLocalRepository"/>).
///
/// Sem cotação no fato gerador → BLOQUEADO, nunca fabricado
/// (sem cotação não se apura).
/// </summary>
public sealed class ExteriorViewModel : ViewModelBase
{
    /// <summary>
    /// Local quote table. Every conversion in this class reads from it, keyed by the bare currency
    /// code for the sell quote or by ChaveDeCotacao.PtaxCompra for the buy quote.
    /// </summary>
    private readonly CotacaoLocalRepository _cotacoes;
    /// <summary>
    /// Today as ISO text. Ordinal comparisons against it mark a date as too recent to fetch, and
    /// its first four characters seed the yearly tab's year.
    /// </summary>
    private readonly string _dataHoje;
    private readonly ApuracaoExteriorService _anual;
    private readonly AplicacaoExteriorRepository _aplicacoes;
    /// <summary>
    /// Shared connection. Each repository here is built on it, and a few queries and updates run on
    /// it directly through Dapper.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly EventoExteriorRepository _eventos;
    /// <summary>
    /// Optional snapshot source. When it is null, TemRobo is false, no automatic fetch starts, and
    /// the fetch command tells the user to type the quote instead.
    /// </summary>
    private readonly ISnapshotFonte? _fonte;
    /// <summary>
    /// Optional request channel. When it is null, creating a holding or fetching US prices sends no
    /// ticker request.
    /// </summary>
    private readonly IPedidoDeCotacao? _pedido;
    /// <summary>
    /// Engine that turns the single-item scenario built in ApurarEvento into the event result.
    /// </summary>
    private readonly ExteriorMotor _motor = new();

    /// <summary>
    /// Task of the ticker request fired after creating a holding, kept so a caller can await it; it
    /// is not awaited here.
    /// </summary>
    public Task<string?>? UltimoPedido { get; private set; }

    public ExteriorViewModel(
        SqliteConnection conn,
        string dataHoje,
        ISnapshotFonte? fonte = null,
        ICotacaoB3Fonte? fonteEua = null,
        string? agoraIso = null,
        IPedidoDeCotacao? pedido = null)
    {
        // The repositories are created before RecarregarAplicacoes at the end of the constructor,
        // because that reload reads holdings, people, positions, costs and events through them.
        _conn = conn;
        _pedido = pedido;
        _cotacoes = new CotacaoLocalRepository(conn);
        _anual = new ApuracaoExteriorService(conn);
        _aplicacoes = new AplicacaoExteriorRepository(conn);
        _eventos = new EventoExteriorRepository(conn);
        _fonte = fonte;
        _fonteEua = fonteEua;
        _agoraIso = agoraIso;
        // _posicaoEua must exist before RecarregarAplicacoes runs, since that reload calls
        // RecarregarPosicoes, which asks it for each position.
        _posicaoEua = new PosicaoEuaService(conn);
        _dataHoje = dataHoje;
        // The yearly tab starts at the year of dataHoje, so an ISO date beginning with "2025"
        // gives "2025". A string shorter than four characters falls back to the machine clock's
        // year. The field is set before the reload because RecarregarPessoas parses AnoAnual.
        _anoAnual = dataHoje.Length >= 4 ? dataHoje[..4] : DateTime.Today.Year.ToString();
        // The field is assigned directly, not through DataFatoGerador, so AoEscolherData does not
        // start a fetch while the object is being built.
        _dataFg = DataDoDominio.ParaTela(dataHoje);
        // Fills the screen before the first binding: holdings, owners, declarants, positions,
        // costs and the event list of the chosen holding.
        RecarregarAplicacoes();
    }

    /// <summary>
    /// Result of the last ApurarEvento. It is null after Reset and stays null whenever that run
    /// blocks.
    /// </summary>
    public ResultadoExterior? Atual { get; private set; }

    public const string AbaAplicacoesId = "aplicacoes";
    public const string AbaEventosId = "eventos";
    public const string AbaAnualId = "anual";

    /// <summary>
    /// The three tab flags are computed from _aba, so exactly one of them reads true for the three
    /// known ids.
    /// </summary>
    public bool AbaAplicacoes => _aba == AbaAplicacoesId;
    public bool AbaEventos => _aba == AbaEventosId;
    public bool AbaAnual => _aba == AbaAnualId;

    private string _aba = AbaAplicacoesId;

    /// <summary>
    /// Switches tabs and raises all three flags, because the old tab must turn false as the new one
    /// turns true.
    /// </summary>
    private void IrParaAba(string aba)
    {
        _aba = aba;
        foreach (var p in new[] { nameof(AbaAplicacoes), nameof(AbaEventos), nameof(AbaAnual) })
            OnPropertyChanged(p);
    }

    private RelayCommand? _cmdVerAplicacoes;
    private RelayCommand? _cmdVerEventos;
    private RelayCommand? _cmdVerAnual;
    /// <summary>
    /// Each command is created on first read with ??=, so every binding gets the same instance.
    /// </summary>
    public RelayCommand VerAplicacoesCommand =>
        _cmdVerAplicacoes ??= new RelayCommand(() => IrParaAba(AbaAplicacoesId));
    public RelayCommand VerEventosCommand =>
        _cmdVerEventos ??= new RelayCommand(() => IrParaAba(AbaEventosId));
    public RelayCommand VerAnualCommand =>
        _cmdVerAnual ??= new RelayCommand(() => IrParaAba(AbaAnualId));

    /// <summary>
    /// True only after a run that reached the engine; a blocked run clears Atual in Reset and sets
    /// Bloqueado.
    /// </summary>
    public bool TemResultadoDoEvento => Atual is not null && !Bloqueado;
    public bool TemResultadoLancamento => !string.IsNullOrEmpty(ResultadoLancamento);

    /// <summary>
    /// Currency of the chosen holding, with the index clamped into range. For example, index 5 with
    /// three holdings reads the third one, and index -1 reads the first. With no holdings it falls
    /// back to the event screen's Moeda.
    /// </summary>
    private string MoedaDoLancamento =>
        Aplicacoes.Count == 0 ? Moeda : Aplicacoes[Math.Clamp(AplicacaoEscolhida, 0, Aplicacoes.Count - 1)].Moeda;

    /// <summary>
    /// Copies the holding's currency into both the event currency and the PTAX form, so a fetch
    /// started afterwards uses the same currency. A blank currency leaves both as they were.
    /// </summary>
    private void MoedaDaAplicacao()
    {
        if (Aplicacoes.Count == 0) return;
        var moeda = MoedaDoLancamento;
        if (!string.IsNullOrWhiteSpace(moeda))
        {
            Moeda = moeda;
            PtaxMoeda = moeda;
        }
    }

    /// <summary>
    /// Task of the last fetch that AoEscolherData started by itself, exposed so a caller can await
    /// it.
    /// </summary>
    public Task? UltimaBuscaSozinha { get; private set; }

    /// <summary>
    /// Runs when a date field changes. It fills the PTAX form with the currency and the date and,
    /// only when a fetch is possible and a quote is missing, starts BuscarPtaxAsync without
    /// awaiting it.
    /// </summary>
    private void AoEscolherData(string moeda, string? texto)
    {
        // Only a complete ten-character entry such as dd/mm/aaaa is handled, so partial typing
        // neither fills the form nor fetches.
        if (texto is not { Length: 10 }) return;
        var iso = DataDoDominio.LerParaIso(texto);
        if (iso is null || !DateOnly.TryParse(iso, out _)) return;

        // The form is filled even when nothing is fetched, so a manual entry can follow with the
        // currency and date already in place.
        PtaxMoeda = moeda;
        PtaxData = DataDoDominio.ParaTela(iso);
        // A fetch needs both a snapshot source and PodeEscreverAgora to be true.
        if (_fonte is null || !PodeEscreverAgora) return;
        // ISO dates compare correctly in ordinal order. Today or any later date is skipped because
        // the server does not have it yet, and a date before MarcoDoRobo is skipped because the
        // server does not cover it.
        if (string.CompareOrdinal(iso, _dataHoje) >= 0 || string.CompareOrdinal(iso, MarcoDoRobo) < 0) return;

        // For a tax event, a missing buy quote is enough to fetch. For other event types only the
        // sell quote matters.
        var faltaCompra = EhImposto && _cotacoes.Oficial(ChaveDeCotacao.PtaxCompra(moeda), iso) is null;
        // Returns without fetching only when the sell quote exists and no buy quote is still
        // needed.
        if (_cotacoes.Oficial(moeda, iso) is not null && !faltaCompra) return;
        UltimaBuscaSozinha = BuscarPtaxAsync();
    }

    // — Entrada (data ISO interna, dd/mm/aaaa pra tela) —
    private string _dataFg;
    /// <summary>
    /// Currency of the single-event computation. It starts as USD and MoedaDaAplicacao overwrites
    /// it whenever there is a chosen holding.
    /// </summary>
    private string _moeda = "USD";
    private string _rendimentoTxt = "";
    private string _impostoLaTxt = "";
    // Data do pagamento do imposto pago lá fora, opcional: vazio = a mesma do
    // fato gerador.
    private string _dataImpostoTxt = "";
    /// <summary>
    /// The PTAX form has its own currency and date, kept apart from the event fields.
    /// AoEscolherData and MoedaDaAplicacao copy values into them.
    /// </summary>
    private string _ptaxMoeda = "USD";
    private string _ptaxData = "";
    private string _ptaxValor = "";
    // — Cadastro PTAX ——————————————————————————————————————————————

    public ObservableCollection<AplicacaoExterior> Aplicacoes { get; } = [];

    /// <summary>
    /// Raising MoedaEscolhida keeps the currency picker's index in step when the code is set from
    /// elsewhere.
    /// </summary>
    public string Moeda
    {
        get => _moeda;
        set { SetProperty(ref _moeda, value); OnPropertyChanged(nameof(MoedaEscolhida)); }
    }

    /// <summary>
    /// Picker labels come from CatalogoDeMoedas.Semente, and the index properties convert between a
    /// picker index and an ISO code through the same catalog.
    /// </summary>
    public IReadOnlyList<string> RotulosDeMoeda => CatalogoDeMoedas.Semente.Select(m => m.Rotulo).ToList();
    public int MoedaEscolhida { get => CatalogoDeMoedas.IndiceDe(_moeda); set => Moeda = CatalogoDeMoedas.IsoDe(value); }
    public int PtaxMoedaEscolhida { get => CatalogoDeMoedas.IndiceDe(_ptaxMoeda); set => PtaxMoeda = CatalogoDeMoedas.IsoDe(value); }

    public string? ResultadoPtax { get; private set; }

    /// <summary>
    /// Only a real change of the text calls AoEscolherData, using the event screen's currency
    /// rather than the holding's.
    /// </summary>
    public string DataFatoGerador { get => _dataFg; set { if (SetProperty(ref _dataFg, value)) AoEscolherData(Moeda, value); } }

    public string RendimentoMoedaOrigem { get => _rendimentoTxt; set => SetProperty(ref _rendimentoTxt, value); }
    public string ImpostoPagoExterior { get => _impostoLaTxt; set => SetProperty(ref _impostoLaTxt, value); }
    public string DataPagamentoImposto { get => _dataImpostoTxt; set => SetProperty(ref _dataImpostoTxt, value); }
    /// <summary>
    /// Explains which buy quote converted the tax. ApurarEvento sets it only when the tax is
    /// non-zero and clears it otherwise.
    /// </summary>
    public string? ConversaoDoImposto { get; private set; }
    /// <summary>
    /// Parses the typed income, the optional tax and the optional tax date, blocks with a message
    /// on the first unreadable one, and then hands the values to ApurarEvento.
    /// </summary>
    public RelayCommand ApurarCommand => _cmdApurarCommand ??= new RelayCommand(() =>
    {
        var lido = DinheiroDigitado.Ler(RendimentoMoedaOrigem);
        if (!lido.EhOk)
        {
            Bloqueado = true;
            Motivo = $"Rendimento: {lido.Mensagem ?? $"«{RendimentoMoedaOrigem}» não é um valor."}";
            Notificar();
            return;
        }

        // An empty tax field is read as "0,00" through the same parser, so the rest of the code
        // always gets a parsed result.
        var imposto = string.IsNullOrWhiteSpace(ImpostoPagoExterior)
            ? DinheiroDigitado.Ler("0,00")
            : DinheiroDigitado.Ler(ImpostoPagoExterior);
        if (!imposto.EhOk)
        {
            Bloqueado = true;
            Motivo = $"Imposto pago lá: {imposto.Mensagem ?? $"«{ImpostoPagoExterior}» não é um valor."}";
            Notificar();
            return;
        }

        // The tax date stays null when the field is blank, and ApurarEvento then converts the tax
        // at the event date.
        string? dataImposto = null;
        if (!string.IsNullOrWhiteSpace(DataPagamentoImposto))
        {
            dataImposto = DataDoDominio.LerParaIso(DataPagamentoImposto);
            if (dataImposto is null)
            {
                Bloqueado = true;
                Motivo = $"Data do pagamento do imposto inválida: «{DataPagamentoImposto}». Use dd/mm/aaaa, ou deixe vazio para usar a do fato gerador.";
                Notificar();
                return;
            }
        }

        // The event date is converted to ISO when it reads as dd/mm/aaaa; otherwise it is passed
        // on as typed, so the quote lookup runs on that raw text.
        ApurarEvento(
            Moeda,
            DataDoDominio.LerParaIso(DataFatoGerador) ?? DataFatoGerador,
            rendimentoMoedaOrigem: lido.Valor,
            impostoPagoExterior: imposto.Valor,
            dataPagamentoImposto: dataImposto);
    });

    private RelayCommand? _cmdApurarCommand;
    /// <summary>
    /// Set only on the successful path of ApurarEvento and cleared by Reset. PtaxCarimbo formats
    /// them.
    /// </summary>
    public decimal PtaxUsada { get; private set; }
    public string? DataPtax { get; private set; }
    public bool Bloqueado { get; private set; }
    public string? Motivo { get; private set; }

    /// <summary>
    /// Raising PtaxMoedaEscolhida keeps the PTAX form's currency picker in step.
    /// </summary>
    public string PtaxMoeda
    {
        get => _ptaxMoeda;
        set { SetProperty(ref _ptaxMoeda, value); OnPropertyChanged(nameof(PtaxMoedaEscolhida)); }
    }

    public string PtaxData { get => _ptaxData; set => SetProperty(ref _ptaxData, value); }
    public string PtaxValor { get => _ptaxValor; set => SetProperty(ref _ptaxValor, value); }
    /// <summary>
    /// When true, InformarPtaxCommand stores under the buy-quote key instead of the bare currency.
    /// </summary>
    public bool PtaxDeCompra { get => _ptaxDeCompra; set => SetProperty(ref _ptaxDeCompra, value); }

    /// <summary>
    /// Stores a typed quote as a manual row. It validates the currency, the date and the value,
    /// then replaces the existing manual row for that key and date or inserts a new one.
    /// </summary>
    public RelayCommand InformarPtaxCommand => _cmdInformarPtaxCommand ??= new RelayCommand(() =>
    {
        try
        {
            // The write check comes first, and any exception it throws falls through to the catch
            // below and is shown as the result text.
            ExigirEscrita();
            var moeda = (PtaxMoeda ?? "").Trim().ToUpperInvariant();
            // Codes of three to five letters are accepted after trimming and upper-casing, so "usd
            // " becomes "USD".
            if (moeda.Length is < 3 or > 5)
            {
                ResultadoPtax = $"Moeda inválida: «{PtaxMoeda}» — use o código (USD, EUR…).";
                NotifPtax();
                return;
            }

            var iso = DataDoDominio.LerParaIso(PtaxData);
            if (iso is null)
            {
                ResultadoPtax = $"Data inválida: «{PtaxData}». Use dd/mm/aaaa.";
                NotifPtax();
                return;
            }

            // Brazilian input is normalised before an invariant parse. When the text has a comma,
            // dots are taken as thousands separators and dropped, so "5.432,10" becomes "5432.10".
            // Without a comma the text is parsed as it is, so "5.4321" keeps its decimal point.
            var valorTxt = (PtaxValor ?? "").Trim();
            if (!decimal.TryParse(
                    valorTxt.Contains(',') ? valorTxt.Replace(".", "").Replace(',', '.') : valorTxt,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var valor)
                || valor <= 0m || decimal.Round(valor, 6) != valor)
            {
                ResultadoPtax = $"Cotação inválida: «{PtaxValor}» — reais por 1 {moeda}, vírgula decimal, até 6 casas (ex.: 5,4321).";
                NotifPtax();
                return;
            }

            // A value of 1000 or more is refused as implausible for reais per unit, and the
            // message echoes it back with four decimals.
            if (valor >= 1000m)
            {
                ResultadoPtax = $"Cotação fora do esperado: 1 {moeda} = {valor.ToString("N4", Br)} reais. Confira o número (ex.: 5,4321).";
                NotifPtax();
                return;
            }

            // «É a PTAX de compra»: grava na chave da PTAX de compra, a que
            // converte o imposto pago no exterior.
            var chave = PtaxDeCompra ? ChaveDeCotacao.PtaxCompra(moeda) : moeda;
            // Only the manual row for this key and date is looked up. A snapshot row for the same
            // day is left as it is and both rows coexist.
            var ja = _cotacoes.Existente(chave, iso, fonte: "manual");
            // The existing row is updated in place. The message below notes that events already
            // recorded keep their own stored quote.
            if (ja is not null)
                _cotacoes.TrocarManual(ja.Id, valor, carimbo: "informada manualmente (tela do exterior)");
            else
                _cotacoes.Inserir(new CotacaoLocal(0, chave, iso, valor, "manual",
                    "informada manualmente (tela do exterior)", "", null));
            ResultadoPtax =
                $"PTAX {(PtaxDeCompra ? "de compra " : "")}manual {(ja is null ? "gravada" : "trocada")}: 1 {moeda} = {valor.ToString("N4", Br)} em {DataDoDominio.ParaTela(iso)}." +
                (ja is null ? "" : $" Era {ja.Valor.ToString("N4", Br)}; os eventos já lançados nesta data ficam com a cotação de quando foram lançados.");
            NotifPtax();
        }
        catch (Exception ex)
        {
            // Any failure, including the write check, ends as text in ResultadoPtax rather than
            // propagating to the view.
            ResultadoPtax = ex.Message;
            NotifPtax();
        }
    });

    private bool _ptaxDeCompra;
    private RelayCommand? _cmdInformarPtaxCommand;
    /// <summary>
    /// Earliest date the fetch considers. AoEscolherData skips older dates, and BuscarPtaxAsync
    /// uses this date to word its failure message.
    /// </summary>
    public const string MarcoDoRobo = "2024-01-02";
    /// <summary>Quantos dias a busca recua quando a data não tem PTAX publicada.</summary>
    public const int RecuoMaximoDias = 4;
    // Prefixo do carimbo de uma cotação gravada numa data que não tinha PTAX.
    private const string CarimboRecuada = "recuada de ";
    private AsyncRelayCommand? _cmdBuscarPtaxCommand;
    private AsyncRelayCommand? _cmdBuscarCotacoesEua;

    /// <summary>
    /// Lets the view offer the fetch button only when a snapshot source was given.
    /// </summary>
    public bool TemRobo => _fonte is not null;

    public AsyncRelayCommand BuscarPtaxCommand =>
        _cmdBuscarPtaxCommand ??= new AsyncRelayCommand(BuscarPtaxAsync);

    /// <summary>
    /// Fetches the sell quote for PtaxMoeda on PtaxData. When a day has no quote it steps back one
    /// day at a time, up to RecuoMaximoDias, and stores what it finds as snapshot rows through
    /// GravarDoRobo, together with the buy quote from the same response when present.
    /// </summary>
    public async Task BuscarPtaxAsync()
    {
        try
        {
            ExigirEscrita();
            // Unlike the manual command, the currency is not length-checked here; it goes straight
            // into the series name.
            var moeda = (PtaxMoeda ?? "").Trim().ToUpperInvariant();
            var iso = DataDoDominio.LerParaIso(PtaxData);
            if (iso is null)
            {
                ResultadoPtax = $"Data inválida: «{PtaxData}». Use dd/mm/aaaa.";
                NotifPtax();
                return;
            }
            if (_fonte is null)
            {
                ResultadoPtax = "Sem fonte de nuvem nesta sessão — informe a cotação manualmente.";
                NotifPtax();
                return;
            }

            // Only the sell series decides whether a day counts as found. The buy series is read
            // from the same response afterwards.
            var serie = NomeDeSerie.Ptax(moeda, LadoPtax.Venda);
            var alvo = DateOnly.Parse(iso);
            // Today or a later date is refused before any network call, because that day's close
            // is not on the server yet.
            if (string.CompareOrdinal(iso, _dataHoje) >= 0)
            {
                ResultadoPtax =
                    $"O servidor publica o fechamento do dia ANTERIOR às 2h da manhã: a PTAX de {DataDoDominio.ParaTela(iso)} ainda não está lá. " +
                    "Informe a cotação manualmente (Banco Central, PTAX de venda do dia) ou tente amanhã.";
                NotifPtax();
                return;
            }

            // With RecuoMaximoDias at 4 this tries up to five days. For a Monday target it tries
            // Monday, Sunday, Saturday, Friday and Thursday, in that order.
            for (var recuo = 0; recuo <= RecuoMaximoDias; recuo++)
            {
                var dia = alvo.AddDays(-recuo).ToString("yyyy-MM-dd");
                SnapshotResposta resposta;
                try
                {
                    // One failed call ends the whole fetch with a connection message, and no
                    // earlier day is tried.
                    resposta = await _fonte.ObterAsync(dia);
                }
                catch (Exception)
                {
                    ResultadoPtax = "Sem conexão com o servidor de cotações — tente de novo ou informe a cotação manualmente.";
                    NotifPtax();
                    return;
                }

                // A null quote list counts as empty, and a day without the sell series moves the
                // loop one day back.
                var venda = (resposta.Cotacoes ?? []).FirstOrDefault(x => x.Serie == serie);
                if (venda is null) continue;

                // Only a leading sign and a decimal point are allowed, so a value with a thousands
                // separator, or a non-positive one, stops the fetch with nothing written.
                if (!decimal.TryParse(venda.Valor, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var valor) || valor <= 0m)
                {
                    ResultadoPtax = $"O servidor do BRABELIX devolveu «{venda.Valor}» para {serie} em {DataDoDominio.ParaTela(dia)} — valor ilegível, nada gravado.";
                    NotifPtax();
                    return;
                }
                // The stamp joins the provider and the collection time, and GravarDoRobo compares
                // it to decide whether a stored row changed.
                GravarDoRobo(moeda, dia, valor, venda.Fonte + " · " + venda.ColetadoEm, venda.Fonte);

                var serieCompra = NomeDeSerie.Ptax(moeda, LadoPtax.Compra);
                var deCompra = (resposta.Cotacoes ?? []).FirstOrDefault(x => x.Serie == serieCompra);
                // The buy quote is optional. A missing, unreadable or non-positive buy value is
                // skipped without stopping the fetch.
                decimal? compra = deCompra is not null
                    && decimal.TryParse(deCompra.Valor, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var vc)
                    && vc > 0m ? vc : null;
                if (compra is { } pc)
                {
                    GravarDoRobo(ChaveDeCotacao.PtaxCompra(moeda), dia, pc, deCompra!.Fonte + " · " + deCompra.ColetadoEm, deCompra.Fonte);
                    // When the loop stepped back, the buy quote is also stored under the requested
                    // date with the stepped-back stamp, so a later lookup by that date finds it.
                    if (recuo > 0)
                        GravarDoRobo(ChaveDeCotacao.PtaxCompra(moeda), iso, pc,
                            $"{CarimboRecuada}{DataDoDominio.ParaTela(dia)} · {deCompra.Fonte} · {deCompra.ColetadoEm}", deCompra.Fonte);
                }

                var diaTela = DataDoDominio.ParaTela(dia);
                if (recuo == 0)
                {
                    ResultadoPtax =
                        $"PTAX do servidor do BRABELIX gravada: 1 {moeda} = {valor.ToString("N4", Br)} em {diaTela} ({venda.Fonte})." +
                        (compra is { } pq ? $" A de compra do dia também: {pq.ToString("N4", Br)} (é a do imposto pago lá fora)." : "");
                }
                else
                {
                    // The reason checks every skipped day, from the target through recuo - 1 days
                    // back. With recuo 2 and a Sunday target it checks Sunday and Saturday, both
                    // weekend days, so it gives the weekend wording; any weekday among them gives
                    // the holiday-or-missing wording instead.
                    var porque = Enumerable.Range(0, recuo).Select(k => alvo.AddDays(-k)).ToList()
                        .All(d0 => d0.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
                        ? "o Bacen não publica PTAX em fim de semana"
                        : $"o servidor não tem PTAX de {DataDoDominio.ParaTela(iso)} (pode ser feriado, ou a coleta desse dia ter falhado — confira)";
                    // The sell value is copied under the requested date, with a stamp that starts
                    // with CarimboRecuada. ApurarEvento later reads that prefix back as RecuoPtax.
                    GravarDoRobo(moeda, iso, valor, $"{CarimboRecuada}{diaTela} — {porque} · {venda.Fonte} · {venda.ColetadoEm}", venda.Fonte);
                    ResultadoPtax =
                        $"Não há PTAX em {DataDoDominio.ParaTela(iso)} ({porque}): " +
                        $"recuou ao último dia com cotação, {diaTela} — 1 {moeda} = {valor.ToString("N4", Br)} ({venda.Fonte}). " +
                        "A apuração usará esta cotação e dirá que recuou.";
                }

                // Oficial is read again for the target date. When it returns a manual row, the
                // message adds that the manual value is the one the computation will use.
                var vigente = _cotacoes.Oficial(moeda, iso);
                if (vigente is not null && vigente.Fonte == "manual")
                    ResultadoPtax +=
                        $" Nesta data há uma cotação MANUAL (1 {moeda} = {vigente.Valor.ToString("N4", Br)}) e ela é soberana: " +
                        "a apuração usa a manual; a do servidor fica gravada só como registro.";
                NotifPtax();
                return;
            }

            // Reached only when no day in the window had the sell series. Dates before MarcoDoRobo
            // get their own wording.
            ResultadoPtax = string.CompareOrdinal(iso, MarcoDoRobo) < 0
                ? $"O servidor do BRABELIX não tem PTAX de {DataDoDominio.ParaTela(iso)}: ele cobre desde {DataDoDominio.ParaTela(MarcoDoRobo)}. " +
                  "Informe a cotação manualmente (Banco Central, PTAX de venda do dia do fato)."
                : $"O servidor do BRABELIX não tem PTAX de {DataDoDominio.ParaTela(iso)} nem dos {RecuoMaximoDias} dias anteriores — informe a cotação manualmente.";
            NotifPtax();
        }
        catch (Exception ex)
        {
            ResultadoPtax = ex.Message;
            NotifPtax();
        }
    }

    /// <summary>
    /// Writes one snapshot row. It inserts when none exists for this key and date, does nothing
    /// when the value and stamp are unchanged, and otherwise revises the row and asks the event
    /// repository to re-derive events from the old value to the new one.
    /// </summary>
    private void GravarDoRobo(string moeda, string dataIso, decimal valor, string carimbo, string? provedor)
    {
        ExigirEscrita();
        var ja = _cotacoes.Existente(moeda, dataIso, "snapshot");
        if (ja is null)
        {
            _cotacoes.Inserir(new CotacaoLocal(0, moeda, dataIso, valor, "snapshot", carimbo, "", provedor));
            return;
        }
        // A changed stamp alone also counts as a revision, so refetching a day whose step-back
        // reason is worded differently updates the row.
        if (ja.Valor != valor || ja.Carimbo != carimbo)
        {
            _cotacoes.RevisarSnapshot(ja.Id, valor, carimbo, provedor);
            // Runs after the revision and passes the old value, ja.Valor, which the revision does
            // not change in the in-memory record.
            _eventos.ReDerivarPelaPtaxRevisada(moeda, dataIso, ja.Valor, valor);
        }
    }

    /// <summary>
    /// Only the PTAX result text is raised here. The event outputs go through Notificar instead.
    /// </summary>
    private void NotifPtax() => OnPropertyChanged(nameof(ResultadoPtax));

    /// <summary>
    /// Computes one event. It clears the previous result, shows the events tab, looks up the sell
    /// quote for the event date with a weekend fallback, checks where the quote came from, converts
    /// the tax by the buy quote of the payment date, and runs ExteriorMotor on a one-item scenario.
    /// </summary>
    public void ApurarEvento(string moeda, string dataFatoGerador, decimal rendimentoMoedaOrigem,
        decimal impostoPagoExterior = 0m, string? dataPagamentoImposto = null)
    {
        Reset();
        IrParaAba(AbaEventosId);
        var cotacao = _cotacoes.Oficial(moeda, dataFatoGerador);
        string? recuo = null;
        // The fallback applies only to weekends: Saturday steps back one day and Sunday two, both
        // landing on Friday. A weekday without a quote blocks.
        if (cotacao is null
            && DateOnly.TryParse(dataFatoGerador, out var dia)
            && dia.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            var anterior = dia.AddDays(dia.DayOfWeek == DayOfWeek.Saturday ? -1 : -2).ToString("yyyy-MM-dd");
            cotacao = _cotacoes.Oficial(moeda, anterior);
            if (cotacao is not null)
                recuo = $"{CarimboRecuada}{DataDoDominio.ParaTela(anterior)} — {DataDoDominio.ParaTela(dataFatoGerador)} é {(dia.DayOfWeek == DayOfWeek.Saturday ? "sábado" : "domingo")}, sem PTAX";
        }

        // A missing quote blocks the computation rather than inventing a value. The extra hint is
        // added only when a snapshot source exists.
        if (cotacao is null)
        {
            Bloqueado = true;
            Motivo =
                $"Sem PTAX de {moeda} em {DataDoDominio.ParaTela(dataFatoGerador)} — informe a cotação para apurar (sem cotação não se apura)." +
                (TemRobo ? " Use «Buscar PTAX», com a moeda e a data do fato, ou informe manualmente." : "");
            Notificar();
            return;
        }

        // A quote stored by a stepped-back fetch carries the reason in its stamp. The text before
        // the first " · " becomes RecuoPtax, or the whole stamp when there is no separator.
        if (recuo is null && cotacao.Carimbo is { } carimbo && carimbo.StartsWith(CarimboRecuada, StringComparison.Ordinal))
        {
            var corte = carimbo.IndexOf(" · ", StringComparison.Ordinal);
            recuo = carimbo[..Math.Min(carimbo.Length, corte > 0 ? corte : carimbo.Length)];
        }

        // A quote that ProvedorCanonico does not accept for "Bacen" blocks, and the message shows
        // its provider or says the origin is unknown.
        if (!ProvedorCanonico.AceitaNoFiscal(cotacao, "Bacen"))
        {
            Bloqueado = true;
            Motivo =
                $"A cotação de {moeda} em {dataFatoGerador} não veio do Banco Central " +
                $"({(string.IsNullOrWhiteSpace(cotacao.Provedor) ? "procedência desconhecida" : cotacao.Provedor)}). " +
                "A apuração não usa cotação aproximada — informe a PTAX para apurar.";
            Notificar();
            return;
        }

        // With no tax, the tax rate stays at the sell quote, but it only ever multiplies zero.
        var taxaDoImposto = cotacao.Valor;
        ConversaoDoImposto = null;
        if (impostoPagoExterior != 0m)
        {
            // The tax is converted on its payment date, or on the event date when none was typed.
            var dataImposto = dataPagamentoImposto ?? dataFatoGerador;
            var compra = _cotacoes.Oficial(ChaveDeCotacao.PtaxCompra(moeda), dataImposto);
            if (compra is null)
            {
                Bloqueado = true;
                Motivo =
                    $"Sem a PTAX de compra de {moeda} em {DataDoDominio.ParaTela(dataImposto)}, o dia do pagamento do imposto: o imposto pago lá fora se converte por ela. " +
                    "Busque a PTAX (o botão «Buscar PTAX» traz também a de compra) ou grave a cotação à mão marcando «É a PTAX de compra».";
                Notificar();
                return;
            }
            if (!ProvedorCanonico.AceitaNoFiscal(compra, "Bacen"))
            {
                Bloqueado = true;
                Motivo = $"A cotação de compra de {moeda} em {DataDoDominio.ParaTela(dataImposto)} (o pagamento do imposto) não veio do Banco Central — a apuração não usa cotação aproximada.";
                Notificar();
                return;
            }
            taxaDoImposto = compra.Valor;
            // The explanation names the typed payment date when it differs from the event date;
            // otherwise it says the event date was assumed.
            ConversaoDoImposto = dataPagamentoImposto is not null && dataPagamentoImposto != dataFatoGerador
                ? $"O imposto pago lá fora foi convertido pela PTAX de compra de {DataDoDominio.ParaTela(dataPagamentoImposto)} ({compra.Valor.ToString("N4", Br)}), a data de pagamento que você informou."
                : $"O imposto pago lá fora foi convertido pela PTAX de compra do fato gerador ({DataDoDominio.ParaTela(dataFatoGerador)}, {compra.Valor.ToString("N4", Br)}) — a data sugerida; se o imposto foi pago noutro dia, informe-o em «imposto pago em».";
        }

        PtaxUsada = cotacao.Valor;
        DataPtax = cotacao.Data;
        RecuoPtax = recuo;

        // custodia stays at the enum default unless the chosen holding is a non-remunerated
        // account with zero income. A non-zero income on such an account is still computed, but it
        // sets AvisoNaoRemunerada.
        M05CustodiaConta custodia = default;
        if (!ContaRemunerada)
        {
            if (rendimentoMoedaOrigem == 0m)
                custodia = M05CustodiaConta.nao_remunerada;
            else
                AvisoNaoRemunerada = ApuracaoExteriorService.AvisoDeContradicao(
                    new[] { Aplicacoes[AplicacaoEscolhida].Nome }, "digitado neste evento");
        }

        // The scenario holds one item: the income in its origin currency, the sell quote, the
        // event date and the tax already in reais, rounded to cents away from zero. For example, a
        // tax of 10.005 at a rate of 5 gives 50.025, which becomes 50.03. The other enum fields
        // take their defaults.
        var cenario = new CenarioExterior(
            default(M05Estrutura), custodia, default(M05Evento), default(M05PaisTratado), default(M05ImpostoEstrangeiro),
            0m, "evento",
            new[]
            {
                new BRABELIX.Contracts.AplicacaoExterior(rendimentoMoedaOrigem, cotacao.Valor, dataFatoGerador,
                    Math.Round(impostoPagoExterior * taxaDoImposto, 2, MidpointRounding.AwayFromZero), false)
            },
            0m);
        Atual = _motor.Apurar(cenario);
        Notificar();
    }

    /// <summary>
    /// Lets the view show the empty-state hint instead of the holding picker.
    /// </summary>
    public bool SemAplicacoes => Aplicacoes.Count == 0;

    private int _aplicacaoEscolhida;
    /// <summary>
    /// A real change of the chosen holding refreshes its derived flags and the opening text, copies
    /// its currency into both forms and reloads its event list. Setting the same index again does
    /// nothing.
    /// </summary>
    public int AplicacaoEscolhida
    {
        get => _aplicacaoEscolhida;
        set
        {
            if (SetProperty(ref _aplicacaoEscolhida, value))
            {
                OnPropertyChanged("TemAberturaDaDeclaracao");
                OnPropertyChanged(nameof(TextoDaAbertura));
                OnPropertyChanged(nameof(ContaRemunerada));
                OnPropertyChanged(nameof(TemContaEscolhida));
                MoedaDaAplicacao();
                RecarregarEventosDaEscolhida();
            }
        }
    }

    private string _novoNomeAplicacao = "";
    private string _novaMoedaAplicacao = "USD";
    private string _novoTickerAplicacao = "";
    private string _novaQuantidadeAplicacao = "";
    private int _novoTipoEscolhido;
    private int _novoPaisEscolhido;

    public string NovoNomeAplicacao { get => _novoNomeAplicacao; set => SetProperty(ref _novoNomeAplicacao, value); }

    public string NovaMoedaAplicacao
    {
        get => _novaMoedaAplicacao;
        set { SetProperty(ref _novaMoedaAplicacao, value); OnPropertyChanged(nameof(NovaMoedaAplicacaoEscolhida)); }
    }

    public int NovaMoedaAplicacaoEscolhida
    {
        get => CatalogoDeMoedas.IndiceDe(_novaMoedaAplicacao);
        set => NovaMoedaAplicacao = CatalogoDeMoedas.IsoDe(value);
    }

    public string NovoTickerAplicacao { get => _novoTickerAplicacao; set => SetProperty(ref _novoTickerAplicacao, value); }
    public int NovoTipoEscolhido { get => _novoTipoEscolhido; set => SetProperty(ref _novoTipoEscolhido, value); }
    public int NovoPaisEscolhido { get => _novoPaisEscolhido; set => SetProperty(ref _novoPaisEscolhido, value); }
    public string NovaQuantidadeAplicacao { get => _novaQuantidadeAplicacao; set => SetProperty(ref _novaQuantidadeAplicacao, value); }

    /// <summary>
    /// Index 0 is the "a escolher depois" entry, so a picker index n maps to TiposDoExterior[n - 1]
    /// when the holding is created. The country labels use the same offset.
    /// </summary>
    public IReadOnlyList<string> RotulosDeTipoDaAplicacao { get; } =
        new[] { "a escolher depois" }
            .Concat(DividendoDoExterior.TiposDoExterior.Select(t => t.GrupoECodigo + " · " + t.Descricao))
            .ToList();

    public IReadOnlyList<string> RotulosDePaisDaAplicacao { get; } =
        new[] { "a escolher depois" }
            .Concat(Paises.Todos.Select(p => p.Item2 + " (" + p.Item1 + ")"))
            .ToList();

    /// <summary>
    /// Optional US price source. TemFonteEua exposes whether it is set, and BuscarCotacoesEuaAsync
    /// explains its absence when it is not.
    /// </summary>
    private readonly ICotacaoB3Fonte? _fonteEua;
    private readonly PosicaoEuaService _posicaoEua;
    private readonly string? _agoraIso;
    public bool TemFonteEua => _fonteEua is not null;

    // — Posição (investimentos/ações) ————————————————————————————————

    public ObservableCollection<PosicaoEuaLinhaVM> Posicoes { get; } = new();
    /// <summary>
    /// Raised by RecarregarPosicoes, because ObservableCollection changes alone do not notify
    /// computed properties.
    /// </summary>
    public bool TemPosicoes => Posicoes.Count > 0;

    private string _resultadoEua = "";
    public string ResultadoEua { get => _resultadoEua; private set => SetProperty(ref _resultadoEua, value); }
    public bool TemResultadoEua => !string.IsNullOrEmpty(ResultadoEua);

    private bool _buscandoEua;
    /// <summary>
    /// Guards BuscarCotacoesEuaAsync against running twice at the same time. The view can bind to
    /// it to show progress.
    /// </summary>
    public bool BuscandoEua { get => _buscandoEua; private set => SetProperty(ref _buscandoEua, value); }
    public AsyncRelayCommand BuscarCotacoesEuaCommand =>
        _cmdBuscarCotacoesEua ??= new AsyncRelayCommand(BuscarCotacoesEuaAsync);

    /// <summary>
    /// Verdadeiro quando a última busca das cotações dos EUA terminou em exceção.
    /// </summary>
    public bool UltimaBuscaFalhou { get; private set; }

    /// <summary>
    /// Fetches US prices for every holding that has a ticker and returns the reading, or null on
    /// any early exit or failure. The optional ticker request goes first, then PosicaoEuaService
    /// reads the prices, and then the position list is rebuilt.
    /// </summary>
    public async Task<LeituraDeEua?> BuscarCotacoesEuaAsync()
    {
        // A call made while another is still running returns null at once, without touching the
        // result text.
        if (BuscandoEua) return null;
        BuscandoEua = true;
        UltimaBuscaFalhou = false;
        try
        {
            if (_fonteEua is null)
            {
                ResultadoEua = "O endereço do serviço não está configurado no BRABELIX, então não há de onde buscar as cotações dos EUA. O que está na base continua valendo.";
                return null;
            }

            // Holdings without a ticker are left out of the request, and an empty list ends the
            // fetch with guidance.
            var tickers = Aplicacoes.Where(a => !string.IsNullOrWhiteSpace(a.Ticker))
                                    .Select(a => a.Ticker!)
                                    .ToList();
            if (tickers.Count == 0)
            {
                ResultadoEua = "Nenhuma aplicação com ticker: informe o ticker (AAPL, O, VOO) e a quantidade ao criar a aplicação.";
                return null;
            }

            // The request's own message, when non-empty, is appended after the reading's message.
            var vozDoPedido = _pedido is null
                ? ""
                : await _pedido.PedirAsync(tickers.Select(t => (t, "eua")).ToList());
            var leitura = await _posicaoEua.BuscarAsync(_fonteEua, _dataHoje, tickers, _agoraIso);
            ResultadoEua = string.IsNullOrEmpty(vozDoPedido) ? leitura.Voz : leitura.Voz + " " + vozDoPedido;
            RecarregarPosicoes();
            return leitura;
        }
        catch (Exception ex)
        {
            // Only the exception type name is shown, and positions are not reloaded, so the stored
            // data stays on screen.
            UltimaBuscaFalhou = true;
            ResultadoEua =
                "Não foi possível buscar as cotações dos EUA agora (" + ex.GetType().Name + "). " +
                "O que está na base continua valendo.";
            return null;
        }
        finally
        {
            // Runs on every path, including the early returns, so the busy flag is always cleared.
            BuscandoEua = false;
            OnPropertyChanged(nameof(ResultadoEua));
            OnPropertyChanged(nameof(TemResultadoEua));
        }
    }

    /// <summary>
    /// Há alguma posição cujo preço veio do Twelve Data? Então a tela mostra a atribuição.
    /// </summary>
    public bool AtribuicaoTwelve =>
        Posicoes.Any(p => p.P.Falta is null && AtribuicaoDasFontes.EhTwelve(p.P.Preco?.Provedor));

    /// <summary>
    /// Fixed attribution text that the view shows while AtribuicaoTwelve is true.
    /// </summary>
    public string AtribuicaoTwelveTexto => "Data provided by Twelve Data";

    /// <summary>
    /// Hook the view sets to open an external link. It is passed to LinkExterno.Visitar.
    /// </summary>
    public Action<string>? AbrirNavegador { get; set; }

    /// <summary>
    /// A non-empty string from LinkExterno.Visitar is a failure message and is shown in the US
    /// result area; an empty string means the link opened.
    /// </summary>
    public RelayCommand AbrirTwelveCommand => _cmdAbrirTwelve ??= new RelayCommand(() =>
    {
        var falha = LinkExterno.Visitar("https://twelvedata.com/", AbrirNavegador);
        if (falha.Length > 0)
        {
            ResultadoEua = falha;
            OnPropertyChanged(nameof(TemResultadoEua));
        }
    });

    private RelayCommand? _cmdAbrirTwelve;

    /// <summary>
    /// Rebuilds the position list from scratch in holding order. Holdings for which
    /// PosicaoEuaService returns no line are left out.
    /// </summary>
    private void RecarregarPosicoes()
    {
        Posicoes.Clear();
        foreach (var app in Aplicacoes)
        {
            var linha = _posicaoEua.Posicao(app, _dataHoje);
            if (linha is not null) Posicoes.Add(new PosicaoEuaLinhaVM(app, linha));
        }
        OnPropertyChanged(nameof(Posicoes));
        OnPropertyChanged(nameof(TemPosicoes));
        OnPropertyChanged(nameof(AtribuicaoTwelve));
    }

    // — Novo · aplicação ——————————————————————————————————————————

    private const int TamanhoDoNome = 120;

    /// <summary>
    /// Validates and inserts a new holding, applies the optional type, clears the form, reloads the
    /// list, selects the new holding and moves to the events tab.
    /// </summary>
    public RelayCommand CriarAplicacaoCommand => _cmdCriarAplicacaoCommand ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoLancamento = ex.Message; Notificar(); return; }

        // Name and currency are the only required fields; ticker, quantity, type and country are
        // optional.
        if (string.IsNullOrWhiteSpace(NovoNomeAplicacao) || string.IsNullOrWhiteSpace(NovaMoedaAplicacao))
        {
            ResultadoLancamento = "Informe o nome e a moeda da aplicação (ex.: «Corretora US», USD).";
            Notificar();
            return;
        }

        // The optional quantity is read in pt-BR, so "12,5" is twelve and a half, and it is stored
        // as invariant text, "12.5". Zero or a negative value is refused.
        decimal? qtd = null;
        if (!string.IsNullOrWhiteSpace(NovaQuantidadeAplicacao))
        {
            if (!decimal.TryParse(NovaQuantidadeAplicacao.Trim(), System.Globalization.NumberStyles.Number,
                    Br, out var q) || q <= 0m)
            {
                ResultadoLancamento = $"Quantidade ilegível: «{NovaQuantidadeAplicacao}». Use um número (ex.: 10 ou 12,5).";
                Notificar();
                return;
            }
            qtd = q;
        }

        // Sem a pessoa, a aplicação não entra na declaração de ninguém.
        if (TemPessoas && PessoaDaAplicacao is null)
        {
            ResultadoLancamento = "Escolha de quem é a aplicação (o campo «Titular»): sem a pessoa, ela não entra na declaração de ninguém.";
            Notificar();
            return;
        }

        var pais = (_novoPaisEscolhido >= 1 && _novoPaisEscolhido <= Paises.Todos.Count)
            ? Paises.Todos[_novoPaisEscolhido - 1].Item1 : null;

        // The length limit applies to the trimmed name, which is also the form that gets stored.
        if (NovoNomeAplicacao.Trim().Length > TamanhoDoNome)
        {
            ResultadoLancamento =
                $"O nome da aplicação tem {NovoNomeAplicacao.Trim().Length} caracteres: o limite é {TamanhoDoNome}.";
            Notificar();
            return;
        }

        // A duplicate name needs a second click. ConfereNomeRepetido returns false the first time
        // and true when the same name and currency is submitted again.
        if (!ConfereNomeRepetido(NovoNomeAplicacao, NovaMoedaAplicacao.Trim().ToUpperInvariant())) return;

        // The record from Nova is copied with a with expression to add the ticker, trimmed and
        // upper-cased, and the quantity. A blank ticker is stored as null.
        var criada = _aplicacoes.Inserir(AplicacaoExterior.Nova(
            NovoNomeAplicacao.Trim(), NovaMoedaAplicacao.Trim().ToUpperInvariant(),
            pais: pais, pessoaId: PessoaDaAplicacao?.Id) with
        {
            Ticker = string.IsNullOrWhiteSpace(NovoTickerAplicacao) ? null : NovoTickerAplicacao.Trim().ToUpperInvariant(),
            Quantidade = qtd?.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });
        // The type is stored after the insert because it needs the new id; index 0 stores nothing.
        if (_novoTipoEscolhido >= 1 && _novoTipoEscolhido <= DividendoDoExterior.TiposDoExterior.Count)
            _aplicacoes.DefinirGrupoECodigo(criada.Id, DividendoDoExterior.TiposDoExterior[_novoTipoEscolhido - 1].GrupoECodigo);
        // The type and country pickers go back to "a escolher depois" before the other fields are
        // cleared.
        NovoTipoEscolhido = 0;
        NovoPaisEscolhido = 0;
        // The request for the new ticker is started and kept in UltimoPedido, without being
        // awaited.
        if (_pedido is not null && criada.Ticker is { Length: > 0 } t)
            UltimoPedido = _pedido.PedirAsync([(t, "eua")]);

        NovoNomeAplicacao = "";
        NovoTickerAplicacao = "";
        NovaQuantidadeAplicacao = "";
        RecarregarAplicacoes();
        // After the reload the new holding is found by id, because the order comes from Listar. If
        // it is not found, the first holding is chosen.
        var idx = -1;
        for (var i = 0; i < Aplicacoes.Count; i++)
            if (Aplicacoes[i].Id == criada.Id) { idx = i; break; }
        AplicacaoEscolhida = idx < 0 ? 0 : idx;
        ResultadoLancamento = $"Aplicação «{criada.Nome}» ({criada.Moeda}) criada. Registre os eventos dela na aba «Eventos».";
        IrParaAba(AbaEventosId);
        Notificar();
    });
    private RelayCommand? _cmdCriarAplicacaoCommand;

    // — Movimentos (aporte/alienação em unidades) ——————————————————

    public IReadOnlyList<string> TiposDeEvento { get; } = new[]
    {
        "Rendimento (ganho ou perda)",
        "Imposto pago no exterior",
        "Aporte (compra de unidades)",
        "Alienação (venda de unidades)",
    };

    /// <summary>
    /// Index into TiposDeEvento: 0 income, 1 tax paid abroad, 2 buy, 3 sell. EhImposto and
    /// EhMovimento derive from it, and CorrigirEventoCommand maps stored types back to it.
    /// </summary>
    private int _tipoEvento;
    private string _quantidadeEvento = "";
    private bool _impostoReembolsavel;
    private string _quantidadeDaAbertura = "";

    /// <summary>
    /// Raises EhImposto and EhMovimento so the view can show the quantity field for buys and sells
    /// and the refundable box for tax.
    /// </summary>
    public int TipoEvento
    {
        get => _tipoEvento;
        set
        {
            SetProperty(ref _tipoEvento, value);
            OnPropertyChanged(nameof(EhImposto));
            OnPropertyChanged(nameof(EhMovimento));
        }
    }
    public bool EhImposto => _tipoEvento == 1;
    // aporte e alienação levam QUANTIDADE (unidades).
    public bool EhMovimento => _tipoEvento is 2 or 3;
    public string QuantidadeEvento { get => _quantidadeEvento; set => SetProperty(ref _quantidadeEvento, value); }
    /// <summary>
    /// One row per holding that has buys or sells, rebuilt by RecarregarCustos.
    /// </summary>
    public ObservableCollection<CustoExteriorLinhaVM> Custos { get; } = new();
    public bool TemCustos => Custos.Count > 0;

    private string _dataEvento = "";
    private string _valorEvento = "";
    /// <summary>
    /// A date change here calls AoEscolherData with the chosen holding's currency, not the
    /// single-event screen's currency.
    /// </summary>
    public string DataEvento
    {
        get => _dataEvento;
        set { if (SetProperty(ref _dataEvento, value)) AoEscolherData(MoedaDoLancamento, value); }
    }
    public string ValorEvento { get => _valorEvento; set => SetProperty(ref _valorEvento, value); }
    public bool ImpostoReembolsavel { get => _impostoReembolsavel; set => SetProperty(ref _impostoReembolsavel, value); }
    public string? ResultadoLancamento { get; private set; }
    // A quantidade da posição de 31/12 que veio da declaração pode ser
    // corrigida aqui: o custo declarado não muda.
    public string QuantidadeDaAbertura { get => _quantidadeDaAbertura; set => SetProperty(ref _quantidadeDaAbertura, value); }

    /// <summary>
    /// A posição de 31/12 da aplicação escolhida, lançada pela declaração importada.
    /// </summary>
    private (long Id, string Data, string? Quantidade)? AberturaDaEscolhida()
    {
        // Returns the most recent buy that a "dirpf" import created for the chosen holding, by
        // latest date and then highest id. It is null when there is no such row or no holding at
        // all.
        if (Aplicacoes.Count == 0) return null;
        var app = Aplicacoes[Math.Clamp(AplicacaoEscolhida, 0, Aplicacoes.Count - 1)];
        // O APORTE da declaração carrega a DATA E a quantidade da posição de 31/12.
        return _conn.QueryFirstOrDefault<(long Id, string Data, string? Quantidade)?>(
            "SELECT e.id, e.data, e.quantidade FROM evento_exterior e "
            + "JOIN origem_import o ON o.id = e.origem_id "
            + "WHERE e.aplicacao_exterior_id=@id AND e.tipo='aporte' AND o.tipo='dirpf' "
            + "ORDER BY e.data DESC, e.id DESC LIMIT 1", new { id = app.Id });
    }

    /// <summary>
    /// Turns yyyy-MM-dd into dd/MM/yyyy and returns any other text unchanged.
    /// </summary>
    private static string DiaBr(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
        ? d.ToString("dd/MM/yyyy", Br) : iso;

    /// <summary>
    /// Runs its query on every read. It is empty when the holding has no imported opening position.
    /// The stored invariant quantity is shown in pt-BR with up to five decimals.
    /// </summary>
    public string TextoDaAbertura
    {
        get
        {
            var a = AberturaDaEscolhida();
            return a is null ? ""
                : $"A posição de {DiaBr(a.Value.Data)} veio da declaração com " +
                  $"{(a.Value.Quantidade is { } q && decimal.TryParse(q, System.Globalization.NumberStyles.Number,
                      System.Globalization.CultureInfo.InvariantCulture, out var qd)
                      ? qd.ToString("0.#####", Br) : "sem quantidade")} unidades. " +
                  "Se a quantidade estiver errada (confira no extrato da corretora), " +
                  "corrija aqui: o custo declarado não muda.";
        }
    }

    /// <summary>
    /// Changes only the quantity of the imported opening buy, after replaying all buys and sells
    /// with the new value. The cost in reais stays as imported.
    /// </summary>
    public RelayCommand CorrigirAberturaCommand => _cmdCorrigirAbertura ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoLancamento = ex.Message; Notificar(); return; }

        if (AberturaDaEscolhida() is not { } ab)
        {
            ResultadoLancamento = "Esta aplicação não tem posição que veio da declaração.";
            Notificar();
            return;
        }
        // The quantity is read in pt-BR, so "9,88826" is accepted, while zero or a negative value
        // is refused.
        if (!decimal.TryParse((QuantidadeDaAbertura ?? "").Trim(), System.Globalization.NumberStyles.Number, Br, out var qtd) || qtd <= 0m)
        {
            ResultadoLancamento = $"Quantidade ilegível: «{QuantidadeDaAbertura}». Informe as unidades (ex.: 9,88826).";
            Notificar();
            return;
        }
        var app = Aplicacoes[Math.Clamp(AplicacaoEscolhida, 0, Aplicacoes.Count - 1)];

        // NÃO se grava antes de provar: a prova é reprocessar os eventos com a
        // quantidade nova — se uma venda ficar descoberta, a quantidade não é esta.
        try
        {
            // The replay swaps in the new quantity for the opening event's id and parses every
            // other quantity from invariant text. An ArgumentException from the engine means a
            // later sale would be uncovered, and then nothing is written.
            ExteriorCustoMotor.Posicao(_eventos.PorAplicacao(app.Id)
                .Where(e => e.Tipo is "aporte" or "alienacao")
                .Select(e => new MovimentoExterior(e.Tipo, e.Data,
                    e.Id == ab.Id ? qtd : decimal.Parse(e.Quantidade ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                    e.ValorBrl))
                .ToList());
        }
        catch (ArgumentException x)
        {
            ResultadoLancamento = $"Não corrigido: com {qtd.ToString("0.#####", Br)} unidades em {DiaBr(ab.Data)}, {x.Message}";
            Notificar();
            return;
        }

        // Only the quantity column of that one row is updated, and it is written as invariant text
        // to match how quantities are read back.
        _conn.Execute("UPDATE evento_exterior SET quantidade=@q WHERE id=@id",
            new { q = qtd.ToString(System.Globalization.CultureInfo.InvariantCulture), id = ab.Id });
        ResultadoLancamento =
            $"«{app.Nome}»: a posição de {DiaBr(ab.Data)} passou a {qtd.ToString("0.#####", Br)} unidades " +
            "(o custo declarado ficou). " +
            "Se uma venda tinha ficado de fora por causa dela, leia os arquivos da Avenue de novo: a venda entra.";
        // The field is cleared, and the cost rows and the opening text are refreshed to show the
        // new quantity.
        QuantidadeDaAbertura = "";
        RecarregarCustos();
        OnPropertyChanged(nameof(TextoDaAbertura));
        Notificar();
    });
    private RelayCommand? _cmdCorrigirAbertura;

    // — Movimentos que balançam: aporte e alienação (unidades) ——————

    public RelayCommand LancarEventoCommand => _cmdLancarEventoCommand ??= new RelayCommand(LancarEvento);
    private RelayCommand? _cmdLancarEventoCommand;

    /// <summary>
    /// Records one event for the chosen holding. The checks run in order: write access, a chosen
    /// holding, the correction guard, the patrimony guard for buys and sells, date, amount, then
    /// the quote with its weekend fallback and origin check. It then takes either the buy/sell
    /// branch, which replays the position, or the income/tax branch. A correction is completed only
    /// after the new row is inserted.
    /// </summary>
    private void LancarEvento()
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoLancamento = ex.Message; Notificar(); return; }

        if (Aplicacoes.Count == 0)
        {
            ResultadoLancamento = "Crie primeiro a aplicação no exterior (nome e moeda) — o evento pertence a uma.";
            Notificar();
            return;
        }

        // The index is clamped, so an out-of-range selection records on the first or the last
        // holding.
        var app = Aplicacoes[Math.Clamp(AplicacaoEscolhida, 0, Aplicacoes.Count - 1)];

        var recusa = RecusaDaCorrecao(app);
        if (recusa is not null)
        {
            ResultadoLancamento = recusa;
            Notificar();
            return;
        }

        // AtivosDoPatrimonio maps a holding id to a tuple whose first item is the asset type, and
        // OndeMoraOSaldo turns that type into the screen where the balance is kept.
        if (EhMovimento && _aplicacoes.AtivosDoPatrimonio().TryGetValue(app.Id, out var doPatrimonio))
        {
            ResultadoLancamento =
                $"O saldo de «{app.Nome}» fica em {OndeMoraOSaldo(doPatrimonio.Item1)}: aporte e venda são " +
                "registrados lá (aqui o saldo contaria duas vezes). " +
                "Aqui entram o rendimento e o imposto pago no exterior, para a apuração do ano. Nada foi gravado.";
            Notificar();
            return;
        }

        var dataIso = DataDoDominio.LerParaIso(DataEvento);
        if (dataIso is null)
        {
            ResultadoLancamento = "Data inválida — use dd/mm/aaaa (é a data do FATO GERADOR, que escolhe a PTAX).";
            Notificar();
            return;
        }

        // Dinheiro em campo de tela: mesmo critério da tela normal
        // (DinheiroDigitado.Ler).
        var lidoEvento = DinheiroDigitado.Ler(ValorEvento, permiteNegativo: true);
        // Zero is never an event. A negative amount passes here as a loss but is refused below for
        // tax and for buys and sells.
        if (!lidoEvento.EhOk || lidoEvento.Valor == 0m)
        {
            ResultadoLancamento = (lidoEvento.Mensagem ?? "Valor inválido.")
                + " (Negativo = perda; zero não é evento.)";
            Notificar();
            return;
        }
        var valorEvento = lidoEvento.Valor;
        if (EhImposto && valorEvento < 0m)
        {
            ResultadoLancamento = "Imposto pago não pode ser negativo — estorno de imposto ainda não é modelado (lance como reembolsável).";
            Notificar();
            return;
        }

        var data = dataIso;
        // Imposto pago no exterior: PTAX de COMPRA do dia do pagamento.
        var deCompra = EhImposto && !EhMovimento;
        // Tax paid abroad reads the buy-quote key, and every other type reads the sell quote under
        // the bare currency.
        var cotacao = _cotacoes.Oficial(deCompra ? ChaveDeCotacao.PtaxCompra(app.Moeda) : app.Moeda, data);
        // Sem cotação e fato gerador em fim de semana: recua ao dia útil anterior.
        if (cotacao is null
            && DateOnly.TryParse(data, out var deData)
            && deData.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            // Saturday steps back one day and Sunday two. The event keeps the typed date and
            // stores the Friday quote's value, without any step-back note.
            var anterior = deData.AddDays(deData.DayOfWeek == DayOfWeek.Saturday ? -1 : -2)
                .ToString("yyyy-MM-dd");
            cotacao = _cotacoes.Oficial(deCompra ? ChaveDeCotacao.PtaxCompra(app.Moeda) : app.Moeda, anterior);
        }
        // Tax without a buy quote gets its own message, pointing to the fetch and to the manual
        // buy-quote option.
        if (cotacao is null && deCompra)
        {
            ResultadoLancamento =
                $"Sem a PTAX de compra de {app.Moeda} em {DataDoDominio.ParaTela(data)}: o imposto pago lá fora se converte " +
                "pela cotação de compra do dia do pagamento. Busque a PTAX (o servidor tem a de compra desde 30/07/2026) ou grave a cotação à mão marcando «É a PTAX de compra».";
            Notificar();
            return;
        }
        if (cotacao is null)
        {
            ResultadoLancamento =
                $"Sem PTAX de {app.Moeda} em {DataDoDominio.ParaTela(data)} — informe a cotação para lançar " +
                "(sem cotação não se grava câmbio).";
            Notificar();
            return;
        }
        // The same origin check as in ApurarEvento: a quote not accepted for "Bacen" stops the
        // event before any write.
        if (!ProvedorCanonico.AceitaNoFiscal(cotacao, "Bacen"))
        {
            ResultadoLancamento =
                $"A cotação de {app.Moeda} em {DataDoDominio.ParaTela(data)} não veio do Banco Central " +
                $"({(string.IsNullOrWhiteSpace(cotacao.Provedor) ? "procedência desconhecida" : cotacao.Provedor)}) — " +
                "o lançamento fiscal não usa cotação aproximada.";
            Notificar();
            return;
        }

        if (EhMovimento)
        {
            if (valorEvento < 0m)
            {
                ResultadoLancamento = "Aporte e alienação levam o TOTAL pago ou recebido na moeda — positivo (a perda aparece no ganho da alienação, não no valor).";
                Notificar();
                return;
            }
            // Units are read in pt-BR, so "2,5" is two and a half, and zero is refused.
            if (!decimal.TryParse((QuantidadeEvento ?? "").Trim(), System.Globalization.NumberStyles.Number, Br, out var qtd) || qtd <= 0m)
            {
                ResultadoLancamento = $"Quantidade ilegível: «{QuantidadeEvento}». Informe as unidades (ex.: 15 ou 2,5).";
                Notificar();
                return;
            }
            var tipoMov = _tipoEvento == 2 ? "aporte" : "alienacao";
            // Cost or proceeds in reais is the amount times the sell quote, rounded to cents away
            // from zero. For example, 100 × 5.43215 gives 543.215, which becomes 543.22.
            var brlMov = decimal.Round(valorEvento * cotacao.Valor, 2, MidpointRounding.AwayFromZero);

            // O motor de custo recusa a venda que a posição não cobre.
            PosicaoExteriorPorCusto posicaoNova;
            try
            {
                // The replay leaves out the event under correction and appends the new movement at
                // the end. The engine throws ArgumentException for a sale the position does not
                // cover.
                posicaoNova = ExteriorCustoMotor.Posicao(
                    new List<MovimentoExterior>(MovimentosDe(app.Id, semOEvento: _corrigindo?.Id))
                    { new(tipoMov, data, qtd, brlMov) });
            }
            catch (ArgumentException ex)
            {
                // ParamName é interno e vaza no texto; o resto da frase é o
                // diagnóstico útil («possui só 9 unidade(s)»).
                ResultadoLancamento = "Não lançado: "
                    + (ex.ParamName != null
                        ? ex.Message.Replace($" (Parameter '{ex.ParamName}')", "")
                        : ex.Message);
                Notificar();
                return;
            }

            // A repetição confere pelo que o operador DIGITOU: a mesma operação,
            // a mesma data, o mesmo valor (em moeda) e as mesmas unidades.
            if (!ConfereRepeticao(app, tipoMov, data, valorEvento, qtd))
                return;

            // The new row is inserted first and ConcluirCorrecao removes the corrected one
            // afterwards, so the replay above already counted the position without it.
            _eventos.Inserir(EventoExterior.Novo(
                app.Id, tipoMov, data, valorEvento, cotacao.Valor, brlMov, quantidade: qtd));
            var mov = ConcluirCorrecao();
            var dataBr = DataDoDominio.ParaTela(data);
            if (tipoMov == "aporte")
            {
                ResultadoLancamento =
                    $"Aporte lançado: {qtd.ToString("0.####", Br)} unidades por {valorEvento.ToString("N2", Br)} {app.Moeda} em {dataBr} " +
                    $"(PTAX venda {cotacao.Valor.ToString("N4", Br)} → custo {brlMov.ToString("N2", Br)} BRL). " +
                    $"Posição: {posicaoNova.Quantidade.ToString("0.####", Br)} unidades, custo {posicaoNova.CustoBrl.ToString("N2", Br)} ({posicaoNova.CustoMedioBrl.ToString("N4", Br)}/un.).";
            }
            else
            {
                // Finds the sale just added by matching date, quantity and reais, and falls back
                // to the last sale in the list when nothing matches.
                var aliMov = posicaoNova.Alienacoes.LastOrDefault(a => a.Data == data && a.Quantidade == qtd && a.ValorBrl == brlMov)
                             ?? posicaoNova.Alienacoes[^1];
                // The year in the message is the first four characters of the ISO date.
                var anoAli = data[..4];
                ResultadoLancamento =
                    $"Alienação lançada: {qtd.ToString("0.####", Br)} unidades por {valorEvento.ToString("N2", Br)} {app.Moeda} em {dataBr} " +
                    $"(PTAX venda {cotacao.Valor.ToString("N4", Br)} → {brlMov.ToString("N2", Br)} BRL) · custo médio das unidades vendidas {aliMov.CustoBrl.ToString("N2", Br)} · " +
                    (aliMov.GanhoBrl >= 0m
                        ? $"ganho {aliMov.GanhoBrl.ToString("N2", Br)} — entra na apuração anual de {anoAli} " +
                          "(Lei 14.754, art. 2º, § 1º: 15 % na Declaração de Ajuste Anual (DAA), não DARF mensal)."
                        : $"perda {(-aliMov.GanhoBrl).ToString("N2", Br)} — compensa na apuração anual de {anoAli} " +
                          "e o que sobrar transporta (Lei 14.754, art. 9º).");
            }
            ResultadoLancamento += mov;
            ValorEvento = "";
            QuantidadeEvento = "";
            RecarregarCustos();
            RecarregarEventosDaEscolhida();
            Notificar();
            return;
        }

        // Anything that is not a tax event and not a buy or sell is stored as income.
        var tipo = EhImposto ? "imposto_pago" : "rendimento";
        // A corrected buy or sale that becomes income or tax leaves the position, so it is rebuilt
        // without that event first, and the correction is refused if the rebuild fails.
        var quebra = _corrigindo is null ? null : MovimentoQueQuebraAPosicao(app.Id, _corrigindo.Id, null);
        if (quebra is not null)
        {
            ResultadoLancamento = "Não lançado: sem " + _corrigindo!.ComArtigo + ", " + quebra;
            Notificar();
            return;
        }
        // Income and tax are compared without a quantity, so only type, date and currency amount
        // count as a repeat.
        if (!ConfereRepeticao(app, tipo, data, valorEvento, null)) return;

        // Reais are stored rounded to cents. The refundable flag is stored only for tax and is
        // null for income.
        _eventos.Inserir(EventoExterior.Novo(app.Id, tipo, data, valorEvento, cotacao.Valor,
            decimal.Round(valorEvento * cotacao.Valor, 2, MidpointRounding.AwayFromZero),
            impostoReembolsavel: EhImposto ? ImpostoReembolsavel : null));
        ResultadoLancamento =
            $"Lançado: {TiposDeEvento[TipoEvento]} de {valorEvento.ToString("N2", Br)} {app.Moeda} " +
            $"em {DataDoDominio.ParaTela(data)} (PTAX {(deCompra ? "de compra " : "")}{cotacao.Valor.ToString("N4", Br)} → {(valorEvento * cotacao.Valor).ToString("N2", Br)} BRL).";
        ResultadoLancamento += ConcluirCorrecao();
        ValorEvento = "";
        ImpostoReembolsavel = false;
        RecarregarEventosDaEscolhida();
        Notificar();
    }

    /// <summary>
    /// Reloads the holdings and everything derived from them, in order: people (which also resyncs
    /// declarants), the labels, the chosen index re-sent through -1, positions, costs, the form
    /// currency and the event list.
    /// </summary>
    private void RecarregarAplicacoes()
    {
        Aplicacoes.Clear();
        foreach (var a in _aplicacoes.Listar()) Aplicacoes.Add(a);
        OnPropertyChanged(nameof(SemAplicacoes));
        RecarregarPessoas();
        OnPropertyChanged(nameof(RotulosDeAplicacao));
        // A new list clears the box's choice, and the binding skips a repeated value: the chosen
        // index is sent again through -1, so the box shows it.
        var escolhida = _aplicacaoEscolhida;
        _aplicacaoEscolhida = -1;
        OnPropertyChanged(nameof(AplicacaoEscolhida));
        _aplicacaoEscolhida = escolhida;
        OnPropertyChanged(nameof(AplicacaoEscolhida));
        RecarregarPosicoes();
        RecarregarCustos();
        MoedaDaAplicacao();
        RecarregarEventosDaEscolhida();
    }

    /// <summary>
    /// Aportes e alienações da aplicação, na forma do motor de custo.
    /// <paramref name="semOEvento"/> é a correção: o evento corrigido sai da
    /// conta antes do novo entrar.
    /// </summary>
    private IReadOnlyList<MovimentoExterior> MovimentosDe(long aplicacaoId, long? semOEvento = null) =>
        _eventos.PorAplicacao(aplicacaoId)
            .Where(e => e.Tipo is "aporte" or "alienacao" && e.Id != semOEvento)
            .Select(e => new MovimentoExterior(e.Tipo, e.Data,
                decimal.Parse(e.Quantidade ?? "0", CultureInfo.InvariantCulture), e.ValorBrl))
            .ToList();

    /// <summary>
    /// Rebuilds cost rows from scratch. Only holdings with at least one buy or sell get a row.
    /// </summary>
    private void RecarregarCustos()
    {
        Custos.Clear();
        foreach (var app in Aplicacoes)
        {
            var movimentos = MovimentosDe(app.Id);
            if (movimentos.Count != 0)
                Custos.Add(new CustoExteriorLinhaVM(app, ExteriorCustoMotor.Posicao(movimentos)));
        }
        OnPropertyChanged(nameof(Custos));
        OnPropertyChanged(nameof(TemCustos));
    }

    /// <summary>
    /// One label per holding, in the same order as Aplicacoes so the picker index matches. Each
    /// label shows the name and currency, the owner or "sem pessoa", and where the balance lives
    /// when the holding is linked to patrimony.
    /// </summary>
    public IReadOnlyList<string> RotulosDeAplicacao
    {
        get
        {
            var ligadas = _aplicacoes.AtivosDoPatrimonio();
            return Aplicacoes.Select(a =>
                    a.Nome + " (" + a.Moeda + ")"
                    + (a.PessoaId is { } pid && _nomesDePessoa.TryGetValue(pid, out var nome) ? " · de " + nome : " · sem pessoa")
                    + (ligadas.TryGetValue(a.Id, out var ativo) ? " · o saldo fica em " + OndeMoraOSaldo(ativo.Item1) : ""))
                .ToList();
        }
    }

    /// <summary>
    /// "cripto" and "conta" have their own screens, and every other asset type maps to loans
    /// granted.
    /// </summary>
    public static string OndeMoraOSaldo(string ativoTipo) => ativoTipo switch
    {
        "cripto" => "Investimentos › Criptos",
        "conta" => "Cadastros › Contas (o extrato da conta no exterior)",
        _ => "Investimentos › Empréstimos concedidos",
    };

    // — Pessoa da aplicação e declarante ————————————————————————————

    public const string RotuloConsolidado = "Consolidado (todos os declarantes)";

    private PessoaOpcao? _pessoaDaAplicacao;
    private SelecaoDePessoa? _selecao;
    /// <summary>
    /// Names of all people from ListarTodas, used for labels and messages. The owner options come
    /// from Listar instead.
    /// </summary>
    private Dictionary<long, string> _nomesDePessoa = new();
    /// <summary>
    /// Declarante indexes this list. An index equal to its Count selects the consolidated label,
    /// which RotulosDoDeclarante always adds last.
    /// </summary>
    private IReadOnlyList<PessoaOpcao> _declarantesDoAnual = Array.Empty<PessoaOpcao>();
    private string _anoAnual;
    private int _declarante;
    private string _avisoAnual = "";

    public IReadOnlyList<PessoaOpcao> PessoasDaAplicacao { get; private set; } = Array.Empty<PessoaOpcao>();

    public PessoaOpcao? PessoaDaAplicacao
    {
        get => _pessoaDaAplicacao;
        set => SetProperty(ref _pessoaDaAplicacao, value);
    }

    public bool TemPessoas => PessoasDaAplicacao.Count > 0;

    public string AvisoSemPessoa => TemPessoas
        ? ""
        : "Nenhuma pessoa cadastrada: a aplicação nasce sem dono e não entra na ficha Bens e Direitos no Exterior de ninguém. Cadastre a pessoa em Cadastros › Pessoas e dependentes e use «Vincular à pessoa escolhida».";

    /// <summary>
    /// Setting the outer screen's person reloads people, so that person becomes the default owner
    /// and declarant when nothing else was picked.
    /// </summary>
    public SelecaoDePessoa? Selecao
    {
        get => _selecao;
        set
        {
            _selecao = value;
            RecarregarPessoas();
            OnPropertyChanged(nameof(RotulosDeAplicacao));
        }
    }

    /// <summary>
    /// Keeps the previous owner by id, or else the outer selection. When exactly one person exists,
    /// that person is preselected. It then resyncs declarants for the typed year, keeping the
    /// previous declarant when possible.
    /// </summary>
    private void RecarregarPessoas()
    {
        var antes = PessoaDaAplicacao?.Id ?? _selecao?.Id;
        // Read before anything is reloaded, because SincronizarDeclarantes replaces the list that
        // DeclaranteDoAno indexes.
        var declaranteAntes = DeclaranteDoAno;
        var pessoas = new PessoaRepository(_conn);
        _nomesDePessoa = pessoas.ListarTodas().ToDictionary(p => p.Id, p => p.Nome);
        PessoasDaAplicacao = pessoas.Listar().Select(p => new PessoaOpcao(p.Id, p.Nome)).ToList();
        PessoaDaAplicacao = PessoasDaAplicacao.FirstOrDefault(p => p.Id == antes)
            ?? (PessoasDaAplicacao.Count == 1 ? PessoasDaAplicacao[0] : null);
        OnPropertyChanged(nameof(PessoasDaAplicacao));
        OnPropertyChanged(nameof(TemPessoas));
        OnPropertyChanged(nameof(AvisoSemPessoa));
        SincronizarDeclarantes(
            int.TryParse((AnoAnual ?? "").Trim(), out var ano) ? ano : null,
            declaranteAntes ?? _selecao?.Id);
    }

    /// <summary>
    /// Rebuilds the declarants for the year, with the consolidated label last, so two declarants
    /// give three labels and index 2 means consolidated. The preferred id is kept when present;
    /// otherwise a single declarant is chosen, and otherwise the consolidated entry.
    /// </summary>
    private void SincronizarDeclarantes(int? ano, long? preferido)
    {
        var declarantes = new EspelhoDirpfService(_conn).Declarantes(ano)
            .Select(d => new PessoaOpcao(d.Id, d.Nome))
            .ToList();
        _declarantesDoAnual = declarantes;
        RotulosDoDeclarante = declarantes.Select(p => p.Nome).Append(RotuloConsolidado).ToList();

        long? escolhido = null;
        if (preferido is { } pf && declarantes.Any(p => p.Id == pf))
            escolhido = pf;
        else if (declarantes.Count == 1)
            escolhido = declarantes[0].Id;

        // FindIndex cannot miss here, because escolhido always comes from this same list.
        _declarante = escolhido is { } id ? declarantes.FindIndex(p => p.Id == id) : declarantes.Count;
        OnPropertyChanged(nameof(RotulosDoDeclarante));
        OnPropertyChanged(nameof(Declarante));
    }

    public string AnualPorCpf { get; private set; } = "";
    public bool TemAnualPorCpf => AnualPorCpf.Length > 0;
    public IReadOnlyList<string> RotulosDoDeclarante { get; private set; } = new[] { RotuloConsolidado };

    /// <summary>
    /// Links the chosen holding to the chosen person, then reloads the list so the labels show the
    /// new owner.
    /// </summary>
    public RelayCommand VincularPessoaCommand => _cmdVincularPessoaCommand ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoLancamento = ex.Message; Notificar(); return; }

        // Unlike the event commands, this one does not clamp the index; an out-of-range index asks
        // the user to pick a holding.
        if (AplicacaoEscolhida < 0 || AplicacaoEscolhida >= Aplicacoes.Count)
        {
            ResultadoLancamento = "Escolha a aplicação (o campo «Aplicação») que você quer vincular.";
            Notificar();
            return;
        }
        var pessoa = PessoaDaAplicacao;
        if (pessoa is null)
        {
            ResultadoLancamento = "Escolha a pessoa no campo «Titular» e clique de novo em «Vincular à pessoa escolhida».";
            Notificar();
            return;
        }
        var app = Aplicacoes[AplicacaoEscolhida];
        _aplicacoes.DefinirPessoa(app.Id, pessoa.Id);
        var escolhida = AplicacaoEscolhida;
        RecarregarAplicacoes();
        AplicacaoEscolhida = escolhida;
        ResultadoLancamento = $"«{app.Nome}» agora é de {pessoa.Nome} — entra na ficha Bens e Direitos no Exterior dessa pessoa.";
        Notificar();
    });
    private RelayCommand? _cmdVincularPessoaCommand;

    // — Apuração anual ————————————————————————————————————————————

    public string AnoAnual { get => _anoAnual; set => SetProperty(ref _anoAnual, value); }
    /// <summary>
    /// Index into the declarant labels, where the last label stands for the consolidated view.
    /// </summary>
    public int Declarante { get => _declarante; set => SetProperty(ref _declarante, value); }

    /// <summary>
    /// Null when the consolidated entry, at index Count, or any out-of-range index is chosen.
    /// </summary>
    private long? DeclaranteDoAno =>
        _declarante < 0 || _declarante >= _declarantesDoAnual.Count ? null : _declarantesDoAnual[_declarante].Id;

    /// <summary>
    /// Joins the non-empty warnings with single spaces: no owner, the local year warning, the
    /// non-remunerated contradiction and the declared one.
    /// </summary>
    public string AvisoAnualSemDono =>
        string.Join(" ", new[]
            {
                Anual?.AvisoSemDono ?? "", _avisoAnual, Anual?.AvisoNaoRemunerada ?? "", Anual?.AvisoDeclarado ?? "",
            }
            .Where(t => t.Length > 0));

    /// <summary>
    /// Counts foreign-currency account entries in the year that carry the sale category code and
    /// have no linked foreign event, filtered through DataCalendario.SqlLente. A count of zero
    /// gives empty text.
    /// </summary>
    private string VendasForaDaApuracao(int ano)
    {
        var fora = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM lancamento l JOIN conta c ON c.id = l.conta_id "
            + "JOIN categoria k ON k.id = l.categoria_id "
            + "WHERE c.moeda <> 'BRL' AND k.codigo = 'V2-11-05-04' AND substr(l.data,1,4) = @a AND "
            + DataCalendario.SqlLente("l.data")
            + " AND NOT EXISTS (SELECT 1 FROM evento_exterior e WHERE e.lancamento_id = l.id)",
            new { a = ano.ToString("D4") });
        return fora == 0
            ? ""
            : Plural.De(fora, "venda da conta do exterior ficou", "vendas da conta do exterior ficaram")
              + " fora desta apuração: a posição que o BRABELIX conhece não cobria a venda. "
              + "Confira a quantidade de 31/12 (Corrigir a quantidade de 31/12) e leia os arquivos da corretora de novo.";
    }

    public ApuracaoExteriorAno? Anual { get; private set; }

    /// <summary>
    /// Validates a year from 2000 to 2100, resyncs the declarants for it, and then computes either
    /// for one declarant over the people in scope or for everyone up to that year, appending
    /// warnings to the yearly notice.
    /// </summary>
    public RelayCommand ApurarAnoCommand => _cmdApurarAnoCommand ??= new RelayCommand(() =>
    {
        _avisoAnual = "";
        if (!int.TryParse((AnoAnual ?? "").Trim(), out var ano) || ano < 2000 || ano > 2100)
        {
            Anual = null;
            _avisoAnual = $"Ano inválido: «{AnoAnual}». Use os quatro dígitos do ano-calendário (ex.: 2025).";
            foreach (var p in new[] { nameof(AnualBaseFmt), nameof(AnualImpostoFmt), nameof(AvisoAnualSemDono), nameof(AnualPerdaEntrouFmt), nameof(AnualPerdaTransportarFmt) })
                OnPropertyChanged(p);
            return;
        }

        var escolhido = DeclaranteDoAno;
        SincronizarDeclarantes(ano, escolhido);
        // If the previous choice is not a declarant that year, the resync moved away from it, and
        // the warning says that person's result goes into their declarant's.
        if (escolhido is { } quem && DeclaranteDoAno != quem)
            _avisoAnual = $"{_nomesDePessoa.GetValueOrDefault(quem, "A pessoa escolhida")} não declara em {ano} (era dependente em 31/12): a apuração dela entra na de quem a declara.";

        AnualPorCpf = "";
        try
        {
            if (DeclaranteDoAno is { } titular)
            {
                var escopo = new EspelhoDirpfService(_conn).EscopoDoAno(ano, titular, false).Pessoas;
                // The titular goes first and the others follow by id, so a scope of {7, 3, 5} with
                // titular 5 becomes 5, 3, 7.
                var (total, porCpf) = _anual.DoDeclarante(ano,
                    escopo.OrderBy(p => p == titular ? 0 : 1).ThenBy(p => p).ToList());
                Anual = total;
                // The CPF-by-CPF breakdown is shown only when more than one CPF is in scope.
                if (porCpf.Count > 1)
                    AnualPorCpf = "A soma da declaração, CPF a CPF (cada um com a sua perda, como no Simulador): "
                        + string.Join("; ", porCpf.Select(x =>
                            $"{_nomesDePessoa.GetValueOrDefault(x.Item1, "?")}{(x.Item1 == titular ? "" : " (dependente)")}, " +
                            $"base {x.Item2.Resultado.GanhoBrl.ToString("N2", Br)} e imposto {x.Item2.Resultado.Imposto.ToString("N2", Br)}"))
                        + ".";
            }
            else
            {
                // For the consolidated view, Anual is the last element of the list that ApurarAte
                // returns.
                var anos = _anual.ApurarAte(ano, null);
                Anual = anos[^1];
            }
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the computation clears the result and adds the engine's
            // message to the warning.
            Anual = null;
            _avisoAnual = (_avisoAnual + " A apuração do ano não fecha: " + ex.Message).Trim();
        }
        OnPropertyChanged(nameof(AnualPorCpf));
        OnPropertyChanged(nameof(TemAnualPorCpf));

        // The unmatched-sales notice is added after the computation, whether the computation
        // succeeded or not.
        if (int.TryParse(AnoAnual, out var anoDasVendas))
        {
            var fora = VendasForaDaApuracao(anoDasVendas);
            if (fora is { Length: > 0 })
                _avisoAnual = (_avisoAnual + " " + fora).Trim();
        }
        foreach (var p in new[] { nameof(AnualBaseFmt), nameof(AnualImpostoFmt), nameof(AvisoAnualSemDono), nameof(AnualPerdaEntrouFmt), nameof(AnualPerdaTransportarFmt) })
            OnPropertyChanged(p);
    });
    private RelayCommand? _cmdApurarAnoCommand;

    /// <summary>
    /// Each shows "—" while there is no yearly result and otherwise formats two decimals in pt-BR.
    /// </summary>
    public string AnualBaseFmt => Anual is null ? "—" : Anual.Resultado.GanhoBrl.ToString("N2", Br);
    public string AnualImpostoFmt => Anual is null ? "—" : Anual.Resultado.Imposto.ToString("N2", Br);
    public string AnualPerdaEntrouFmt => Anual is null ? "—" : Anual.PerdaEntrando.ToString("N2", Br);
    public string AnualPerdaTransportarFmt => Anual is null ? "—" : Anual.PerdaSaindo.ToString("N2", Br);

    // — Resultado do evento ————————————————————————————————————————

    public string GanhoBrlFmt => Atual is null ? "—" : Atual.GanhoBrl.ToString("N2", Br);
    public string ImpostoFmt => Atual is null ? "—" : Atual.Imposto.ToString("N2", Br);
    public string CreditoFmt => Atual is null ? "—" : Atual.Credito.ToString("N2", Br);

    /// <summary>
    /// Step-back note for the quote used, from the weekend fallback or from the stored stamp. It is
    /// null when the quote is for the event date itself.
    /// </summary>
    public string? RecuoPtax { get; private set; }

    /// <summary>
    /// Shows the sell quote with four decimals in pt-BR, the quote's own date, and the step-back
    /// note when there is one.
    /// </summary>
    public string PtaxCarimbo => Atual is null
        ? "—"
        : $"PTAX venda {PtaxUsada.ToString("N4", Br)} ({DataPtax}{(RecuoPtax is null ? "" : " · " + RecuoPtax)})";

    /// <summary>
    /// Clears every single-event output, so a run that blocks does not leave the previous result on
    /// screen.
    /// </summary>
    private void Reset()
    {
        Atual = null;
        Bloqueado = false;
        Motivo = null;
        PtaxUsada = 0m;
        DataPtax = null;
        RecuoPtax = null;
        ConversaoDoImposto = null;
        AvisoNaoRemunerada = null;
    }

    /// <summary>
    /// Raises every output of the single-event and recording flows together, because most commands
    /// change several of them at once.
    /// </summary>
    private void Notificar()
    {
        foreach (var p in new[]
                 {
                     nameof(GanhoBrlFmt), nameof(ImpostoFmt), nameof(CreditoFmt), nameof(PtaxCarimbo),
                     nameof(Bloqueado), nameof(Motivo), nameof(ResultadoLancamento), nameof(ConversaoDoImposto),
                     nameof(TemResultadoDoEvento), nameof(TemResultadoLancamento),
                     nameof(AvisoNaoRemunerada), nameof(TemAvisoNaoRemunerada),
                 })
            OnPropertyChanged(p);
    }

    // — Conta remunerada ——————————————————————————————————————————

    public bool ContaRemunerada =>
        AplicacaoEscolhida < 0 || AplicacaoEscolhida >= Aplicacoes.Count
        || _aplicacoes.Remunerada(Aplicacoes[AplicacaoEscolhida].Id);

    /// <summary>
    /// The remunerated toggle shows only for holdings that EhConta treats as an account.
    /// </summary>
    public bool TemContaEscolhida =>
        AplicacaoEscolhida >= 0 && AplicacaoEscolhida < Aplicacoes.Count && EhConta(Aplicacoes[AplicacaoEscolhida]);

    /// <summary>
    /// A holding counts as an account when its type is "conta", its group code starts with "06.",
    /// it is linked to an account, or it is marked non-remunerated. So a holding marked
    /// non-remunerated keeps showing the toggle and can be switched back.
    /// </summary>
    private bool EhConta(AplicacaoExterior a) =>
        a.Tipo == "conta"
        || (_aplicacoes.GruposECodigos().TryGetValue(a.Id, out var grupo) && grupo.StartsWith("06.", StringComparison.Ordinal))
        || _aplicacoes.ContasLigadas().ContainsKey(a.Id)
        || !_aplicacoes.Remunerada(a.Id);

    public RelayCommand AlternarRemuneradaCommand => _cmdAlternarRemunerada ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (Exception ex)
        {
            ResultadoLancamento = ex.Message;
            Notificar();
            // ContaRemunerada is raised even on failure, so a toggle the view has already flipped
            // goes back to the stored value.
            OnPropertyChanged(nameof(ContaRemunerada));
            return;
        }

        if (!TemContaEscolhida)
        {
            ResultadoLancamento = "Escolha a conta (o campo «Aplicação») para marcar se ela rende juros.";
            Notificar();
            return;
        }
        var app = Aplicacoes[AplicacaoEscolhida];
        // The new state is the opposite of the stored one, read fresh from the repository rather
        // than from the view.
        var remunerada = !_aplicacoes.Remunerada(app.Id);
        _aplicacoes.DefinirRemunerada(app.Id, remunerada);
        ResultadoLancamento = remunerada
            ? $"«{app.Nome}» agora é conta remunerada: o rendimento dela entra na apuração do exterior."
            : $"«{app.Nome}» agora é conta NÃO remunerada: a variação cambial do saldo fica fora do IRPF (Lei 14.754/2023, art. 2º, § 3º)."
              + (_anual.ContradicoesDoAno(int.TryParse(AnoAnual, out var ano) ? ano : AnoDoDiaDaTela(), null, null).Contains(app.Nome)
                  ? " Ela tem rendimento lançado: confira, porque conta não remunerada não rende."
                  : "");
        OnPropertyChanged(nameof(ContaRemunerada));
        Notificar();
    });
    private RelayCommand? _cmdAlternarRemunerada;

    /// <summary>
    /// The year of dataHoje, or 0 when its first four characters are not digits.
    /// </summary>
    private int AnoDoDiaDaTela() =>
        _dataHoje.Length >= 4
        && int.TryParse(_dataHoje[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var ano)
            ? ano : 0;

    public string? AvisoNaoRemunerada { get; private set; }
    public bool TemAvisoNaoRemunerada => !string.IsNullOrEmpty(AvisoNaoRemunerada);

    // — Eventos registrados da aplicação escolhida ————————————————————

    public ObservableCollection<EventoExteriorLinhaVM> EventosDaAplicacao { get; } = new();
    public bool TemEventosDaAplicacao => EventosDaAplicacao.Count > 0;

    /// <summary>
    /// The title and the empty-list text follow the same clamped choice as the event list.
    /// </summary>
    public string TituloDosEventos => Aplicacoes.Count == 0
        ? "Eventos registrados"
        : "Eventos registrados de «" + Aplicacoes[Math.Clamp(AplicacaoEscolhida, 0, Aplicacoes.Count - 1)].Nome + "»";

    public string SemEventosTexto => Aplicacoes.Count == 0
        ? "Crie a aplicação na aba «Aplicações»: os eventos dela aparecem aqui."
        : "Nenhum evento registrado nesta aplicação ainda.";

    /// <summary>
    /// Lists the chosen holding's events newest first, by ISO date and then by id, and marks each
    /// one with the reason it cannot be edited.
    /// </summary>
    private void RecarregarEventosDaEscolhida()
    {
        EventosDaAplicacao.Clear();
        if (Aplicacoes.Count > 0)
        {
            var app = Aplicacoes[Math.Clamp(AplicacaoEscolhida, 0, Aplicacoes.Count - 1)];
            // One query per reload fetches link data for every event of the holding, keyed by id.
            // Filhos counts the other events whose rendimento_id points to this one.
            var ligacoes = _conn.Query<(long Id, long? LancamentoId, long? RendimentoId, string? OrigemTipo, long Filhos)>(
                    "SELECT e.id, e.lancamento_id, e.rendimento_id, o.tipo, "
                    + "(SELECT count(*) FROM evento_exterior f WHERE f.rendimento_id = e.id) "
                    + "FROM evento_exterior e LEFT JOIN origem_import o ON o.id = e.origem_id "
                    + "WHERE e.aplicacao_exterior_id=@id", new { id = app.Id })
                .ToDictionary(x => x.Id);

            foreach (var ev in _eventos.PorAplicacao(app.Id)
                         .OrderByDescending(x => x.Data, StringComparer.Ordinal)
                         .ThenByDescending(x => x.Id))
            {
                // An event missing from the query gets the default tuple, so all its links read as
                // null or 0.
                ligacoes.TryGetValue(ev.Id, out var lig);
                string? porQueNaoMexe;
                // Imported events are locked first, with the wording depending on whether the
                // import was "dirpf". Links to a statement entry, to an income, or from child
                // events lock the rest.
                if (ev.OrigemId.HasValue)
                    porQueNaoMexe = lig.OrigemTipo == "dirpf"
                        ? "veio da declaração importada: a quantidade se corrige em «Corrigir a quantidade de 31/12», na aba «Aplicações»"
                        : "veio de um arquivo importado: para tirar, desfaça aquela importação";
                else if (lig.LancamentoId.HasValue || lig.RendimentoId.HasValue || lig.Filhos > 0)
                    porQueNaoMexe = "está ligado a um lançamento do extrato: corrija ou exclua o lançamento no extrato da conta";
                else
                    porQueNaoMexe = null;

                // Stored quantities are parsed with the invariant culture, and an unreadable one
                // shows as no quantity.
                EventosDaAplicacao.Add(new EventoExteriorLinhaVM(
                    ev.Id, app.Id, ev.Tipo, ev.Data, ev.ValorMoeda, ev.ValorBrl,
                    ev.Quantidade is { } q && decimal.TryParse(q, NumberStyles.Number, Inv, out var qd) ? qd : null,
                    ev.ImpostoReembolsavel, app.Moeda, porQueNaoMexe));
            }
        }
        OnPropertyChanged(nameof(TemEventosDaAplicacao));
        OnPropertyChanged(nameof(TituloDosEventos));
        OnPropertyChanged(nameof(SemEventosTexto));
    }

    /// <summary>
    /// Deletes a free-standing event only after showing that the position still balances without
    /// it.
    /// </summary>
    public RelayCommand<EventoExteriorLinhaVM> ExcluirEventoCommand => _cmdExcluirEvento ??= new RelayCommand<EventoExteriorLinhaVM>(linha =>
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoLancamento = ex.Message; Notificar(); return; }

        // A null row is ignored, but only after the write check has run.
        if (linha is null) return;
        if (linha.PorQueNaoMexe is { } porQue)
        {
            ResultadoLancamento = $"Não excluído: {linha.ComArtigo} {porQue}.";
            Notificar();
            return;
        }
        var quebra = MovimentoQueQuebraAPosicao(linha.AplicacaoId, linha.Id, null);
        if (quebra is not null)
        {
            ResultadoLancamento = "Não excluído: sem " + linha.ComArtigo + ", " + quebra;
            Notificar();
            return;
        }

        // The SQL condition repeats the lock checks, so an imported or statement-linked row is
        // never deleted by this statement.
        _conn.Execute("DELETE FROM evento_exterior WHERE id=@id AND origem_id IS NULL AND lancamento_id IS NULL",
            new { id = linha.Id });
        // Deleting the event being corrected ends the correction, so a later record does not try
        // to replace a row that is gone.
        if (_corrigindo?.Id == linha.Id) DesistirDaCorrecaoSemVoz();
        ResultadoLancamento = "Excluído: " + linha.ComArtigo + ". A posição e a apuração do ano passam a contar só os eventos que ficaram.";
        RecarregarCustos();
        RecarregarEventosDaEscolhida();
        Notificar();
    });
    private RelayCommand<EventoExteriorLinhaVM>? _cmdExcluirEvento;

    /// <summary>
    /// Replays buys and sells without semOEvento and with novo appended. It returns null when the
    /// engine accepts them; otherwise it returns the engine's message with the " (Parameter '…')"
    /// tail removed.
    /// </summary>
    private string? MovimentoQueQuebraAPosicao(long aplicacaoId, long? semOEvento, MovimentoExterior? novo)
    {
        var movimentos = MovimentosDe(aplicacaoId, semOEvento).ToList();
        if (novo is not null) movimentos.Add(novo);
        try
        {
            ExteriorCustoMotor.Posicao(movimentos);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.ParamName != null
                ? ex.Message.Replace($" (Parameter '{ex.ParamName}')", "")
                : ex.Message;
        }
    }

    // — Correção de evento ————————————————————————————————————————

    private EventoExteriorLinhaVM? _corrigindo;
    /// <summary>
    /// Key of the last repeat warned about. Submitting the same key again lets the event through,
    /// and any non-repeat clears it.
    /// </summary>
    private string? _repeticaoAvisada;
    /// <summary>
    /// Same two-click scheme for creating a holding, keyed by the upper-cased name and currency.
    /// </summary>
    private string? _nomeRepetidoAvisado;

    public bool EmCorrecao => _corrigindo is not null;

    public string TextoDaCorrecao => _corrigindo is null
        ? ""
        : "Corrigindo " + _corrigindo.ComArtigo + ". Ajuste os campos e clique em «Registrar o evento»: o evento é trocado pelo corrigido.";

    /// <summary>
    /// Loads a free-standing event into the recording form and marks it as under correction, so the
    /// next record replaces it.
    /// </summary>
    public RelayCommand<EventoExteriorLinhaVM> CorrigirEventoCommand => _cmdCorrigirEvento ??= new RelayCommand<EventoExteriorLinhaVM>(linha =>
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoLancamento = ex.Message; Notificar(); return; }

        if (linha is null) return;
        if (linha.PorQueNaoMexe is { } porQue)
        {
            ResultadoLancamento = $"Não se corrige aqui: {linha.ComArtigo} {porQue}.";
            Notificar();
            return;
        }

        _corrigindo = linha;
        // The type is set before the date, because DataEvento's setter calls AoEscolherData, which
        // reads EhImposto to decide whether a buy quote is also needed.
        TipoEvento = linha.Tipo switch
        {
            "imposto_pago" => 1,
            "aporte" => 2,
            "alienacao" => 3,
            _ => 0,
        };
        // The amount is shown with two decimals in pt-BR, which is also the format
        // DinheiroDigitado reads back.
        ValorEvento = linha.ValorMoeda.ToString("N2", Br);
        QuantidadeEvento = linha.Quantidade is { } q ? q.ToString("0.######", Br) : "";
        ImpostoReembolsavel = linha.ImpostoReembolsavel ?? false;
        DataEvento = linha.DataFmt;
        // A repeat warning left from before the correction is discarded, so the corrected event
        // gets its own check.
        _repeticaoAvisada = null;
        NotificarCorrecao();
    });
    private RelayCommand<EventoExteriorLinhaVM>? _cmdCorrigirEvento;

    public RelayCommand DesistirDaCorrecaoCommand => _cmdDesistirDaCorrecao ??= new RelayCommand(() =>
    {
        DesistirDaCorrecaoSemVoz();
        ValorEvento = "";
        QuantidadeEvento = "";
        ResultadoLancamento = "Correção desfeita: o evento ficou como estava.";
        Notificar();
    });
    private RelayCommand? _cmdDesistirDaCorrecao;

    private void DesistirDaCorrecaoSemVoz()
    {
        _corrigindo = null;
        NotificarCorrecao();
    }

    private void NotificarCorrecao()
    {
        foreach (var p in new[] { nameof(EmCorrecao), nameof(TextoDaCorrecao) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// A correction can only be recorded on the same holding. Recording on another one is refused
    /// until the user picks it or gives up.
    /// </summary>
    private string? RecusaDaCorrecao(AplicacaoExterior app) =>
        _corrigindo is null || _corrigindo.AplicacaoId == app.Id
            ? null
            : "A correção é de um evento de outra aplicação: escolha-a no campo «Aplicação» ou clique em «Desistir da correção».";

    /// <summary>
    /// Deletes the corrected row after the new one has been inserted, using the same lock
    /// conditions as deletion, and returns a sentence to append to the result. With no correction
    /// active it returns empty text.
    /// </summary>
    private string ConcluirCorrecao()
    {
        var corrigido = _corrigindo;
        if (corrigido is null) return "";
        _conn.Execute("DELETE FROM evento_exterior WHERE id=@id AND origem_id IS NULL AND lancamento_id IS NULL",
            new { id = corrigido.Id });
        DesistirDaCorrecaoSemVoz();
        return " Ele substitui " + corrigido.ComArtigo + ".";
    }

    /// <summary>
    /// Two-click guard against duplicates. An existing event, other than the one under correction,
    /// with the same type, date, currency amount and, for buys and sells, the same quantity blocks
    /// the first attempt and stores a key such as "12|aporte|&lt;date&gt;|100|10". The same key on
    /// the next attempt passes and clears it.
    /// </summary>
    private bool ConfereRepeticao(AplicacaoExterior app, string tipo, string data, decimal valor, decimal? quantidade)
    {
        var igual = _eventos.PorAplicacao(app.Id).FirstOrDefault(e =>
            e.Id != _corrigindo?.Id && e.Tipo == tipo && e.Data == data && e.ValorMoeda == valor
            && (quantidade is null
                || (e.Quantidade is { } q && decimal.TryParse(q, NumberStyles.Number, Inv, out var qd) && qd == quantidade)));
        if (igual is null)
        {
            _repeticaoAvisada = null;
            return true;
        }

        var chave = $"{app.Id}|{tipo}|{data}|{valor.ToString(Inv)}|{quantidade?.ToString(Inv)}";
        if (_repeticaoAvisada == chave)
        {
            _repeticaoAvisada = null;
            return true;
        }
        _repeticaoAvisada = chave;
        ResultadoLancamento =
            $"Já existe um evento igual em «{app.Nome}»: {EventoExteriorLinhaVM.NomeDoTipo(tipo)} de {DataDoDominio.ParaTela(data)}, {valor.ToString("N2", Br)} {app.Moeda}"
            + (quantidade is { } qt ? ", " + qt.ToString("0.######", Br) + " unidades" : "")
            + ". Nada foi gravado. Se é outro evento, clique de novo em «Registrar o evento»; se é o mesmo, confira a lista «Eventos registrados».";
        Notificar();
        return false;
    }

    /// <summary>
    /// Names are matched case-insensitively in the current culture, whatever the currency, but the
    /// key includes the currency, so changing the currency brings the warning back.
    /// </summary>
    private bool ConfereNomeRepetido(string nome, string moeda)
    {
        var existente = Aplicacoes.FirstOrDefault(a =>
            string.Equals(a.Nome.Trim(), nome.Trim(), StringComparison.CurrentCultureIgnoreCase));
        if (existente is null)
        {
            _nomeRepetidoAvisado = null;
            return true;
        }

        var chave = nome.Trim().ToUpperInvariant() + "|" + moeda;
        if (_nomeRepetidoAvisado == chave)
        {
            _nomeRepetidoAvisado = null;
            return true;
        }
        _nomeRepetidoAvisado = chave;
        ResultadoLancamento =
            $"Já existe a aplicação «{existente.Nome}» ({existente.Moeda}). Nada foi criado. Se é outra, clique de novo em «Criar aplicação»; " +
            "se é a mesma, escolha-a na aba «Eventos» e registre lá.";
        Notificar();
        return false;
    }

    /// <summary>
    /// pt-BR formats every amount shown and reads typed quantities; the invariant culture reads and
    /// writes stored quantities and builds the repeat keys.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// ToString returns the name, so pickers bound to these options show the person's name.
    /// </summary>
    public sealed record PessoaOpcao(long Id, string Nome)
    {
        public override string ToString() => Nome;
    }
}
