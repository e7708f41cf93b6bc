/*
 * Drives the portfolio screen over one SQLite connection. Recarregar reads domestic positions for
 * the cutoff and the effective quote date, optionally for one holder, then rebuilds in order: the
 * grid with class headers, the totals, foreign positions, the consolidated top cards, charts, CVM
 * notices and the implantation check. AtualizarCotacoesAsync pulls the server snapshot, the B3
 * block and the month's closings, writes them into the local quote table, then calls Recarregar.
 * _dataEfetiva is shared state: it starts as the requested date and moves to the date of any B3
 * block written, so later reloads price positions at that date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Also exposes the current grid row as a generic ItemSelecionado through IOfereceSelecao.
/// </summary>
public sealed class CarteiraViewModel : ViewModelBase, IOfereceSelecao
{
    private readonly CarteiraService _carteira;
    private readonly CotacaoLocalRepository _cotacoes;
    private readonly EventoExteriorRepository _eventosDoExterior;
    private readonly Data.Services.SincronizacaoService _sinc;
    private readonly ISnapshotFonte _fonte;
    /// <summary>
    /// Cutoff date passed to every service and repository query, both when reading and when
    /// updating.
    /// </summary>
    private readonly string _corte;
    /// <summary>
    /// Date requested from the servers by AtualizarCommand; it never changes after construction.
    /// </summary>
    private readonly string _dataCotacao;
    /// <summary>
    /// Quote date used to price the domestic portfolio; equals _dataCotacao until a B3 item is
    /// written, then holds that block's date.
    /// </summary>
    private string _dataEfetiva;
    /// <summary>
    /// Every repository and service here uses this one connection.
    /// </summary>
    private readonly SqliteConnection _conn;

    public ObservableCollection<LinhaCarteiraVM> Linhas { get; } = new();

    /// Carimbo exibido quando a carteira tem cotação gravada na base local
    /// mas nunca houve a primeira sincronização com o servidor.
    public const string CarimboSemSincronizacaoComCotacoes =
        "Cotações: nenhuma sincronização ainda; os valores usam as cotações já gravadas na base (a data de cada uma aparece junto da tabela)";

    /// <summary>
    /// Appended to top-card values that sum only quoted assets (see ParcialDoTopo).
    /// </summary>
    public const string MarcaDoParcial = "(parcial)";
    public const string NotaDosGraficosParciais = "os gráficos somam só o que tem cotação";
    public const string TituloDaRosca = "Onde está o dinheiro · valor de mercado por ativo, em reais";
    public const string TituloDasBarras = "Resultado por ativo · ganho e perda, em reais";
    public const string RotuloDoCartaoDoMercado = "VALOR DE MERCADO EM REAIS";
    public const string RotuloDoCartaoDoResultado = "RESULTADO EM REAIS";
    public const string TituloDasClasses = "Os seus investimentos por classe, em reais";

    public ObservableCollection<OpcaoDoEspelho> Titulares { get; } = new();
    private OpcaoDoEspelho? _titularEscolhido;

    /// Pessoas que aparecem na carteira: «Todos» no topo e, abaixo, cada
    /// titular cadastrado. O seletor some no cadastro de uma pessoa só.
    public bool TemTitulares => Titulares.Count > 2;

    /// <summary>
    /// Assigning a different non-null option reloads the whole screen for that holder. Assigning
    /// null is stored but reloads nothing.
    /// </summary>
    public OpcaoDoEspelho? TitularEscolhido
    {
        get => _titularEscolhido;
        set
        {
            if (SetProperty(ref _titularEscolhido, value) && value is not null)
                Recarregar();
        }
    }

    /// O filtro do serviço: nada para a família inteira («Todos os titulares»).
    private long? PessoaDoFiltro =>
        _titularEscolhido is { DaCasa: false, Id: { } id } ? id : null;

    private void CarregarTitulares()
    {
        Titulares.Clear();
        Titulares.Add(new OpcaoDoEspelho(null, "Todos os titulares", DaCasa: true));
        try
        {
            foreach (var d in new EspelhoDirpfService(_conn).Declarantes())
                Titulares.Add(new OpcaoDoEspelho(d.Id, d.Nome));
        }
        catch (SqliteException)
        {
            // Base mínima sem cadastro: o seletor fica só no «Todos».
        }
        // Writes the backing field, not the property, so the setter's Recarregar does not run
        // here; the constructor reloads once right after. The two notifications below are then
        // raised by hand.
        _titularEscolhido = Titulares[0];
        OnPropertyChanged(nameof(TemTitulares));
        OnPropertyChanged(nameof(TitularEscolhido));
    }

    /// <summary>
    /// Set by MontarAGrade from the allocation; true means the row percentages are shares of cost
    /// rather than of market value, which changes DicaDoPercentual.
    /// </summary>
    private bool _alocacaoPeloCusto;
    private LinhaCarteiraVM? _selecionada;
    private bool _atualizando;
    private AsyncRelayCommand? _cmdAtualizarCommand;
    private string? _erroSync;
    private TotalDaCarteira? _total;
    private RelayCommand? _cmdAbrirTwelve;
    private RelayCommand<string>? _cmdVerDocumentoCommand;

    /// <summary>
    /// Mixes CabecalhoDeClasseVM headers and LinhaCarteiraVM rows in display order, so its element
    /// type is object.
    /// </summary>
    public ObservableCollection<object> ItensDaGrade { get; } = new();

    /// <summary>
    /// The grid binds here. Selecting a class header yields null through the as-cast and clears the
    /// selected row.
    /// </summary>
    public object? SelecionadoNaGrade
    {
        get => _selecionada;
        set
        {
            Selecionada = value as LinhaCarteiraVM;
            OnPropertyChanged(nameof(SelecionadoNaGrade));
        }
    }

    /// <summary>
    /// Shared quote stamp shown above the grid. It stays empty when fewer than two rows exist or
    /// none lacks an alert.
    /// </summary>
    private string _carimboDasCotacoes = "";

    public string CarimboDasCotacoes { get => _carimboDasCotacoes; private set => SetProperty(ref _carimboDasCotacoes, value); }
    public bool TemCarimboDasCotacoes => CarimboDasCotacoes.Length > 0;

    /// <summary>
    /// Replaced in the constructor when a sync or stored quotes exist, and by
    /// AtualizarCotacoesAsync after each run.
    /// </summary>
    private string _carimbo = "Cotações: aguardando primeira sincronização";
    private string _carimboDetalhe = "";
    private string _seloDaCarteira = "";
    private string _avisoDaBolsa = "";
    public ObservableCollection<LinhaExteriorCarteiraVM> Exterior { get; } = new();
    /// <summary>
    /// All-zero foreign totals before the first load. SemValor equals Linhas (both 0), so the
    /// foreign market and result show "—".
    /// </summary>
    private TotalDoExterior _ext = new(0, 0, 0, 0, 0, null, null, 0, null);

    public GraficoVM GraficoRosca { get; } = new(TituloDaRosca);
    public GraficoVM GraficoResultado { get; } = new(TituloDasBarras);
    public ObservableCollection<FatiaDaLegendaVM> LegendaDaRosca { get; } = new();
    private string _centroValor = "", _centroAtivos = "", _roscaVazia = "", _barrasVazias = "";
    private string _barrasNota = "", _roscaNota = "";

    public GraficoVM GraficoClasses { get; } = new(TituloDasClasses);

    public ObservableCollection<ClasseDaLegendaVM> LegendaDasClasses { get; } = new();

    private string _centroClasses = "", _classesVazias = "", _classesNota = "";

    public ObservableCollection<AvisoCarteiraVM> Avisos { get; } = new();

    /// <summary>
    /// Starts on the first window of JanelasDeAvisos (two months).
    /// </summary>
    private CarteiraViewModel.JanelaDeAvisos _janelaDeAvisos = JanelasDeAvisos[0];

    private string _avisosMaisTxt = "";
    private string _resultadoAviso = "";

    /// A última leitura dos pregões de fechamento do mês — a voz para dizer o
    /// que o botão Atualizar conseguiu. Em branco até o servidor ter uma leitura.
    public LeituraDosFechamentos Fechamentos { get; private set; } = LeituraDosFechamentos.Nada;

    /// <summary>
    /// Order matters. CarregarTitulares must run before Recarregar because PessoaDoFiltro reads the
    /// chosen holder. The stored-quote check must come after Recarregar because TemCotacaoGravada
    /// inspects the freshly filled Linhas and Exterior. Fields are written directly, so no change
    /// notification fires during construction.
    /// </summary>
    public CarteiraViewModel(SqliteConnection conn, ISnapshotFonte fonte,
        string corteIso, string dataCotacao)
    {
        _conn = conn;
        _carteira = new(conn);
        _cotacoes = new(conn);
        _eventosDoExterior = new(conn);
        _sinc = new(conn);
        _fonte = fonte;
        _corte = corteIso;
        _dataCotacao = dataCotacao;
        _dataEfetiva = dataCotacao;
        // Uses the computed sync stamp only when a sync was recorded; otherwise the default text
        // stays unless the check after Recarregar finds stored quotes.
        if (_sinc.UltimaSincronizacao() is not null)
            _carimbo = CarimboSincronizacao;
        CarregarTitulares();
        Recarregar();
        if (_sinc.UltimaSincronizacao() is null && TemCotacaoGravada)
            _carimbo = CarimboSemSincronizacaoComCotacoes;
    }

    /// Há ao menos uma linha de cotação gravada (de qualquer fonte/data) na
    /// carteira exibida, nacional ou exterior.
    private bool TemCotacaoGravada =>
        Linhas.Any(l => l.L.Cotacao is not null) || Exterior.Any(e => e.L.Preco is not null);

    /// <summary>
    /// Explains the percentage column. The wording follows _alocacaoPeloCusto, which MontarAGrade
    /// sets.
    /// </summary>
    public string DicaDoPercentual => _alocacaoPeloCusto
        ? "A fatia de cada ativo no CUSTO da carteira na B3 (alguma posição está sem cotação, então a fatia usa o custo de todas)"
        : "A fatia de cada ativo no valor de mercado da carteira na B3";

    /// <summary>
    /// Rebuilds every row with its percentage and observation text, then fills ItensDaGrade. The
    /// most frequent quote stamp among rows without an alert becomes the shared stamp. Example:
    /// three clean rows stamped A, A, B give comum = A; the A rows get an empty observation, the B
    /// row shows B, and CarimboDasCotacoes reads "Cotações: A (a linha marcada diz a dela)". On a
    /// tie, the stamp whose group appears first in Linhas wins.
    /// </summary>
    private void MontarAGrade(IReadOnlyList<LinhaCarteira> todas)
    {
        var alocacao = AlocacaoDaCarteira.De(todas);
        _alocacaoPeloCusto = alocacao.PeloCusto;

        // Alerted rows are left out of the vote because they always show their own stamp.
        var semAlerta = Linhas.Where(l => string.IsNullOrEmpty(l.L.Alerta)).ToList();
        var comum = semAlerta.Count == 0
            ? null
            : semAlerta.GroupBy(l => l.CarimboCotacao, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .First().Key;

        // With a single row its stamp stays in the row, since the shared banner needs at least two
        // rows.
        var quantas = Linhas.Count;
        // Rows are records copied with with-expressions. The new instances replace the old ones so
        // the bound grid sees the changed text. A percentage prints with one decimal in pt-BR plus
        // " %", e.g. 12.345 becomes "12,3 %"; a missing percentage prints "—".
        var refeitas = Linhas.Select(l => l with
        {
            PercentualFmt = alocacao.PercentualPorAtivo.GetValueOrDefault(l.L.Ativo.Id) is { } pct
                ? pct.ToString("N1", BrT) + " %"
                : "—",
            ObservacaoFmt = !string.IsNullOrEmpty(l.L.Alerta)
                ? l.CarimboCotacao
                : l.CarimboCotacao == comum && quantas > 1 ? "" : l.CarimboCotacao,
        }).ToList();

        Linhas.Clear();
        foreach (var linha in refeitas)
            Linhas.Add(linha);

        // The suffix appears only when at least one row still carries its own observation.
        CarimboDasCotacoes = comum is null || Linhas.Count < 2
            ? ""
            : "Cotações: " + comum + (refeitas.Any(l => l.ObservacaoFmt.Length > 0) ? " (a linha marcada diz a dela)" : "");
        OnPropertyChanged(nameof(TemCarimboDasCotacoes));
        OnPropertyChanged(nameof(DicaDoPercentual));

        ItensDaGrade.Clear();
        // Rows are grouped by class with ordinal comparison. Groups are emitted in the
        // allocation's order, and headers are added only when there are two or more classes.
        var porClasse = refeitas.ToLookup(l => l.L.Ativo.Classe, StringComparer.Ordinal);
        var comCabecalho = alocacao.Grupos.Count >= 2;
        foreach (var grupo in alocacao.Grupos)
        {
            if (comCabecalho)
                ItensDaGrade.Add(new CabecalhoDeClasseVM(grupo));
            foreach (var linha in porClasse[grupo.Classe])
                ItensDaGrade.Add(linha);
        }
    }

    /// <summary>
    /// Raises Selecionado and SelecionadoNaGrade even when the value is unchanged, so both bindings
    /// stay in step after Recarregar swaps row instances.
    /// </summary>
    public LinhaCarteiraVM? Selecionada
    {
        get => _selecionada;
        set
        {
            SetProperty(ref _selecionada, value);
            OnPropertyChanged(nameof(Selecionado));
            OnPropertyChanged(nameof(SelecionadoNaGrade));
        }
    }

    /// <summary>
    /// Rebuilt on each read from the selected row's asset id and ticker, with the kind "ativo".
    /// </summary>
    public ItemSelecionado? Selecionado => _selecionada is null
        ? null
        : new ItemSelecionado("ativo", _selecionada.L.Ativo.Id, _selecionada.Ticker, null);

    public bool Atualizando { get => _atualizando; private set => SetProperty(ref _atualizando, value); }

    /// <summary>
    /// Runs the domestic update first, then the foreign one. AtualizarCotacoesAsync clears ErroSync
    /// at its start, so a domestic failure caught here survives, and a foreign failure is appended
    /// after it. The Atualizando guard skips overlapping runs. The finally sits on the second try,
    /// and the first catch takes every exception, so Atualizando is always reset.
    /// </summary>
    public AsyncRelayCommand AtualizarCommand => _cmdAtualizarCommand ??= new AsyncRelayCommand(async () =>
    {
        if (Atualizando)
            return;
        Atualizando = true;
        try
        {
            await AtualizarCotacoesAsync(_dataCotacao);
        }
        catch (Exception ex)
        {
            ErroSync = "Não foi possível atualizar as cotações agora (" + ex.GetType().Name + "). As telas seguem funcionando com o que já está na base.";
        }
        try
        {
            // The foreign step needs both a configured FonteEua and at least one distinct foreign
            // ticker. If PedidoEua is set, each ticker is first requested with the market tag
            // "eua".
            var tickers = Exterior.Select(e => e.L.Ticker).Distinct().ToList();
            if (FonteEua is not null && tickers.Count > 0)
            {
                if (PedidoEua is not null)
                    await PedidoEua.PedirAsync(tickers.Select(t => (t, "eua")).ToList(), default);
                await new PosicaoEuaService(_conn).BuscarAsync(FonteEua, _dataCotacao, tickers, AgoraIso(), default);
                // Reloads again because PosicaoEuaService may have written new foreign prices
                // after the domestic reload.
                Recarregar();
            }
        }
        catch (Exception ex)
        {
            ErroSync = (ErroSync is null ? "" : ErroSync + " ") + "As cotações do exterior não vieram agora (" + ex.GetType().Name + "); o que está na base continua valendo.";
        }
        finally
        {
            Atualizando = false;
        }
    });

    public string Carimbo { get => _carimbo; private set => SetProperty(ref _carimbo, value); }
    public string CarimboDetalhe { get => _carimboDetalhe; private set => SetProperty(ref _carimboDetalhe, value); }

    /// <summary>
    /// Current UTC time in round-trip "O" format. Its first ten characters are the yyyy-MM-dd date
    /// used for purges.
    /// </summary>
    private static string AgoraIso() => DateTimeOffset.UtcNow.ToString("O");

    /// <summary>
    /// Built on every read from the sync repository. The count covers every series, but at most
    /// four are named, each with its value date.
    /// </summary>
    public string CarimboSincronizacao
    {
        get
        {
            var ultima = _sinc.UltimaSincronizacao();
            if (ultima is null)
                return "Cotações: nunca sincronizadas — informe manualmente ou clique em Atualizar.";
            var series = _sinc.Todas();
            var lista = string.Join(" · ", series.Take(4)
                .Select(s => FrescorDasSeries.NomeDaSerie(s.Serie) + " de " + DataDoDominio.ParaTela(s.DataValor)));
            return $"Última sincronização: {CarimboLocal.DataHora(ultima)} — {Plural.De(series.Count, "série", "séries")}: {lista}";
        }
    }

    public string? ErroSync { get => _erroSync; private set => SetProperty(ref _erroSync, value); }

    /// <summary>
    /// Reloads the whole screen for the current holder. Order matters: Linhas before MontarAGrade,
    /// Total before RecarregarExterior (whose notifications include the consolidated values), and
    /// both before the charts, which read Linhas and Exterior through AtivosDosGraficos. Selection
    /// is restored after the grid rebuild; notices and the implantation check come last.
    /// </summary>
    public void Recarregar()
    {
        // Only the asset id is kept, because every row instance is replaced below.
        var idSelecionado = _selecionada?.L.Ativo.Id;
        Linhas.Clear();
        var linhas = _carteira.Carteira(_corte, _dataEfetiva, PessoaDoFiltro);
        foreach (var linha in linhas)
            Linhas.Add(new LinhaCarteiraVM(linha));
        MontarAGrade(linhas);
        // No domestic rows gives a null Total, so the cost reads "", the market and result read
        // "—", and TemTotal is false.
        Total = linhas.Count == 0 ? null : TotalDaCarteira.De(linhas);
        RecarregarExterior();
        RecarregarGraficos();
        if (idSelecionado is { } idSel)
            Selecionada = Linhas.FirstOrDefault(x => x.L.Ativo.Id == idSel);
        OnPropertyChanged(nameof(SelecionadoNaGrade));
        RecarregarAvisos();
        RecarregarConferencia();
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(MensagemVazio));
        OnPropertyChanged(nameof(AtribuicaoTwelve));
    }

    public string SeloDaCarteiraTxt { get => _seloDaCarteira; private set => SetProperty(ref _seloDaCarteira, value); }

    public string AvisoDaBolsaTxt
    {
        get => _avisoDaBolsa;
        private set
        {
            if (SetProperty(ref _avisoDaBolsa, value))
                OnPropertyChanged(nameof(TemAvisoDaBolsa));
        }
    }

    public bool TemAvisoDaBolsa => AvisoDaBolsaTxt.Length > 0;

    /// <summary>
    /// Fills the implantation seals and a warning about months with exchange settlement or IRRF but
    /// no recorded operation. Month keys are distinct and sorted ordinally, so the last is the most
    /// recent. Its "AAAA-MM" prefix is reshaped into "MM/AAAA". A SqliteException clears both
    /// texts.
    /// </summary>
    private void RecarregarConferencia()
    {
        try
        {
            SeloDaCarteiraTxt = ConferenciaDaImplantacao.ResumoDosSelos(_conn);
            var conferencia = new ConferenciaDaImplantacao(_conn, _corte);
            var corte = conferencia.Corte();
            var meses = conferencia.AvisosDaBolsa(corte)
                .Select(a => a.Mes)
                .Distinct()
                .OrderBy(m => m, StringComparer.Ordinal)
                .ToList();
            AvisoDaBolsaTxt = meses.Count == 0
                ? ""
                : string.Concat(
                    Plural.De(meses.Count, "mês", "meses"),
                    corte is null ? "" : " depois de " + DataDoDominio.ParaTela(corte),
                    $" com liquidação na bolsa ou IRRF da Lei 11.033 e nenhuma operação registrada (o mais recente: {meses[^1].Substring(5, 2)}/{meses[^1].Substring(0, 4)}): a carteira pode estar parada. ",
                    "Importe as notas de corretagem ou o extrato de negociação da B3 em Arquivo › Importar arquivo…; o detalhe está em Relatórios › Relatórios, no link «Conferir a implantação».");
        }
        catch (SqliteException)
        {
            SeloDaCarteiraTxt = "";
            AvisoDaBolsaTxt = "";
        }
    }

    /// <summary>
    /// The setter skips equality checks and always raises every derived total property, so
    /// formatted text refreshes even when the same object comes back.
    /// </summary>
    public TotalDaCarteira? Total
    {
        get => _total;
        private set
        {
            _total = value;
            foreach (var nome in new[] { nameof(TemTotal), nameof(TotalCustoFmt), nameof(TotalMercadoFmt), nameof(TotalResultadoFmt), nameof(TotalResultadoNegativo), nameof(TotalNota), nameof(TotalResultadoSinalFmt), nameof(TotalResultadoPositivo), nameof(TotalPercentualFmt) })
                OnPropertyChanged(nome);
        }
    }

    public bool TemTotal => Total is not null;

    /// <summary>
    /// True only when neither domestic nor foreign positions exist; the empty-state message depends
    /// on it.
    /// </summary>
    public bool Vazio => Linhas.Count == 0 && Exterior.Count == 0;

    public bool TemExterior => Exterior.Count > 0;

    public string ExteriorCustoFmt => _ext.Custo.ToString("N2", BrT);

    /// <summary>
    /// Shows "—" only when every foreign line lacks a value. With no foreign lines, SemValor and
    /// Linhas are both 0, so it also shows "—".
    /// </summary>
    public string ExteriorMercadoFmt => _ext.SemValor != _ext.Linhas ? _ext.Mercado.ToString("N2", BrT) : "—";

    public string ExteriorResultadoFmt => _ext.SemValor != _ext.Linhas ? _ext.Resultado.ToString("N2", BrT) : "—";

    /// <summary>
    /// The foreign-currency market value needs a value and at least one priced line.
    /// </summary>
    public string ExteriorMercadoMoedaFmt =>
        _ext.MercadoMoeda is { } mercado && _ext.SemValor < _ext.Linhas
            ? _ext.Moeda + " " + mercado.ToString("N2", BrT)
            : "—";

    public string ExteriorResultadoMoedaFmt =>
        _ext.ResultadoMoeda is { } resultado ? _ext.Moeda + " " + GraficosCarteira.ComSinal(resultado) : "—";

    /// <summary>
    /// Lifted comparison: a null foreign-currency result makes both this and the negative flag
    /// false.
    /// </summary>
    public bool ExteriorResultadoMoedaPositivo => _ext.ResultadoMoeda > 0;

    public bool ExteriorResultadoMoedaNegativo => _ext.ResultadoMoeda < 0;

    /// <summary>
    /// With at least one unpriced foreign line, the note first counts those left out of the market
    /// value, using singular or plural verb agreement.
    /// </summary>
    public string ExteriorNota => _ext.SemValor <= 0
        ? "O valor é referência (cotação em dólar × PTAX de venda); o imposto do exterior é apurado em IRPF › Bens e renda no exterior."
        : Plural.De(_ext.SemValor, "papel do exterior", "papéis do exterior") + " sem cotação ou sem PTAX "
          + (_ext.SemValor == 1 ? "fica" : "ficam")
          + " fora do valor de mercado. O valor é referência (cotação em dólar × PTAX de venda); o imposto do exterior é apurado em IRPF › Bens e renda no exterior.";

    /// <summary>
    /// Combined domestic and foreign figures; by how they are used below, Item1 is cost, Item2
    /// market value and Item3 result, the last two null when not fully known.
    /// </summary>
    private (decimal, decimal?, decimal?) Consolidado => ExteriorNaCarteira.Consolidado(Total, _ext);

    public bool TemConsolidado => Total is not null || TemExterior;

    public string ConsolidadoCustoFmt => Consolidado.Item1.ToString("N2", BrT);

    /// <summary>
    /// Fallback for the top cards when the combined market value is null. It sums only assets that
    /// have both market value and result, and returns (assets counted, assets left out, their
    /// market sum, their cost as market minus result, their result). Example: assets at 100/+20 and
    /// 50/−5 plus one unquoted give (2, 1, 150, 135, 15). It is recomputed on every read.
    /// </summary>
    public (int, int, decimal, decimal, decimal)? ParcialDoTopo
    {
        get
        {
            if (Consolidado.Item2.HasValue)
                return null;
            var ativos = AtivosDosGraficos;
            var comCotacao = ativos.Where(a => a.Mercado.HasValue && a.Resultado.HasValue).ToList();
            if (comCotacao.Count == 0)
                return null;
            decimal mercado = 0, resultado = 0;
            foreach (var ativo in comCotacao)
            {
                mercado += ativo.Mercado!.Value;
                resultado += ativo.Resultado!.Value;
            }
            return (comCotacao.Count, ativos.Count - comCotacao.Count, mercado, mercado - resultado, resultado);
        }
    }

    /// <summary>
    /// Full combined value when known; otherwise the partial sum tagged "(parcial)"; "—" when
    /// nothing is quoted.
    /// </summary>
    public string ConsolidadoMercadoFmt
    {
        get
        {
            var fmt = Consolidado.Item2?.ToString("N2", BrT);
            if (fmt is null)
            {
                if (ParcialDoTopo is not { } parcial)
                    return "—";
                fmt = parcial.Item3.ToString("N2", BrT) + " " + MarcaDoParcial;
            }
            return fmt;
        }
    }

    public string ConsolidadoResultadoFmt
    {
        get
        {
            var fmt = Consolidado.Item3?.ToString("N2", BrT);
            if (fmt is null)
            {
                if (ParcialDoTopo is not { } parcial)
                    return "—";
                fmt = parcial.Item5.ToString("N2", BrT) + " " + MarcaDoParcial;
            }
            return fmt;
        }
    }

    public string ConsolidadoDetalhe => ExteriorNaCarteira.Detalhe(Total, _ext);

    /// <summary>
    /// Source for foreign quotes. While it is null, AtualizarCommand skips the foreign step.
    /// </summary>
    public ICotacaoB3Fonte? FonteEua { get; set; }

    public IPedidoDeCotacao? PedidoEua { get; set; }

    /// <summary>
    /// Reloads foreign positions for the cutoff and holder. Failures are reported in ErroSync and
    /// domestic figures are untouched. The list of notified properties covers every foreign and
    /// consolidated value, since Consolidado and ParcialDoTopo read _ext and Exterior.
    /// </summary>
    private void RecarregarExterior()
    {
        Exterior.Clear();
        try
        {
            var linhas = ExteriorNaCarteira.Linhas(_conn, _corte, PessoaDoFiltro, null);
            foreach (var linha in linhas)
                Exterior.Add(new LinhaExteriorCarteiraVM(linha));
            _ext = ExteriorNaCarteira.Total(linhas);
        }
        catch (Exception ex)
        {
            ErroSync = "O exterior não pôde ser lido agora (" + ex.GetType().Name + "); a B3 segue valendo.";
        }
        foreach (var nome in new[]
                 {
                     nameof(TemExterior), nameof(ExteriorCustoFmt), nameof(ExteriorMercadoFmt), nameof(ExteriorResultadoFmt), nameof(ExteriorNota),
                     nameof(ExteriorMercadoMoedaFmt), nameof(ExteriorResultadoMoedaFmt), nameof(ExteriorResultadoMoedaPositivo), nameof(ExteriorResultadoMoedaNegativo),
                     nameof(TemConsolidado), nameof(ConsolidadoCustoFmt), nameof(ConsolidadoMercadoFmt), nameof(ConsolidadoResultadoFmt), nameof(ConsolidadoDetalhe),
                     nameof(ExteriorResultadoSinalFmt), nameof(ExteriorResultadoPositivo), nameof(ExteriorResultadoNegativo), nameof(ExteriorPercentualFmt),
                     nameof(ConsolidadoResultadoSinalFmt), nameof(ConsolidadoResultadoPositivo), nameof(ConsolidadoResultadoNegativo), nameof(ConsolidadoPercentualFmt),
                     nameof(ValorDeMercadoDetalhe),
                 })
            OnPropertyChanged(nome);
    }

    /// <summary>
    /// True when any domestic quote, or any valued foreign price, came from the provider
    /// AtribuicaoDasFontes recognizes; it controls whether the attribution text shows.
    /// </summary>
    public bool AtribuicaoTwelve =>
        Linhas.Any(l => AtribuicaoDasFontes.EhTwelve(l.L.Cotacao?.Provedor))
        || Exterior.Any(e => e.L.MercadoBrl.HasValue && AtribuicaoDasFontes.EhTwelve(e.L.Preco?.Provedor));

    public string AtribuicaoTwelveTexto => "Data provided by Twelve Data";

    public Action<string>? AbrirNavegador { get; set; }

    /// <summary>
    /// LinkExterno.Visitar returns text; a non-empty result is shown in ErroSync.
    /// </summary>
    public RelayCommand AbrirTwelveCommand => _cmdAbrirTwelve ??= new RelayCommand(() =>
    {
        var erro = LinkExterno.Visitar("https://twelvedata.com/", AbrirNavegador);
        if (erro.Length > 0)
            ErroSync = erro;
    });

    public string MensagemVazio =>
        "Nenhuma posição na carteira. Registre a primeira compra na tela de Operações e ela aparece aqui, com o custo e o valor de mercado.";

    /// <summary>
    /// A missing Total gives an empty cost but "—" for market and result.
    /// </summary>
    public string TotalCustoFmt => Total?.Custo.ToString("N2", BrT) ?? "";

    public string TotalMercadoFmt => Total?.Mercado?.ToString("N2", BrT) ?? "—";

    public string TotalResultadoFmt => Total?.Resultado?.ToString("N2", BrT) ?? "—";

    /// <summary>
    /// Lifted comparison: a null Total or result yields false.
    /// </summary>
    public bool TotalResultadoNegativo => Total?.Resultado < 0;

    /// <summary>
    /// Non-empty only for a partial total, saying how many assets without a quote are left out of
    /// market and result.
    /// </summary>
    public string TotalNota
    {
        get
        {
            var total = Total;
            if (total is null || !total.Parcial)
                return "";
            return $"Total parcial: {Plural.De(total.SemCotacao, "ativo", "ativos")} sem cotação {(total.SemCotacao == 1 ? "fica" : "ficam")} fora do valor de mercado e do resultado (o custo soma todos).";
        }
    }

    public bool TotalResultadoPositivo => Total?.Resultado > 0;

    public string TotalResultadoSinalFmt => GraficosCarteira.ComSinal(Total?.Resultado);

    /// <summary>
    /// No percentage is shown for a partial total, so a ratio of a partial result to the full cost
    /// never appears.
    /// </summary>
    public string TotalPercentualFmt
    {
        get
        {
            var total = Total;
            decimal? percentual = total is null || total.Parcial
                ? null
                : GraficosCarteira.SobreOCusto(total.Resultado, total.Custo);
            return GraficosCarteira.PercentualComSinal(percentual, 1);
        }
    }

    /// <summary>
    /// Also true with no foreign lines at all (0 == 0), which hides sign colours and shows "—".
    /// </summary>
    private bool ExteriorSemValor => _ext.SemValor == _ext.Linhas;

    public bool ExteriorResultadoPositivo => !ExteriorSemValor && _ext.Resultado > 0;

    public bool ExteriorResultadoNegativo => !ExteriorSemValor && _ext.Resultado < 0;

    public string ExteriorResultadoSinalFmt => ExteriorSemValor ? "—" : GraficosCarteira.ComSinal(_ext.Resultado);

    /// <summary>
    /// A percentage appears only when foreign lines exist and none lacks a value or a cost.
    /// </summary>
    public string ExteriorPercentualFmt
    {
        get
        {
            decimal? percentual = _ext.Linhas <= 0 || _ext.SemValor != 0 || _ext.SemCusto != 0
                ? null
                : GraficosCarteira.SobreOCusto(_ext.Resultado, _ext.Custo);
            return GraficosCarteira.PercentualComSinal(percentual, 1);
        }
    }

    /// <summary>
    /// Full combined result when known, otherwise the partial result, else null, which makes both
    /// sign flags false.
    /// </summary>
    private decimal? ResultadoDoTopo => Consolidado.Item3 ?? ParcialDoTopo?.Item5;

    public bool ConsolidadoResultadoPositivo => ResultadoDoTopo > 0;

    public bool ConsolidadoResultadoNegativo => ResultadoDoTopo < 0;

    /// <summary>
    /// Falls back to the partial result tagged "(parcial)" only when the full result is missing and
    /// something is quoted.
    /// </summary>
    public string ConsolidadoResultadoSinalFmt
    {
        get
        {
            if (!Consolidado.Item3.HasValue && ParcialDoTopo is { } parcial)
                return GraficosCarteira.ComSinal(parcial.Item5) + " " + MarcaDoParcial;
            return GraficosCarteira.ComSinal(Consolidado.Item3);
        }
    }

    /// <summary>
    /// Two decimals. The full result is measured over the full cost when that cost is positive;
    /// otherwise the partial result over the cost of the same assets. Example: partial result 15
    /// over cost 135 is about 11.11 %. Empty when neither applies.
    /// </summary>
    public string ConsolidadoPercentualFmt
    {
        get
        {
            var consolidado = Consolidado;
            if (consolidado.Item3 is { } resultado && consolidado.Item1 > 0)
                return GraficosCarteira.PercentualComSinal(GraficosCarteira.SobreOCusto(resultado, consolidado.Item1), 2) + " sobre o custo";
            if (ParcialDoTopo is { } parcial && parcial.Item4 > 0)
                return GraficosCarteira.PercentualComSinal(GraficosCarteira.SobreOCusto(parcial.Item5, parcial.Item4), 2) + " sobre o custo dos mesmos ativos";
            return "";
        }
    }

    /// <summary>
    /// Without a partial, shows cost and detail, plus the chart note when some part is blank. With
    /// a partial, counts assets in and out, their cost, any blank part, and the full cost.
    /// </summary>
    public string ValorDeMercadoDetalhe
    {
        get
        {
            if (!TemConsolidado)
                return "";
            if (ParcialDoTopo is not { } parcial)
                return "custo " + ConsolidadoCustoFmt + " · " + ConsolidadoDetalhe
                       + (ExteriorNaCarteira.EmBranco(Total, _ext) is null ? "" : " · " + NotaDosGraficosParciais);
            var texto = $"parcial: {Plural.De(parcial.Item1, "ativo com cotação", "ativos com cotação")}, custo deles {parcial.Item4.ToString("N2", BrT)}; {Plural.De(parcial.Item2, "ativo ficou", "ativos ficaram")} de fora";
            var emBranco = ExteriorNaCarteira.EmBranco(Total, _ext);
            return texto + (emBranco is not null ? " (" + emBranco + ")" : "") + " · o custo de tudo: " + ConsolidadoCustoFmt;
        }
    }

    public string CentroDaRoscaValor { get => _centroValor; private set => SetProperty(ref _centroValor, value); }
    public string CentroDaRoscaAtivos { get => _centroAtivos; private set => SetProperty(ref _centroAtivos, value); }
    public string RoscaVaziaTxt { get => _roscaVazia; private set => SetProperty(ref _roscaVazia, value); }
    public string BarrasVaziasTxt { get => _barrasVazias; private set => SetProperty(ref _barrasVazias, value); }

    /// <summary>
    /// Setters like this raise the matching Tem* flag only when the text actually changes.
    /// </summary>
    public string BarrasNota
    {
        get => _barrasNota;
        private set
        {
            if (SetProperty(ref _barrasNota, value))
                OnPropertyChanged(nameof(TemBarrasNota));
        }
    }

    public bool TemBarrasNota => BarrasNota.Length > 0;

    public string RoscaNota
    {
        get => _roscaNota;
        private set
        {
            if (SetProperty(ref _roscaNota, value))
                OnPropertyChanged(nameof(TemRoscaNota));
        }
    }

    public bool TemRoscaNota => RoscaNota.Length > 0;

    /// <summary>
    /// Domestic then foreign assets with non-zero quantity, using BRL values for foreign lines. A
    /// new list is built on each read.
    /// </summary>
    public IReadOnlyList<AtivoNoGrafico> AtivosDosGraficos =>
        Linhas.Where(l => l.L.Posicao.Quantidade != 0)
            .Select(l => new AtivoNoGrafico(l.Ticker, l.L.ValorMercado, l.L.Resultado))
            .Concat(Exterior.Where(e => e.L.Quantidade != 0)
                .Select(e => new AtivoNoGrafico(e.Ticker, e.L.MercadoBrl, e.L.ResultadoBrl)))
            .ToList();

    /// <summary>
    /// Set by RecarregarClasses, which raises its notification by hand since the setter does not.
    /// </summary>
    public decimal TotalPorClasse { get; private set; }

    public string CentroDasClassesValor { get => _centroClasses; private set => SetProperty(ref _centroClasses, value); }
    public string ClassesVaziasTxt { get => _classesVazias; private set => SetProperty(ref _classesVazias, value); }
    public string ClassesNota { get => _classesNota; private set => SetProperty(ref _classesNota, value); }

    /// <summary>
    /// Draws the class donut from PatrimonioService. It is not filtered by holder, so a note says
    /// so when a holder is chosen. A SqliteException yields no classes and the empty-donut text.
    /// </summary>
    private void RecarregarClasses()
    {
        IReadOnlyList<InvestimentoPorClasse> classes;
        try
        {
            classes = new PatrimonioService(_conn).Consolidar(_corte, _dataEfetiva).InvestimentosPorClasse;
        }
        catch (SqliteException)
        {
            classes = Array.Empty<InvestimentoPorClasse>();
        }

        var fatias = GraficosCarteira.FatiasPorClasse(classes.Select(c => (c.Classe, c.Valor)));
        var (total, semValor) = GraficosCarteira.TotaisDasClasses(classes);
        TotalPorClasse = total;
        GraficoClasses.Mostrar(
            GraficosCarteira.Rosca(fatias, GraficosCarteira.TamanhoDaRoscaDasClasses),
            GraficosCarteira.DescreverClasses(fatias, semValor),
            Graficos.Tabela(new[] { "classe", "valor (R$)", "%" },
                fatias.Select(f => new[] { f.Rotulo, f.Valor.ToString("N2", BrT), f.Percentual.ToString("N1", BrT) + "%" })));

        LegendaDasClasses.Clear();
        foreach (var fatia in fatias)
            LegendaDasClasses.Add(new ClasseDaLegendaVM(fatia));

        CentroDasClassesValor = fatias.Count == 0 ? "" : Graficos.CompactoPorExtenso(GraficosCarteira.TotalDaRosca(fatias));
        // The empty text depends on whether some class items exist but lack a value; those items
        // point the user to updating quotes.
        ClassesVaziasTxt = fatias.Count > 0
            ? ""
            : semValor > 0
                ? "Sem valor ainda: clique em Atualizar cotações e a rosca aparece aqui."
                : "Sem investimentos ainda. Registre uma aplicação ou a primeira compra em Operações e a rosca aparece aqui.";

        var notas = new List<string>();
        if (semValor > 0)
            notas.Add(Plural.De(semValor, "item sem cotação ou sem valor fica", "itens sem cotação ou sem valor ficam")
                      + " fora da soma ("
                      + string.Join(", ", classes.Where(c => c.SemValor > 0).Select(c => $"{c.Classe}: {c.SemValor}"))
                      + ")");
        if (PessoaDoFiltro.HasValue)
            notas.Add("a rosca mostra a família inteira (todos os titulares)");
        // Capitalizes the first note and ends with a period. Example: notes ["2 itens … ficam fora
        // da soma (Ações: 2)", "a rosca mostra…"] are joined with "; ". This works because the
        // joined text starts with notes[0].
        ClassesNota = notas.Count == 0
            ? ""
            : char.ToUpper(notas[0][0]) + string.Join("; ", notas).Substring(1) + ".";
        OnPropertyChanged(nameof(TotalPorClasse));
    }

    /// <summary>
    /// maioresNoGrafico is used only in the bar-chart note text. The class donut is drawn first,
    /// then the asset donut and the result bars from one AtivosDosGraficos snapshot.
    /// </summary>
    private void RecarregarGraficos()
    {
        const int maioresNoGrafico = 8;

        RecarregarClasses();
        var ativos = AtivosDosGraficos;
        // semCotacao counts assets without a market value, while comValor counts only positive
        // market values; an asset at zero is in neither.
        var semCotacao = ativos.Count(a => !a.Mercado.HasValue);
        var fatias = GraficosCarteira.FatiasPorAtivo(ativos);
        var comValor = ativos.Count(a => a.Mercado > 0);
        GraficoRosca.Mostrar(
            GraficosCarteira.Rosca(fatias, GraficosCarteira.TamanhoDaRosca),
            GraficosCarteira.DescreverRosca(fatias, comValor, semCotacao),
            GraficosCarteira.TabelaDaRosca(fatias));

        LegendaDaRosca.Clear();
        foreach (var fatia in fatias)
            LegendaDaRosca.Add(new FatiaDaLegendaVM(fatia));

        CentroDaRoscaValor = fatias.Count == 0 ? "" : Graficos.CompactoPorExtenso(GraficosCarteira.TotalDaRosca(fatias));
        CentroDaRoscaAtivos = fatias.Count == 0 ? "" : Plural.De(comValor, "ativo", "ativos");
        RoscaVaziaTxt = fatias.Count > 0
            ? ""
            : ativos.Count == 0
                ? "Sem ativos ainda. Registre a primeira compra em Operações e o gráfico aparece aqui."
                : "Sem cotação ainda: clique em Atualizar cotações e o gráfico aparece aqui.";
        RoscaNota = fatias.Count > 0 && semCotacao > 0
            ? Plural.De(semCotacao, "ativo sem cotação fica", "ativos sem cotação ficam") + " fora do gráfico."
            : "";

        var comResultado = ativos.Count(a => a.Resultado.HasValue);
        // Draws the bars at 420×180 first. The lambda captures the same asset list so the chart
        // can redraw at new sizes.
        GraficoResultado.Mostrar(
            GraficosCarteira.BarrasDeResultado(ativos, 420, 180),
            GraficosCarteira.DescreverBarras(ativos, ativos.Count(a => !a.Resultado.HasValue)),
            GraficosCarteira.TabelaDasBarras(ativos),
            (largura, altura) => GraficosCarteira.BarrasDeResultado(ativos, largura, altura));
        BarrasVaziasTxt = comResultado > 0
            ? ""
            : ativos.Count == 0
                ? "Sem ativos ainda. Registre a primeira compra em Operações e o gráfico aparece aqui."
                : "Sem cotação ainda: clique em Atualizar cotações e o gráfico aparece aqui.";
        // Example: 10 assets with a result give "Os 8 maiores resultados; a lista abaixo tem os
        // 10."
        BarrasNota = comResultado > maioresNoGrafico
            ? $"Os {maioresNoGrafico} maiores resultados; a lista abaixo tem os {comResultado}."
            : comResultado > 0 ? "O valor de mercado menos o custo de cada ativo." : "";
    }

    public bool TemAvisos => Avisos.Count > 0;

    /// <summary>
    /// Null is ignored; choosing a different window reloads the notices.
    /// </summary>
    public CarteiraViewModel.JanelaDeAvisos JanelaDeAvisosEscolhida
    {
        get => _janelaDeAvisos;
        set
        {
            if (value is not null && SetProperty(ref _janelaDeAvisos, value))
                RecarregarAvisos();
        }
    }

    public string TituloDosAvisos => "Avisos de proventos publicados na CVM (" + JanelaDeAvisosEscolhida.Rotulo + ")";

    public string AvisosMaisTxt { get => _avisosMaisTxt; private set => SetProperty(ref _avisosMaisTxt, value); }

    public bool TemAvisosMais => AvisosMaisTxt.Length > 0;

    /// <summary>
    /// Queries notices only for domestic tickers currently in Linhas, so it must run after the grid
    /// reload. The window is Meses×30 days, e.g. six months is 180 days. A SqliteException leaves
    /// the list empty.
    /// </summary>
    private void RecarregarAvisos()
    {
        Avisos.Clear();
        IReadOnlyList<AvisoNaCarteira> avisos;
        try
        {
            avisos = new AvisosDeProventoDoRobo(_conn).DaCarteira(Linhas.Select(l => l.Ticker), _corte, JanelaDeAvisosEscolhida.Meses * 30);
        }
        catch (SqliteException)
        {
            avisos = Array.Empty<AvisoNaCarteira>();
        }
        foreach (var aviso in avisos)
            Avisos.Add(new AvisoCarteiraVM(aviso));
        AvisosMaisTxt = avisos.Count == 0
            ? ""
            : Plural.De(avisos.Count, "aviso", "avisos") + " nos " + JanelaDeAvisosEscolhida.Rotulo + ".";
        OnPropertyChanged(nameof(TituloDosAvisos));
        OnPropertyChanged(nameof(TemAvisos));
        OnPropertyChanged(nameof(TemAvisosMais));
    }

    public string ResultadoAviso { get => _resultadoAviso; private set => SetProperty(ref _resultadoAviso, value); }

    public Action<string>? AbrirLink { get; set; }

    /// <summary>
    /// A null link clears ResultadoAviso; otherwise it shows whatever text LinkExterno.Visitar
    /// returns.
    /// </summary>
    public RelayCommand<string> VerDocumentoCommand => _cmdVerDocumentoCommand ??= new RelayCommand<string>(link =>
        ResultadoAviso = link is null ? "" : LinkExterno.Visitar(link, AbrirLink));

    public RenovadorDeLicenca? Renovador { get; set; }

    public ICotacaoB3Fonte? FonteB3 { get; set; }

    public ICotacaoB3Fonte? FonteDosFechamentos { get; set; }

    /// <summary>
    /// Pulls the server snapshot, the B3 block and the month's closings in sequence, writes new or
    /// revised quotes, builds the stamps and warnings, then calls Recarregar. It returns how many
    /// series were written or re-stamped. License renewal runs in the background, unawaited, with
    /// any exception swallowed. When writing is not allowed, it returns 0 before any network call.
    /// </summary>
    public async Task<int> AtualizarCotacoesAsync(string dataIso)
    {
        ErroSync = null;
        var renovador = Renovador;
        if (renovador is not null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await renovador.TentarAsync(default, false);
                }
                catch
                {
                    // A renovação corre à parte; falhar aqui não atrapalha as cotações.
                }
            });
        }

        if (!PodeEscreverAgora)
        {
            ErroSync = "As cotações não foram atualizadas: " + MotivoDaEscrita;
            return 0;
        }

        // Portfolio tickers at the cutoff. They classify snapshot series and filter B3 items.
        var refs = _carteira.TickersEmCarteira(_corte).ToHashSet();

        SnapshotResposta resp;
        try
        {
            resp = await _fonte.ObterAsync(dataIso, default);
        }
        catch (Exception)
        {
            ErroSync = "Sem conexão com o servidor de cotações. As telas seguem funcionando; tente de novo ou informe manualmente.";
            return 0;
        }

        // When the requested day has no quotes, up to four earlier days are tried one at a time.
        // The first non-empty day is used and recorded in recuo; the first failing request stops
        // the search. Example: day D empty, D−1 empty, D−2 filled means D−2 is used.
        string? recuo = null;
        if ((resp.Cotacoes ?? Array.Empty<SnapshotCotacao>()).Count == 0 && DateOnly.TryParse(dataIso, out var pedido))
        {
            for (var dias = 1; dias <= 4; dias++)
            {
                var anterior = pedido.AddDays(-dias).ToString("yyyy-MM-dd");
                SnapshotResposta respostaAnterior;
                try
                {
                    respostaAnterior = await _fonte.ObterAsync(anterior, default);
                }
                catch (Exception)
                {
                    break;
                }
                if ((respostaAnterior.Cotacoes ?? Array.Empty<SnapshotCotacao>()).Count != 0)
                {
                    resp = respostaAnterior;
                    recuo = anterior;
                    break;
                }
            }
        }

        // From here on, writes use the date the server says it answered for.
        dataIso = resp.Data ?? dataIso;
        var gravadas = 0;
        var recusadas = 0;
        var novas = 0;
        var revisadas = 0;
        var jaEstavam = 0;
        var recusadasPeloBanco = 0;

        foreach (var cotacao in resp.Cotacoes ?? Array.Empty<SnapshotCotacao>())
        {
            var natureza = NaturezaDaSerie.De(cotacao.Serie, refs);
            if (natureza == NaturezaDeSerie.Ignorada)
                continue;
            var serie = natureza == NaturezaDeSerie.Referencia
                ? NaturezaDaSerie.RefLocalDe(cotacao.Serie)
                : cotacao.Serie;
            if (serie is null)
                continue;
            // The value must be invariant-culture with an optional sign and decimal point.
            // "1234.56" is accepted; "1,234.56" or an exponent is counted as unreadable.
            if (!decimal.TryParse(cotacao.Valor, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var valor))
            {
                recusadas++;
                continue;
            }
            try
            {
                // Each series and date has one snapshot row. An equal value counts as already
                // present, and a different value is revised in place with the old value kept in
                // the note.
                var existente = _cotacoes.Existente(serie, dataIso, "snapshot");
                if (existente is null)
                {
                    _cotacoes.Inserir(new CotacaoLocal(0, serie, dataIso, valor, "snapshot", cotacao.Fonte + " · " + cotacao.ColetadoEm, "", cotacao.Fonte));
                    novas++;
                }
                else if (existente.Valor != valor)
                {
                    _cotacoes.RevisarSnapshot(existente.Id, valor,
                        $"{cotacao.Fonte} · {cotacao.ColetadoEm} (revisada: era {existente.Valor.ToString(CultureInfo.InvariantCulture)})",
                        cotacao.Fonte);
                    // A revised reference series also rederives stored foreign events from the old
                    // and new values.
                    if (natureza == NaturezaDeSerie.Referencia)
                        _eventosDoExterior.ReDerivarPelaPtaxRevisada(serie, dataIso, existente.Valor, valor);
                    revisadas++;
                }
                else
                {
                    jaEstavam++;
                }
                // The sync time is stamped even when the value did not change, which is why the
                // stamp can say the update date was renewed.
                _sinc.Carimbar(serie, dataIso, AgoraIso());
                gravadas++;
            }
            catch (SqliteException)
            {
                // In this loop a database refusal is counted as already present, not as refused.
                jaEstavam++;
            }
        }

        var daB3 = 0;
        var fonteB3 = FonteB3;
        if (fonteB3 is not null)
        {
            BlocoB3? bloco = null;
            try
            {
                // Same four-day fallback as the snapshot, but it stops at the first block that has
                // items or exceeded the cap. An exception anywhere in the fallback ends the whole
                // fetch in the catch below.
                bloco = await fonteB3.ObterAsync(dataIso, default);
                if (bloco is not null && !bloco.Excedeu
                    && (bloco.Itens?.Count ?? 0) == 0
                    && DateOnly.TryParse(dataIso, out var pedidoB3))
                {
                    for (var dias = 1; dias <= 4; dias++)
                    {
                        var anterior = pedidoB3.AddDays(-dias).ToString("yyyy-MM-dd");
                        var blocoAnterior = await fonteB3.ObterAsync(anterior, default);
                        if (blocoAnterior.Excedeu || (blocoAnterior.Itens?.Count ?? 0) != 0)
                        {
                            bloco = blocoAnterior;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ErroSync ??= "Sem conexão com o servidor de cotações de ações. O que já está na base continua valendo; as demais cotações foram atualizadas.";
            }

            if (bloco is not null)
            {
                // Provider purges are applied with today's UTC date before items are written; any
                // message replaces ErroSync.
                var expurgo = ExpurgoDeProvedor.Aplicar(_conn, bloco.Expurgos, AgoraIso().Substring(0, 10));
                if (!string.IsNullOrEmpty(expurgo))
                    ErroSync = expurgo;

                if (bloco.Excedeu)
                {
                    ErroSync = $"O pregão de {DataDoDominio.ParaTela(bloco.Data)} passou do teto de {bloco.Teto} ativos e o servidor recusou o bloco inteiro — não veio meio bloco. As cotações que já estão na base continuam valendo.";
                }
                else if ((bloco.Itens?.Count ?? 0) == 0)
                {
                    ErroSync = "O servidor não tem cotação de ações para " + DataDoDominio.ParaTela(bloco.Data) + " — dia sem pregão, ou o robô ainda não publicou. O que já está na base continua valendo.";
                }
                else
                {
                    foreach (var item in bloco.Itens ?? Array.Empty<CotacaoB3Item>())
                    {
                        // Only tickers held in the portfolio are written.
                        if (!refs.Contains(item.Ticker))
                            continue;
                        if (!decimal.TryParse(item.Fechamento, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var fechamento)
                            || item.Fator <= 0)
                        {
                            recusadas++;
                            continue;
                        }
                        // Closing price divided by the factor, rounded to 2 places away from zero.
                        // Example: "4530" with factor 100 gives 45.30; "10" with factor 3 gives
                        // 3.33. A factor of zero or less is rejected before dividing.
                        var valor = decimal.Round(fechamento / item.Fator, 2, MidpointRounding.AwayFromZero);
                        var fonte = string.IsNullOrWhiteSpace(item.Fonte) ? "B3" : item.Fonte;
                        try
                        {
                            var existente = _cotacoes.Existente(item.Ticker, bloco.Data, "snapshot");
                            if (existente is null)
                            {
                                _cotacoes.Inserir(new CotacaoLocal(0, item.Ticker, bloco.Data, valor, "snapshot", fonte + " · " + bloco.Data, "", fonte));
                                novas++;
                            }
                            else if (existente.Valor != valor)
                            {
                                _cotacoes.RevisarSnapshot(existente.Id, valor,
                                    $"{fonte} · {bloco.Data} (revisada: era {existente.Valor.ToString(CultureInfo.InvariantCulture)})",
                                    fonte);
                                revisadas++;
                            }
                            else
                            {
                                jaEstavam++;
                            }
                            _sinc.Carimbar(item.Ticker, bloco.Data, AgoraIso());
                            // Later reloads price positions at this block's date.
                            _dataEfetiva = bloco.Data;
                            daB3++;
                            gravadas++;
                        }
                        catch (SqliteException)
                        {
                            recusadasPeloBanco++;
                        }
                    }
                }
            }
        }

        // Reset on each run so a stale reading is not voiced. A failed read leaves it at Nada and
        // the stamp gets no closings text.
        Fechamentos = LeituraDosFechamentos.Nada;
        var fonteDosFechamentos = FonteDosFechamentos;
        if (fonteDosFechamentos is not null)
        {
            try
            {
                Fechamentos = await FechamentosDoMes.PreencherAsync(_conn, fonteDosFechamentos, _corte, AgoraIso(), 13, default);
            }
            catch (Exception)
            {
                // Sem leitura dos fechamentos: o carimbo sai sem essa voz.
            }
        }

        // The fallback wording is added only when an earlier day was used, and "ainda incompleto"
        // only when that earlier snapshot is also incomplete.
        var dataDoServidor = DataDoDominio.ParaTela(resp.Data)
                             + (recuo is null ? "" : " — o último que o robô publicou; o de hoje sai amanhã às 2h")
                             + (resp.Completo ? "" : recuo is null ? "" : ", ainda incompleto");
        CarimboDetalhe = gravadas > 0
            ? string.Concat(
                $"Cotações: as do servidor ({dataDoServidor}) — {Plural.De(gravadas, "série", "séries")} da carteira",
                daB3 > 0 ? $" · {daB3} da B3" : "",
                revisadas > 0 ? " · " + Plural.De(revisadas, "revisada", "revisadas") + " pela fonte" : "",
                novas == 0 && jaEstavam > 0 ? " (já estavam na base — data de atualização renovada)" : "")
            : "Cotações: nenhuma série da carteira no que o servidor publicou em " + dataDoServidor;
        var voz = FechamentosDoMes.Voz(Fechamentos);
        if (!string.IsNullOrEmpty(voz))
            CarimboDetalhe = CarimboDetalhe + " · " + voz;

        // The current instant is shown in local time. When nothing was written, it names the
        // missing stock server only when FonteB3 is unset.
        Carimbo = gravadas > 0
            ? $"Cotações atualizadas em {DateTimeOffset.Parse(AgoraIso(), CultureInfo.InvariantCulture).ToLocalTime():dd/MM/yyyy HH:mm}"
            : "Nenhuma cotação nova para os ativos da carteira" + (FonteB3 is null ? " (o servidor de cotações não está ligado aqui)" : "");

        // Unreadable values and database refusals are appended after any earlier message rather
        // than replacing it.
        if (recusadas > 0)
        {
            var aviso = Plural.De(recusadas, "cotação", "cotações") + " vieram com valor ilegível e foram IGNORADAS (o formato esperado é 1234.56). O que já estava na base continua valendo.";
            ErroSync = string.IsNullOrEmpty(ErroSync) ? aviso : ErroSync + " " + aviso;
        }
        if (recusadasPeloBanco > 0)
        {
            var aviso = Plural.De(recusadasPeloBanco, "cotação", "cotações") + " chegaram certas mas a base local RECUSOU a gravação. Elas não entraram; o que já estava continua valendo.";
            ErroSync = string.IsNullOrEmpty(ErroSync) ? aviso : ErroSync + " " + aviso;
        }

        // Reloads so new quotes and _dataEfetiva take effect, then refreshes the computed sync
        // stamp.
        Recarregar();
        OnPropertyChanged(nameof(CarimboSincronizacao));
        return gravadas;
    }

    /// <summary>
    /// Checks that writing is allowed first, then inserts a row tagged "manual" and reloads.
    /// Exceptions from the insert reach the caller.
    /// </summary>
    public void CotacaoManual(string ticker, string dataIso, decimal valor)
    {
        ExigirEscrita();
        _cotacoes.Inserir(new CotacaoLocal(0, ticker, dataIso, valor, "manual", "informada manualmente", "", null));
        Recarregar();
    }

    /// <summary>
    /// pt-BR formatting, so N2 turns 1234.5 into "1.234,50".
    /// </summary>
    private static readonly CultureInfo BrT = new("pt-BR");

    /// <summary>
    /// Windows offered for CVM notices; the first is the default.
    /// </summary>
    public static readonly IReadOnlyList<CarteiraViewModel.JanelaDeAvisos> JanelasDeAvisos = new CarteiraViewModel.JanelaDeAvisos[]
    {
        new(2, "últimos 2 meses"),
        new(3, "últimos 3 meses"),
        new(6, "últimos 6 meses"),
        new(12, "últimos 12 meses"),
    };

    public sealed record JanelaDeAvisos(int Meses, string Rotulo)
    {
        /// <summary>
        /// Returns Rotulo so a bound selector shows the label text.
        /// </summary>
        public override string ToString() => Rotulo;
    }
}
