/*
 * Builds the «Resumo» view of one month and lets the person watch expense categories and places.
 * The constructor takes the month from today's ISO date, loads the categories that can be watched
 * once, then calls Recarregar. Recarregar fills the totals, the comparison with the usual, the
 * biggest items and the budget from ResumoDoMesService and OrcamentoService, and always reloads
 * the watched list from VigiarService. The watch and unwatch commands check their input, the typed
 * ceiling and Barrado in that order, then write and reload. ResultadoVigiar is one message line
 * shared by read errors and watch results.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>One of the month's biggest items (a category or a place), with its amount.</summary>
public sealed record ItemDoResumoVM(string Nome, string Valor, bool PodeVigiar = false)
{
    /// <summary>
    /// Joins name and amount for screen readers, e.g. name «Farmácia» with Valor «84,90» gives
    /// «Farmácia: 84,90».
    /// </summary>
    public string NomeAcessivel => Nome + ": " + Valor;
}

/// <summary>A watched item (category or place) in the month: what it spent against its ceiling and its usual.</summary>
public sealed record VigiadoVM(SituacaoVigiada S)
{
    /// <summary>
    /// With pt-BR, "N2" uses a dot for thousands and a comma for decimals: 1234.5m becomes
    /// «1.234,50».
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public string Tipo => S.Item.Tipo;
    public string Alvo => S.Item.Alvo;
    public string Nome => S.Item.Nome;
    public string Gasto => S.Gasto.ToString("N2", Br);
    /// <summary>
    /// A null ceiling matches no pattern and gives «sem teto».
    /// </summary>
    public string Teto => S.Item.Teto is decimal t ? "teto " + t.ToString("N2", Br) : "sem teto";
    public bool Estourou => S.Passou;

    /// <summary>«passou do teto», «perto do teto», «acima do normal», or how much is left.</summary>
    public string Situacao => S.Passou ? "passou do teto em " + (-(S.Falta ?? 0m)).ToString("N2", Br)
        : S.Perto ? "perto do teto: faltam " + (S.Falta ?? 0m).ToString("N2", Br)
        : S.AcimaDoNormal ? "acima do normal (" + S.Normal.ToString("N2", Br) + " por mês)"
        : S.Falta is decimal f ? "faltam " + f.ToString("N2", Br) + " para o teto"
        : S.MesesNoNormal > 0 ? "normal: " + S.Normal.ToString("N2", Br) + " por mês"
        : "";

    /// <summary>
    /// Situacao is appended only when non-empty, so there is no dangling comma.
    /// </summary>
    public string NomeAcessivel => $"{Nome}: gastou {Gasto}, {Teto}" + (Situacao.Length > 0 ? ", " + Situacao : "");
}

/// <summary>
/// The month's summary (the «Resumo» tab of «O mês»): what came in and went out, against the usual
/// of the previous months and what is still to come after today; the budget's ceilings; the biggest
/// categories and places; and the items the person watches, each against its ceiling.
/// </summary>
public sealed class ResumoDoMesViewModel : ViewModelBase, IHospedadaNoMes
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;
    private readonly ResumoDoMesService _resumo;
    private readonly VigiarService _vigiar;
    /// <summary>
    /// Holds text typed into Competencia. Empty means Competencia shows Ano and Mes.
    /// </summary>
    private string _competenciaDigitada = "";
    private bool _emOMes;
    /// <summary>
    /// -1 means no category chosen. The watch command refuses any index outside
    /// CategoriasParaVigiar.
    /// </summary>
    private int _indiceCategoriaVigiar = -1;
    private string _estabelecimentoVigiar = "";
    private string _tetoVigiar = "";
    private string? _resultadoVigiar;

    public ResumoDoMesViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        // The date must be in yyyy-MM-dd form. ParseExact below throws on any other form, and
        // DepoisDeHojeFmt slices its first seven characters.
        _hojeIso = string.IsNullOrWhiteSpace(hojeIso) ? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : hojeIso;
        _resumo = new ResumoDoMesService(conn);
        _vigiar = new VigiarService(conn);
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        Ano = hoje.Year;
        Mes = hoje.Month;
        // The categories are read once here. Changing the month does not reload them.
        CarregarCategoriasParaVigiar();
        Recarregar();
    }

    public int Ano { get; private set; }
    public int Mes { get; private set; }

    /// <summary>Opens the budget (the «Por categoria» tab, when the summary lives in «O mês»).</summary>
    public Action? AbrirOrcamento { get; set; }

    public bool EmOMes
    {
        get => _emOMes;
        // Embutido mirrors _emOMes, so it is notified only when EmOMes really changes.
        set { if (SetProperty(ref _emOMes, value)) OnPropertyChanged(nameof(Embutido)); }
    }

    /// <summary>Inside «O mês» the header and the month picker are the host's.</summary>
    public bool Embutido => _emOMes;

    public string Subtitulo => "O que entrou e saiu em " + MesPorExtenso + ", os maiores gastos e o que você vigia.";
    /// <summary>
    /// Formats day 1 of the shown month with the month name, «de» and the four-digit year in pt-BR.
    /// </summary>
    public string MesPorExtenso => new DateTime(Ano, Mes, 1).ToString("MMMM 'de' yyyy", Br);

    /// <summary>The month as «aaaa-MM»; a half-typed text stays until it reads as a month.</summary>
    public string Competencia
    {
        // With nothing typed, the zero-padded month is shown, e.g. Mes 3 becomes «-03».
        get => _competenciaDigitada.Length > 0 ? _competenciaDigitada : $"{Ano:0000}-{Mes:00}";
        // Setting only stores the text. VerMesCommand is what changes the month.
        set => SetProperty(ref _competenciaDigitada, value ?? "");
    }

    /// <summary>Goes to the month typed in <see cref="Competencia"/>; an unreadable text changes nothing.</summary>
    public RelayCommand VerMesCommand => _cmdVerMes ??= new RelayCommand(() =>
    {
        // A text that does not parse leaves the month and the typed text as they are.
        if (DateTime.TryParseExact(Competencia.Trim(), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            IrParaMes(d.Year, d.Month);
    });
    private RelayCommand? _cmdVerMes;

    public void IrParaMes(int ano, int mes)
    {
        Ano = ano;
        Mes = mes;
        // Clears the typed text so Competencia shows the new month, and clears the last message so
        // it does not linger on another month.
        _competenciaDigitada = "";
        ResultadoVigiar = null;
        Recarregar();
    }

    // ---- Os números do mês ----------------------------------------------------------------------

    public bool TemDados { get; private set; }
    public bool Vazio => !TemDados;
    public string MensagemVazia => $"Nenhum lançamento em {MesPorExtenso}: importe o extrato ou lance à mão, e o resumo aparece aqui.";
    public string Entradas { get; private set; } = "";
    public string Saidas { get; private set; } = "";
    public string Resultado { get; private set; } = "";
    public bool ResultadoNegativo { get; private set; }

    /// <summary>The spending against the usual of the previous months (with data).</summary>
    public string Normal { get; private set; } = "";
    public string DepoisDeHoje { get; private set; } = "";
    public bool TemDepoisDeHoje => DepoisDeHoje.Length > 0;

    public ObservableCollection<ItemDoResumoVM> Categorias { get; } = new();
    public ObservableCollection<ItemDoResumoVM> Estabelecimentos { get; } = new();

    public ObservableCollection<LinhaOrcamentoVM> LinhasOrcamento { get; } = new();
    public bool TemOrcamento => LinhasOrcamento.Count > 0;
    public string OrcamentoResumo { get; private set; } = "";
    public bool PodeAbrirOrcamento => AbrirOrcamento is not null;
    public RelayCommand AbrirOrcamentoCommand => _cmdAbrirOrc ??= new RelayCommand(() => AbrirOrcamento?.Invoke());
    private RelayCommand? _cmdAbrirOrc;

    public void Recarregar()
    {
        // The lists are cleared before the read, so a failed read leaves them empty rather than
        // showing the previous month.
        Categorias.Clear();
        Estabelecimentos.Clear();
        LinhasOrcamento.Clear();
        try
        {
            var r = _resumo.Resumo(Ano, Mes);
            // Counts entries, not amounts: a month whose entries add up to zero still has data.
            TemDados = r.Lancamentos > 0;
            Entradas = r.Entradas.ToString("N2", Br);
            Saidas = r.Saidas.ToString("N2", Br);
            // Only a positive result gets «+». A negative one keeps the minus from "N2", and zero
            // shows «0,00».
            Resultado = (r.Resultado > 0 ? "+" : "") + r.Resultado.ToString("N2", Br);
            ResultadoNegativo = r.Resultado < 0;
            // Three texts: no earlier months, a known percentage, or only the usual amount. The
            // percentage is rounded by the "0" format, e.g. pct 12.6 reads «13% a mais» and pct -8
            // reads «8% a menos».
            Normal = !r.TemNormal ? "Ainda não há meses anteriores para comparar."
                : r.PercentualDoNormal is decimal pct
                    ? $"O normal dos últimos {Plural.De(r.MesesNoNormal, "mês", "meses")} é {r.NormalDasSaidas.ToString("N2", Br)} de saídas: "
                      + (pct == 0 ? "este mês está no normal." : pct > 0 ? $"este mês gastou {pct:0}% a mais." : $"este mês gastou {-pct:0}% a menos.")
                    : $"O normal dos últimos {Plural.De(r.MesesNoNormal, "mês", "meses")} é {r.NormalDasSaidas.ToString("N2", Br)} de saídas.";
            // Targets of watched places, compared ordinally with normalized names. A place already
            // watched gets PodeVigiar false.
            var vigiados = _vigiar.Lista().Where(i => i.Tipo == ItemVigiado.Estabelecimento).Select(i => i.Alvo).ToHashSet(StringComparer.Ordinal);
            foreach (var c in r.MaioresCategorias) Categorias.Add(new ItemDoResumoVM(c.Nome, c.Valor.ToString("N2", Br)));
            foreach (var e in r.MaioresEstabelecimentos)
                Estabelecimentos.Add(new ItemDoResumoVM(e.Nome, e.Valor.ToString("N2", Br),
                    !vigiados.Contains(SugestoesDosDozeMeses.Normalizar(e.Nome))));
            DepoisDeHoje = DepoisDeHojeFmt();
            CarregarOrcamento();
        }
        catch (SqliteException ex)
        {
            TemDados = false;
            // Every text is blanked, and the error goes to ResultadoVigiar, the line the watch
            // commands also use.
            Entradas = Saidas = Resultado = Normal = DepoisDeHoje = "";
            ResultadoVigiar = MensagemDeErroDaBase.Para(ex, "leitura");
        }
        // Runs outside the try, so the watched list reloads even after a failed summary. It
        // catches its own errors.
        RecarregarVigiados();
        // These properties have private setters that raise no notification, so each reload raises
        // them all here. A new property shown in the view must be added to this list.
        foreach (var n in new[] { nameof(Ano), nameof(Mes), nameof(Competencia), nameof(Subtitulo), nameof(MesPorExtenso),
                     nameof(TemDados), nameof(Vazio), nameof(MensagemVazia), nameof(Entradas), nameof(Saidas), nameof(Resultado),
                     nameof(ResultadoNegativo), nameof(Normal), nameof(DepoisDeHoje), nameof(TemDepoisDeHoje),
                     nameof(TemOrcamento), nameof(OrcamentoResumo), nameof(PodeAbrirOrcamento) })
            OnPropertyChanged(n);
    }

    /// <summary>Only the current month has an «after today»: what is still to come in and go out until its end.</summary>
    private string DepoisDeHojeFmt()
    {
        // Compares the shown month's «aaaa-MM» with the first seven characters of today. Any other
        // month returns empty, which hides the line through TemDepoisDeHoje.
        if ($"{Ano:0000}-{Mes:00}" != _hojeIso[..7]) return "";
        var (recebido, gasto) = _resumo.DepoisDeHoje(Ano, Mes, _hojeIso);
        // Nothing still to come in or go out also hides the line.
        if (recebido == 0m && gasto == 0m) return "";
        return $"Depois de hoje, até o fim do mês: entram {recebido.ToString("N2", Br)} e saem {gasto.ToString("N2", Br)} (já lançados com data futura).";
    }

    private void CarregarOrcamento()
    {
        // A new OrcamentoService is made on each reload, over the same connection.
        var painel = new OrcamentoService(_conn).Painel(Ano, Mes);
        foreach (var l in painel.Orcadas) LinhasOrcamento.Add(new LinhaOrcamentoVM(l));
        // Amounts are shown with Math.Abs, so a sign on them does not show: Orcado -500 and Gasto
        // -320 read «Orçado 500,00 · gasto 320,00». The outside-budget part appears only when
        // GastoSemTeto is not zero.
        OrcamentoResumo = painel.Orcadas.Count == 0 ? ""
            : $"Orçado {Math.Abs(painel.Orcado).ToString("N2", Br)} · gasto {Math.Abs(painel.Gasto).ToString("N2", Br)}"
              + (painel.GastoSemTeto != 0m ? $" · {Math.Abs(painel.GastoSemTeto).ToString("N2", Br)} fora do orçamento" : "");
    }

    // ---- Vigiar ------------------------------------------------------------------------------------

    public ObservableCollection<VigiadoVM> Vigiados { get; } = new();
    /// <summary>
    /// The collection does not notify this property. RecarregarVigiados raises it after each
    /// refill.
    /// </summary>
    public bool SemVigiados => Vigiados.Count == 0;

    /// <summary>The expense categories one can watch.</summary>
    public IReadOnlyList<CategoriaDaLista> CategoriasParaVigiar { get; private set; } = Array.Empty<CategoriaDaLista>();
    public int IndiceCategoriaVigiar { get => _indiceCategoriaVigiar; set => SetProperty(ref _indiceCategoriaVigiar, value); }
    public string EstabelecimentoVigiar { get => _estabelecimentoVigiar; set => SetProperty(ref _estabelecimentoVigiar, value ?? ""); }
    public string TetoVigiar { get => _tetoVigiar; set => SetProperty(ref _tetoVigiar, value ?? ""); }
    public string? ResultadoVigiar { get => _resultadoVigiar; private set => SetProperty(ref _resultadoVigiar, value); }

    /// <summary>Why the watch buttons are locked (the licence), or null.</summary>
    public string? MotivoSemEscrita => PodeEscreverAgora ? null : MotivoDaEscrita;

    private void CarregarCategoriasParaVigiar()
    {
        try
        {
            // Only active categories go in porId. A child whose parent is inactive therefore shows
            // only its own name.
            var todas = new CategoriaRepository(_conn).Listar().Where(c => c.Ativa).ToList();
            var porId = todas.ToDictionary(c => c.Id);
            // Gives «Pai/Filho» with both names trimmed, or the name alone when there is no
            // parent.
            string Caminho(Categoria c)
                => c.PaiId is { } p && porId.TryGetValue(p, out var pai) ? pai.Nome.Trim() + "/" + c.Nome.Trim() : c.Nome.Trim();
            // Only expense subcategories, meaning ones with a parent, can be watched. They are
            // sorted by label without regard to case.
            CategoriasParaVigiar = todas.Where(c => c.Natureza == "despesa" && c.PaiId is not null)
                .Select(c => new CategoriaDaLista(c.Id, Caminho(c), c.Codigo, c.Tratamento, c.Natureza))
                .OrderBy(c => c.Rotulo, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (SqliteException) { CategoriasParaVigiar = Array.Empty<CategoriaDaLista>(); }
        // Raised outside the try, so the view also updates to the empty list after a failure.
        OnPropertyChanged(nameof(CategoriasParaVigiar));
    }

    private void RecarregarVigiados()
    {
        Vigiados.Clear();
        // A read failure leaves the list empty with no message.
        try { foreach (var s in _vigiar.Situacao(Ano, Mes)) Vigiados.Add(new VigiadoVM(s)); }
        catch (SqliteException) { }
        OnPropertyChanged(nameof(SemVigiados));
        // Re-evaluated on each reload, because the write permission can change between reloads.
        OnPropertyChanged(nameof(MotivoSemEscrita));
    }

    /// <summary>The typed ceiling: empty is «no ceiling»; an unreadable or non-positive amount is refused.</summary>
    private bool LerTeto(out decimal? teto)
    {
        // teto is also null on refusal, so callers must stop when this returns false.
        teto = null;
        // A blank field is accepted as «no ceiling».
        if (string.IsNullOrWhiteSpace(TetoVigiar)) return true;
        var lido = DinheiroDigitado.Ler(TetoVigiar, false);
        // Refuses unreadable text and amounts of zero or less, such as «0» or «-10». The reader's
        // own message is used when there is one.
        if (!lido.EhOk || lido.Valor <= 0m)
        {
            ResultadoVigiar = (lido.Mensagem ?? "Teto inválido.") + " (O teto é opcional: deixe em branco para vigiar sem teto.) Nada foi gravado.";
            return false;
        }
        teto = lido.Valor;
        return true;
    }

    public RelayCommand VigiarCategoriaCommand => _cmdVigiarCat ??= new RelayCommand(() =>
    {
        if (IndiceCategoriaVigiar < 0 || IndiceCategoriaVigiar >= CategoriasParaVigiar.Count)
        {
            ResultadoVigiar = "Escolha a categoria a vigiar.";
            return;
        }
        // Order of checks: choice, then ceiling, then Barrado. Input errors are reported before
        // the write permission.
        if (!LerTeto(out var teto)) return;
        if (Barrado(out var motivo)) { ResultadoVigiar = motivo; return; }
        var c = CategoriasParaVigiar[IndiceCategoriaVigiar];
        try
        {
            _vigiar.VigiarCategoria(c.Id, c.Rotulo, teto);
            // Only the ceiling is cleared. The chosen category stays selected.
            TetoVigiar = "";
            ResultadoVigiar = $"Vigiando «{c.Rotulo}»" + (teto is decimal t ? $", com teto de {t.ToString("N2", Br)} por mês." : ", sem teto.");
            // Only the watched list reloads. Watching a category does not change the places'
            // PodeVigiar flags.
            RecarregarVigiados();
        }
        catch (SqliteException ex) { ResultadoVigiar = MensagemDeErroDaBase.Para(ex, "gravação"); }
    });
    private RelayCommand? _cmdVigiarCat;

    public RelayCommand VigiarEstabelecimentoCommand => _cmdVigiarEstab ??= new RelayCommand(() => VigiarLugar(EstabelecimentoVigiar));
    private RelayCommand? _cmdVigiarEstab;

    /// <summary>Watches one of the month's biggest places, with the ceiling typed (if any).</summary>
    public RelayCommand<ItemDoResumoVM?> VigiarEsteCommand => _cmdVigiarEste ??= new RelayCommand<ItemDoResumoVM?>(i =>
    {
        // A null item is ignored.
        if (i is not null) VigiarLugar(i.Nome);
    });
    private RelayCommand<ItemDoResumoVM?>? _cmdVigiarEste;

    private void VigiarLugar(string descricao)
    {
        if (string.IsNullOrWhiteSpace(descricao)) { ResultadoVigiar = "Digite o estabelecimento como ele aparece no extrato."; return; }
        if (!LerTeto(out var teto)) return;
        if (Barrado(out var motivo)) { ResultadoVigiar = motivo; return; }
        try
        {
            // A null result means the name was refused and nothing was written.
            if (_vigiar.VigiarEstabelecimento(descricao, teto) is not { } item)
            {
                ResultadoVigiar = $"«{descricao.Trim()}» não serve como nome de estabelecimento (precisa de letras e de até {VigiarService.TamanhoMaximoDoNome} caracteres). Nada foi gravado.";
                return;
            }
            // Both fields are cleared only after a successful write.
            EstabelecimentoVigiar = "";
            TetoVigiar = "";
            ResultadoVigiar = $"Vigiando «{item.Nome}»" + (teto is decimal t ? $", com teto de {t.ToString("N2", Br)} por mês." : ", sem teto.");
            // A full reload recomputes PodeVigiar, so the place just watched loses its flag.
            Recarregar();
        }
        catch (SqliteException ex) { ResultadoVigiar = MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    public RelayCommand<VigiadoVM?> DeixarDeVigiarCommand => _cmdDeixar ??= new RelayCommand<VigiadoVM?>(v =>
    {
        if (v is null) return;
        if (Barrado(out var motivo)) { ResultadoVigiar = motivo; return; }
        try
        {
            // The item is identified by its Tipo and Alvo, not by its displayed name.
            _vigiar.Deixar(v.Tipo, v.Alvo);
            ResultadoVigiar = $"«{v.Nome}» saiu da lista de vigiados.";
            // A full reload, so a place that stops being watched gets its PodeVigiar flag back.
            Recarregar();
        }
        catch (SqliteException ex) { ResultadoVigiar = MensagemDeErroDaBase.Para(ex, "gravação"); }
    });
    private RelayCommand<VigiadoVM?>? _cmdDeixar;
}
