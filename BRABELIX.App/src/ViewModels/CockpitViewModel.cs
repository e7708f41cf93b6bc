/*
 * Builds the home dashboard's state. Each Recarregar reads today's balance per account, and the
 * balance at the end of the previous month, in a single ExtratoService call. From those balances
 * it derives the consolidated total and its caveats, and it passes the same balances to
 * PatrimonioService for the net-worth snapshots of both dates. It then rebuilds the recent-entries
 * list and, through RecarregarPainel, the month, budget, goals, bills-due, companies and
 * month-control blocks. Nearly every displayed value is a getter over private fields, so a reload
 * overwrites the fields and raises PropertyChanged for batches of names, and a new derived
 * property must join the matching batch. Edits and deletions of recent entries go through
 * EditoresPorConta, using an entry-to-account map that only the latest reload fills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O painel de entrada do programa: saldo de hoje por conta e o consolidado (<see cref="ExtratoService"/>),
/// os lançamentos mais recentes, o patrimônio líquido com sua ressalva e seus gráficos (<see cref="PatrimonioService"/>),
/// o mês corrente, o orçamento, as metas, as contas a vencer e a aba das empresas.
/// «Hoje» é o dia local, ou a data fixada no construtor (para o teste ser determinístico).
/// </summary>
public sealed class CockpitViewModel : ViewModelBase
{
    private readonly ExtratoService _extrato;
    private readonly PatrimonioService _patrimonioSvc;
    /// <summary>
    /// The single connection shared by every query here and by every service, panel and report view
    /// model this class creates.
    /// </summary>
    private readonly SqliteConnection _conn;
    // Quantos mais recentes mostra o painel.
    private readonly int _ultimosN;
    /// <summary>
    /// Navigation callback: it receives a route and returns a warning, which is empty or null when
    /// navigation succeeded. When the callback is absent the panel cannot navigate, so PodeNavegar
    /// and MostraTrazerOf are both false.
    /// </summary>
    private readonly Func<string, string>? _navegar;
    private RelayCommand<string>? _cmdIrCommand;
    /// <summary>
    /// Computed once in the constructor from mapeamento_import and never refreshed by Recarregar;
    /// it is false when that table is missing.
    /// </summary>
    private bool _temContaDoOf;
    /// <summary>
    /// Receives the date as a string evaluated once during construction, plus Recarregar as a
    /// delegate, so editor actions can call back into this panel.
    /// </summary>
    private readonly EditoresPorConta _editores;
    public bool PodeNavegar => _navegar != null;
    private string _avisoNavegacao = "";
    // Lançamento → conta, só das linhas carregadas no último Recarregar.
    private readonly Dictionary<long, long> _contaDoLancamento = [];

    /// <summary>O aviso da última tentativa de navegar (vazio quando levou).</summary>
    public string AvisoNavegacao
    {
        get => _avisoNavegacao;
        private set => SetProperty(ref _avisoNavegacao, value);
    }

    /// <summary>
    /// Computed from AvisoNavegacao, so SetProperty does not announce it; IrCommand raises it by
    /// hand after every attempt.
    /// </summary>
    public bool TemAvisoNavegacao => AvisoNavegacao.Length > 0;

    /// <summary>
    /// Created lazily and reused. A null route or a missing callback does nothing. The returned
    /// warning replaces the previous one, so a successful navigation clears an older warning, and a
    /// null return becomes an empty string.
    /// </summary>
    public RelayCommand<string> IrCommand => _cmdIrCommand ??= new RelayCommand<string>(rota =>
    {
        if (rota is null || _navegar is null) return;
        AvisoNavegacao = _navegar(rota) ?? "";
        OnPropertyChanged(nameof(TemAvisoNavegacao));
    });

    /// <summary>
    /// The shortcut appears only when navigation is possible and at least one mapping with an
    /// origin key starting with «of:» exists.
    /// </summary>
    public bool MostraTrazerOf => PodeNavegar && _temContaDoOf;

    /// <summary>
    /// Optional: when present, the constructor subscribes to its Terminou event so the panel
    /// reloads after a full update.
    /// </summary>
    public AtualizacaoGeral? Atualizacao { get; }
    public bool PodeAtualizarTudo => Atualizacao is not null;

    /// <summary>
    /// Assigned only inside Recarregar, and its private setter does not notify, so Recarregar
    /// raises this name and TemAplicacoesNoTempo itself.
    /// </summary>
    public string AplicacoesNoTempoTxt { get; private set; } = "";

    /// <summary>
    /// One row per balance line of today, cleared and refilled on each reload after the net-worth
    /// snapshot is computed.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CockpitConta> PorConta { get; } = [];

    /// <summary>
    /// Filled or emptied by AtualizarGrafico; it is emptied whenever there is no snapshot or the
    /// snapshot is marked absent.
    /// </summary>
    public GraficoVM GraficoComposicao { get; }
        = new GraficoVM("Composição do patrimônio — as naturezas da legenda; onde está registrado (o país) fica nos detalhes");
    public GraficoVM GraficoBarraComposicao { get; }
        = new GraficoVM("Ativos por natureza e dívidas, na mesma escala");
    /// <summary>
    /// Rows of the exterior/Brazil/no-country breakdown and its footnotes, rebuilt on every
    /// AtualizarGrafico call.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<LinhaDaFronteiraVM> Fronteira { get; } = [];

    // O mês anterior em nome (para o texto do «desde»).
    private string _mesAnteriorFmt = "";

    /// <summary>
    /// Rows are replaced through `with` copies, not changed in place, so the collection reports a
    /// Replace and the bound row redraws its confirmation state.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CockpitLancamento> Ultimos { get; } = [];
    /// <summary>
    /// Ids of accounts that have at least one entry under the DataCalendario date lens. Accounts
    /// outside this set are flagged SemMovimento in PorConta.
    /// </summary>
    private HashSet<long> _contasComLancamento = new HashSet<long>();

    /// <summary>
    /// Zero until the first RecarregarPainel, and reset to zero when reading the month throws a
    /// SqliteException.
    /// </summary>
    private BRABELIX.App.Services.FluxoDoMes _mes = new BRABELIX.App.Services.FluxoDoMes(0m, 0m);
    /// <summary>As metas do bloco (só as abertas, as mais adiantadas primeiro).</summary>
    public System.Collections.ObjectModel.ObservableCollection<MetaDoPainelVM> MetasDoPainel { get; }
        = [];
    /// <summary>
    /// Rebuilt in RecarregarPainel from painel.Empresas over today's balances.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<EmpresaDoPainelVM> Empresas { get; } = [];
    /// <summary>
    /// A value with zero categories means there is no budget this month, and every budget text
    /// switches to its «sem orçamento» form.
    /// </summary>
    private BRABELIX.App.Services.OrcamentoNoPainel _orcamento = new BRABELIX.App.Services.OrcamentoNoPainel(0, 0, 0m, 0m);
    /// <summary>
    /// Used only when Preferencias is null. Ordinal comparison keeps the «+bloco» marks distinct
    /// from the plain block names.
    /// </summary>
    private readonly HashSet<string> _ocultosLocais = new HashSet<string>(StringComparer.Ordinal);
    public System.Collections.ObjectModel.ObservableCollection<VencimentoDoPainelVM> Vencimentos { get; } = [];
    /// <summary>
    /// The bills-due result for the whole agenda; starts as ContasAVencerNoPainel.Vazio until the
    /// first panel reload.
    /// </summary>
    private ContasAVencerNoPainel _aVencer = ContasAVencerNoPainel.Vazio;
    /// <summary>
    /// The last company list read, kept so the company detail, the selector and EmpresaSemConta can
    /// use it without another query.
    /// </summary>
    private IReadOnlyList<EmpresaNoPainel> _empresasLidas = Array.Empty<EmpresaNoPainel>();
    /// <summary>
    /// Holds one option per company, preceded by a «Todas as empresas» option with a null PessoaId
    /// only when there is more than one company.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<OpcaoDaEmpresaVM> OpcoesDeEmpresa { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<VencimentoDoPainelVM> VencimentosDaEmpresa { get; } = [];
    private ContasAVencerNoPainel _aVencerDaEmpresa = ContasAVencerNoPainel.Vazio;

    /// <summary>
    /// The bills-due window in days, used for both the family agenda and the company agenda.
    /// </summary>
    public const int DiasDasContasAVencer = 15;
    /// <summary>
    /// At most this many bill rows are shown; the rest are only counted in ContasAVencerMaisFmt.
    /// </summary>
    public const int LinhasDasContasAVencer = 6;
    /// <summary>
    /// Count of past-due agenda items not yet settled, read in RecarregarPainel.
    /// </summary>
    private int _vencidos;

    /// <summary>
    /// Order matters here. _hojeIso is stored before _editores is built because that constructor
    /// calls HojeIso(). Recarregar runs before the event subscription, so every collection is
    /// filled before the view binds. Preferencias is init-only, so it is assigned after this
    /// constructor; the visibility getters read it lazily, and the first load does not depend on
    /// it.
    /// </summary>
    public CockpitViewModel(SqliteConnection conn, int ultimosN = 10, string? hojeIso = null,
        Func<string, string>? navegar = null, AtualizacaoGeral? atualizacao = null)
    {
        _navegar = navegar;
        Atualizacao = atualizacao;
        _conn = conn;
        // Any positive count of mappings with an «of:» origin key turns on the import shortcut.
        try { _temContaDoOf = conn.ExecuteScalar<long>(
            "SELECT count(*) FROM mapeamento_import WHERE chave_origem LIKE 'of:%'") > 0; }
        catch (SqliteException) { _temContaDoOf = false; }   // base sem a tabela de mapeamento: nada a importar por ali
        _hojeIso = hojeIso;   // nulo (produção): lê o relógio local em cada Recarregar; o teste fixa a data
        _extrato = new ExtratoService(conn);
        _patrimonioSvc = new PatrimonioService(conn);
        _ultimosN = ultimosN;
        // The date is passed as a value, so the editors keep the construction-time date while
        // Recarregar asks for HojeIso() again on each call.
        _editores = new EditoresPorConta(conn, HojeIso(), null, Recarregar, () => Guarda);
        Recarregar();
        // Terminada a atualização completa, o painel se relê. WeakReference: o evento não prende este painel
        // depois que ele sai de cena; o próprio handler se desliga quando o painel já foi coletado.
        if (atualizacao is not null)
        {
            // A weak reference keeps the long-lived event source from keeping this view model
            // alive.
            var fraco = new WeakReference<CockpitViewModel>(this);
            // Declared as null first so the lambda can name itself and unsubscribe once the panel
            // has been collected.
            Action? aoTerminar = null;
            aoTerminar = () =>
            {
                if (fraco.TryGetTarget(out var vm)) vm.Recarregar();
                else atualizacao.Terminou -= aoTerminar!;
            };
            // The subscription is made only once, here; nothing else in this class removes it
            // except the handler itself.
            atualizacao.Terminou += aoTerminar;
        }
    }

    /// <summary>O editor da conta do lançamento aberto pelo painel.</summary>
    public ExtratoViewModel? Editor { get; private set; }
    /// <summary>
    /// False when no editor is open; otherwise it follows the editor's EmEdicaoDeLancamento flag.
    /// </summary>
    public bool Editando => Editor?.EmEdicaoDeLancamento ?? false;
    /// <summary>
    /// Moves the PropertyChanged subscription from the old editor to the new one only when the
    /// reference really changes. Editando is raised in every case because the same editor may have
    /// entered or left edit mode.
    /// </summary>
    private void UsarEditor(ExtratoViewModel? e)
    {
        if (!ReferenceEquals(Editor, e))
        {
            if (Editor is not null) Editor.PropertyChanged -= EditorMudou;
            Editor = e;
            Editor!.PropertyChanged += EditorMudou;
            OnPropertyChanged(nameof(Editor));
        }
        OnPropertyChanged(nameof(Editando));
    }
    /// <summary>
    /// Forwards only the edit-mode change as Editando; other editor property changes are ignored.
    /// </summary>
    private void EditorMudou(object? s, PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(ExtratoViewModel.EmEdicaoDeLancamento)) OnPropertyChanged(nameof(Editando)); }

    // Linha dos «Últimos lançamentos»: ✎ abre o movimento no editor da conta,
    // ✕ pede confirmação NA PRÓPRIA LINHA e exclui pelo mesmo caminho da tela do extrato.
    private long? _excluirPendente;                // a linha com a confirmação aberta
    /// <summary>
    /// Backing fields for the lazily created row commands; each command is built on first access
    /// and then reused.
    /// </summary>
    private RelayCommand<long?>? _cmdEditarCommand;
    private RelayCommand<long?>? _cmdExcluirCommand;
    private RelayCommand<long?>? _cmdConfirmarExcluirCommand;
    private RelayCommand? _cmdCancelarExcluirCommand;

    /// <summary>
    /// A null id, as when the binding has no row, is ignored.
    /// </summary>
    public RelayCommand<long?> EditarCommand =>
        _cmdEditarCommand ??= new RelayCommand<long?>(id => { if (id is { } i) Editar(i); });
    /// <summary>
    /// Records the pending id, then rewrites every row so that only the matching row asks for
    /// confirmation. Example: with rows 5, 7 and 9, clicking ✕ on 7 leaves Perguntando true only on
    /// 7; clicking ✕ on 9 next moves the question to 9.
    /// </summary>
    public RelayCommand<long?> ExcluirCommand =>
        _cmdExcluirCommand ??= new RelayCommand<long?>(id =>
        {
            if (id is not { } i) return;
            _excluirPendente = i;
            for (var k = 0; k < Ultimos.Count; k++) Ultimos[k] = Ultimos[k] with { Perguntando = Ultimos[k].Id == i };
        });
    /// <summary>
    /// Deletes only when the id equals the pending one, so a confirm click from a row that is no
    /// longer asking is ignored. The pending id is cleared before Excluir runs.
    /// </summary>
    public RelayCommand<long?> ConfirmarExcluirCommand =>
        _cmdConfirmarExcluirCommand ??= new RelayCommand<long?>(id =>
        {
            if (id is not { } i || _excluirPendente != i) return;
            _excluirPendente = null;
            Excluir(i);
        });
    /// <summary>
    /// Clears the pending id and rewrites only the rows that were asking, leaving the other rows
    /// untouched.
    /// </summary>
    public RelayCommand CancelarExcluirCommand =>
        _cmdCancelarExcluirCommand ??= new RelayCommand(() =>
        {
            _excluirPendente = null;
            for (var k = 0; k < Ultimos.Count; k++) if (Ultimos[k].Perguntando) Ultimos[k] = Ultimos[k] with { Perguntando = false };
        });
    /// <summary>Abre o lançamento no editor da conta (pelo mapa das linhas recém-carregadas).</summary>
    public void Editar(long lancamentoId)
    {
        if (!_contaDoLancamento.TryGetValue(lancamentoId, out var contaId)) return;
        _editores.EditarPelaTela(contaId, lancamentoId);
        UsarEditor(_editores.Atual);
    }
    /// <summary>Exclui o lançamento como manda a tela do extrato.</summary>
    public void Excluir(long lancamentoId)
    {
        if (!_contaDoLancamento.TryGetValue(lancamentoId, out var contaId)) return;
        _editores.ExcluirPelaTela(contaId, lancamentoId);
        UsarEditor(_editores.Atual);
    }

    /// <summary>
    /// Today's consolidated total as returned by ExtratoService; its display depends on PorConta as
    /// well, through ConsolidadoAusente.
    /// </summary>
    private decimal _consolidado;
    /// <summary>
    /// The statement about today's total. It drives the sentence, the closed-account alert and the
    /// short notice; null hides all three.
    /// </summary>
    private DeclaracaoDoConsolidado? _declaracao;

    /// <summary>
    /// Today's snapshot from PatrimonioService; every net-worth, chart and company-equity property
    /// reads it.
    /// </summary>
    private Patrimonio? _patrimonio;
    private SemCategoriaResumo? _semCategoria;
    private Patrimonio? _anterior;            // o fim do mês anterior; nulo quando não dá para apurá-lo
    /// <summary>
    /// _relatorios is created on first access. _investido and _metasAbertas are refreshed by
    /// RecarregarPainel. _abaEmpresas selects the companies tab and is forced back to false when no
    /// companies exist.
    /// </summary>
    private readonly string? _hojeIso; private RelatoriosViewModel? _relatorios; private decimal _investido; private int _metasAbertas; private bool _abaEmpresas;   // null em produção: lê o relógio

    public decimal Consolidado
    {
        get => _consolidado;
        private set => SetProperty(ref _consolidado, value);
    }

    /// <summary>
    /// The total shows as a dash when there are no accounts or when every account has no movement.
    /// Example: two accounts, neither with entries, show «—» instead of R$ 0,00.
    /// </summary>
    public bool ConsolidadoAusente => PorConta.Count == 0 || PorConta.All(c => c.SemMovimento);
    public string ConsolidadoFmt => ConsolidadoAusente ? "—" : Consolidado.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Never true while the total is shown as absent, even if the stored value is below zero.
    /// </summary>
    public bool ConsolidadoNegativo => !ConsolidadoAusente && Consolidado < 0;
    public string DeclaracaoDoTotal => _declaracao?.Frase ?? "";
    public bool TemAplicacoesNoTempo => AplicacoesNoTempoTxt.Length > 0;
    public bool TemDeclaracao => DeclaracaoDoTotal.Length > 0;
    public bool AlertaDeEncerrada => _declaracao?.AlertaDeEncerradaComSaldo ?? false;
    /// <summary>
    /// Lists each closed account that still has a balance as «name: amount», joined with « · »; the
    /// alert field and its list come from the same statement.
    /// </summary>
    public string AlertaDeEncerradaTexto => AlertaDeEncerrada
        ? "Conta encerrada com saldo — " + string.Join(" · ", _declaracao!.EncerradasComSaldo.Select(e => e.Item1 + ": " + Moeda(e.Item2)))
          + " — confira se é resíduo de lançamento ou dinheiro que ainda existe. O total acima já o inclui."
        : "";
    public bool Vazio => PorConta.Count == 0;
    public string MensagemVazio => "Nenhuma conta cadastrada ainda.";

    /// <summary>
    /// Empty when no snapshot has been computed.
    /// </summary>
    public IReadOnlyList<ParcelaPatrimonio> Parcelas =>
        _patrimonio?.Parcelas ?? Array.Empty<ParcelaPatrimonio>();

    /// <summary>
    /// Each parcel is formatted with N2 in pt-BR. Liabilities get a fixed red; assets get
    /// Graficos.CorDe by nature and by position in the full Parcelas list.
    /// </summary>
    public IReadOnlyList<ParcelaDoPatrimonioVM> Composicao =>
        Parcelas.Select((p, i) => new ParcelaDoPatrimonioVM(p.Natureza, p.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")),
            p.SemValor, p.EhPassivo ? "#DC2626" : Graficos.CorDe(p.Natureza, i))).ToList();

    // ══════════════════ O GRÁFICO DO PATRIMÔNIO
    private void AtualizarGrafico()
    {
        // Cleared first so old rows never survive, including the early return below.
        Fronteira.Clear();
        // Without a usable snapshot, both charts are emptied and no frontier rows are added.
        if (_patrimonio is null || _patrimonio.Ausente) { GraficoComposicao.Esvaziar(); GraficoBarraComposicao.Esvaziar(); return; }
        AtualizarBarra(_patrimonio);
        // The ring uses assets only, and colour indices count positions inside the asset list.
        var fatias = _patrimonio.Parcelas
            .Where(p => !p.EhPassivo).ToList()
            .Select((p, i) => new FatiaDoAnel(p.Natureza, p.Valor, Graficos.CorDe(p.Natureza, i))).ToList();
        // A fronteira: exterior + Brasil + sem país registrado = total dos ativos que somam.
        var fr = _patrimonioSvc.Fronteira(_patrimonio, HojeIso(), HojeIso());
        var totalAtivo = _patrimonio.AtivosQueSomam;
        // The clamping makes the three slices add up to totalAtivo when that total is positive.
        // Example: total 100, exterior 20 and Brazil 50 give 20, 50 and 30 without a country. With
        // exterior 120 and Brazil 30, the result is 100, 0 and 0.
        var exterior = Math.Max(0m, Math.Min(fr.Exterior, totalAtivo));
        var brasil = Math.Max(0m, Math.Min(fr.BrasilPorEvidencia, totalAtivo - exterior));   // nunca passa do que sobra
        var semPais = totalAtivo - exterior - brasil;
        var formaDaFronteira = new[]
        {
            new FatiaDoAnel("Exterior (registrado)", exterior, "#7A3B96"),
            new FatiaDoAnel("Brasil (por evidência)", brasil, "#0284C7"),
            new FatiaDoAnel("Sem país registrado", semPais, "#94A3B8"),
        };
        // Total liabilities, passed only to the ring's text description.
        var gv = _patrimonio.Passivos;
        // The ring is drawn at a fixed size of 234. Its description also receives all assets, the
        // value-less items and the count of value-less foreign items.
        GraficoComposicao.Mostrar(
            Graficos.Rosca(fatias, 234),
            Graficos.DescreverAnel(fatias, formaDaFronteira, totalAtivo, _patrimonio.Ativos, gv, _patrimonio.SemValor, fr.ItensNoExteriorSemValor),
            Graficos.TabelaDoAnel(fatias, formaDaFronteira, totalAtivo));
        // Each frontier slice becomes a row with its share in pt-BR P1 format; a dash replaces the
        // share when totalAtivo is zero, which avoids a division by zero.
        foreach (var f in formaDaFronteira)
            Fronteira.Add(new LinhaDaFronteiraVM(f.Rotulo,
                totalAtivo > 0 ? (f.Valor / totalAtivo).ToString("P1", CultureInfo.GetCultureInfo("pt-BR")) : "—", Moeda(f.Valor)));
        // The three footnote rows below are added only when their counts are positive.
        if (fr.ContasNoExterior > 0)
            Fronteira.Add(new LinhaDaFronteiraVM("contas marcadas «no exterior»", $"{fr.ContasNoExterior}", Moeda(fr.Exterior)));
        if (fr.ItensNoExteriorSemValor > 0)
            Fronteira.Add(new LinhaDaFronteiraVM("cripto no exterior, sem cotação", $"{fr.ItensNoExteriorSemValor} item(ns)", "—"));
        if (fr.ContasSemCotacao > 0)
            Fronteira.Add(new LinhaDaFronteiraVM("contas em moeda estrangeira sem cotação (fora do total)", $"{fr.ContasSemCotacao}", "—"));
    }

    // ══════════ O GRÁFICO DE BARRA: ativo por natureza para cima, dívidas para baixo
    private void AtualizarBarra(Patrimonio p)
    {
        // Asset bars get the same per-nature colours as the ring, indexed within the asset list.
        var ativos = p.Parcelas.Where(x => !x.EhPassivo)
            .Select((x, i) => new FatiaDoAnel(x.Natureza, x.Valor, Graficos.CorDe(x.Natureza, i))).ToList();
        // Debts are passed with their sign flipped, matching totalDividas, which is the negated
        // Passivos total.
        var dividas = p.Parcelas.Where(x => x.EhPassivo)
            .Select(x => new FatiaDoAnel(x.Natureza, -x.Valor, "#DC2626")).ToList();
        var totalAtivos = p.AtivosQueSomam;
        var totalDividas = -p.Passivos;
        // Asset slices whose value is below zero are listed with their amount for the chart's text
        // description.
        var semValor = ativos.Where(f => f.Valor < 0).Select(f => $"{f.Rotulo} ({Moeda(f.Valor)})").ToList();
        // Nada para desenhar: esconde o gráfico de barra.
        if (totalAtivos <= 0 && totalDividas <= 0) { GraficoBarraComposicao.Esvaziar(); return; }
        // Draws at a fixed width of 720 and also passes a redraw function that takes the available
        // width and ignores the second argument.
        GraficoBarraComposicao.Mostrar(
            Graficos.BarraDeComposicao(ativos, totalAtivos, dividas, totalDividas, 720),
            Graficos.DescreverBarraDeComposicao(ativos, totalAtivos, dividas, totalDividas, semValor),
            Graficos.TabelaDaBarraDeComposicao(ativos, totalAtivos, dividas, totalDividas),
            (largura, _) => Graficos.BarraDeComposicao(ativos, totalAtivos, dividas, totalDividas, largura));
    }

    // ══════════ O PATRIMÔNIO
    public bool PatrimonioParcial => _patrimonio?.Parcial ?? false;
    /// <summary>
    /// Adds « (parcial)» to the amount when an item has no known value; a dash when there is no
    /// usable snapshot.
    /// </summary>
    public string PatrimonioFmt => _patrimonio is not null && !_patrimonio.Ausente
        ? Moeda(_patrimonio.Liquido) + (PatrimonioParcial ? " (parcial)" : "") : "—";
    /// <summary>
    /// The same amount without the partial suffix, for places that show the mark separately.
    /// </summary>
    public string PatrimonioValorFmt => _patrimonio is not null && !_patrimonio.Ausente ? Moeda(_patrimonio.Liquido) : "—";
    public string PatrimonioParcialTxt => PatrimonioParcial ? "parcial: há item sem valor conhecido" : "";
    /// <summary>
    /// A tooltip that is null when the snapshot is complete, so no tooltip shows.
    /// </summary>
    public string PatrimonioParcialDica { get => PatrimonioParcial ? "Um item do patrimônio está sem valor conhecido: veja qual na composição, mais abaixo." : null!; }
    private static string Moeda(decimal v) => v.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string AtivosFmt => _patrimonio is not null && !_patrimonio.Ausente ? Moeda(_patrimonio.Ativos) : "—";
    public string PassivosFmt => _patrimonio is not null && !_patrimonio.Ausente ? Moeda(_patrimonio.Passivos) : "—";
    /// <summary>
    /// True only for a usable snapshot whose net value is below zero.
    /// </summary>
    public bool LiquidoNegativo => _patrimonio is not null && !_patrimonio.Ausente && _patrimonio.Liquido < 0;
    public string ContextoNegativo => LiquidoNegativo
        ? "Patrimônio líquido negativo é comum enquanto se financia um bem: o que conta é a direção mês a mês. Detalhes na Ajuda (F1)."
        : "";
    /// <summary>
    /// Null when the net value is not negative, so the hint disappears.
    /// </summary>
    public string DicaDoPatrimonio => LiquidoNegativo ? ContextoNegativo : null!;

    /// <summary>A direção desde o fim do mês anterior; vazia quando um dos retratos é incompleto.</summary>
    public string DirecaoFmt
    {
        // Checks run in order: a missing or absent snapshot, then a partial snapshot, then
        // comparability, then the delta. Example: a delta of 1500 gives «Melhorou R$ 1.500,00
        // desde o fim de …», and -200 gives «Recuou R$ 200,00 …».
        get
        {
            if (_patrimonio is null || _anterior is null || _patrimonio.Ausente) return "";
            if (PatrimonioParcial) return "";   // a direção entre retratos incompletos mediria o buraco da base, não o patrimônio
            // Desde compares today's snapshot against the end of the previous month; a
            // non-comparable result means the unvalued part changed between them.
            var d = _patrimonio.Desde(_anterior);
            if (!d.Comparavel) return "Desde o fim de " + _mesAnteriorFmt + " o que falta avaliar mudou — a comparação mediria o buraco, não o patrimônio, então não a mostro.";
            if (d.Delta == 0) return "Sem mudança desde o fim de " + _mesAnteriorFmt + ".";
            return d.Delta > 0
                ? $"Melhorou {Moeda(d.Delta)} desde o fim de {_mesAnteriorFmt}."
                : $"Recuou {Moeda(-d.Delta)} desde o fim de {_mesAnteriorFmt}.";
        }
    }

    /// <summary>A ressalva do patrimônio: o buraco de base, os eventos com data impossível e a pessoa jurídica separada.</summary>
    public string RessalvaPatrimonio
    {
        get
        {
            // The null-forgiving access is valid because PatrimonioParcial can only be true when
            // _patrimonio is not null.
            var buraco = PatrimonioParcial
                ? _patrimonio!.DescricaoDoBuraco + " — o total acima NÃO é o patrimônio completo."
                : "";
            // Zero when there is no snapshot, which drops the impossible-date part.
            var pfora = _patrimonio?.DataImpossivel ?? 0;
            var semValorFora = pfora > 0
                ? ((PatrimonioParcial ? " " : "")
                   + Plural.De(pfora, "evento", "eventos") + " de aplicação com data impossível ficaram FORA do razão — corrija a data em Investimentos › Aplicações (renda fixa e fundos).")
                : "";
            var pj = _patrimonio?.PjSeparada;
            // The company part is prefixed with a space only when RessalvaBase shows that an
            // earlier part exists.
            var ressalvaPj = (pj is { Itens: > 0 }
                ? (RessalvaBase.Length > 0 ? " " : "")
                  + "ℹ️ Pessoa jurídica separada: " + Plural.De(pj.Itens, "item", "itens") + " das suas empresas, R$ " + pj.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) + ", não somam no seu patrimônio — o que é dela é dela."
                : "");
            // Concatenates the parts in fixed order: missing base, impossible dates, separate
            // company equity. An empty result hides the caveat.
            return buraco + semValorFora + ressalvaPj;
        }
    }
    /// <summary>
    /// Non-empty exactly when the hole part or the impossible-date part of RessalvaPatrimonio is
    /// present; its content is only a marker used for spacing.
    /// </summary>
    private string RessalvaBase
    {
        get
        {
            var frag = PatrimonioParcial ? "x" : "";
            var p = _patrimonio;
            return frag + (p is not null && p.DataImpossivel > 0 ? "x" : "");
        }
    }

    public bool TemRessalvaPatrimonio => RessalvaPatrimonio.Length > 0;

    /// <summary>
    /// False when the uncategorised summary failed to load, which hides the alert.
    /// </summary>
    public bool TemSemCategoria => _semCategoria?.Tem ?? false;
    /// <summary>
    /// Routes to the account with the most uncategorised entries when one is known, otherwise to
    /// the accounts screen.
    /// </summary>
    public string RotaParaClassificar => _semCategoria?.ContaMaisFrequente is { } conta
        ? PseudoRota.ContaSemCategoria(conta) : "tela.contas";

    /// <summary>
    /// ParseExact requires the yyyy-MM-dd form that HojeIso produces; the result uses the pt-BR
    /// pattern «d de MMMM de yyyy».
    /// </summary>
    public string SubtituloFmt => "hoje, " + DateTime.ParseExact(HojeIso(), "yyyy-MM-dd", CultureInfo.InvariantCulture)
        .ToString("d 'de' MMMM 'de' yyyy", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Uses the form «em» for a single day and «de … a …» for a range. The movement text names both
    /// sides only when both are positive; otherwise it falls back to the incoming amount, even if
    /// that is zero.
    /// </summary>
    public string SemCategoriaFmt
    {
        get
        {
            var s = _semCategoria;
            if (s is not { Tem: true }) return "";
            var quando = s.De == s.Ate ? "em " + DataBr(s.De) : "de " + DataBr(s.De) + " a " + DataBr(s.Ate);
            var movimento = s.Saiu > 0 && s.Entrou > 0
                ? Moeda(s.Saiu) + " saíram e " + Moeda(s.Entrou) + " entraram"
                : s.Saiu > 0 ? Moeda(s.Saiu) + " saíram" : Moeda(s.Entrou) + " entraram";
            // The singular label is used only when there is exactly one entry.
            var rotulo = s.Quantos == 1 ? "lançamento ainda sem categoria" : "lançamentos ainda sem categoria";
            return $"{s.Quantos} {rotulo} ({quando}): {movimento} sem categoria. "
                + "Enquanto ficarem assim, o relatório conta o que saiu como gasto e a projeção os deixa de fora.";
        }
    }

    /// <summary>
    /// A fixed date wins. Otherwise the local date is formatted invariantly as yyyy-MM-dd, so it
    /// matches the dictionary keys and SQL-style dates used throughout.
    /// </summary>
    private string HojeIso()
    {
        return _hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Reflects the list as last rebuilt by Recarregar.
    /// </summary>
    public bool SemLancamentos => Ultimos.Count == 0;

    public string MensagemSemLancamentos => "Nenhum lançamento até esta data.";

    /// <summary>
    /// The order is fixed: balances, total and statement, net worth, uncategorised summary,
    /// per-account rows, recent entries, then the panel blocks. The net-worth snapshots reuse the
    /// balances read first, and RecarregarPainel receives today's balances. Exceptions outside the
    /// guarded blocks leave this method.
    /// </summary>
    public void Recarregar()
    {
        // Contas com lançamento visto pela mesma lente de data do extrato e dos saldos.
        try { _contasComLancamento = [.. _conn.Query<long>(
            $"SELECT DISTINCT conta_id FROM lancamento WHERE {DataCalendario.SqlLente("data")}")]; }
        catch { _contasComLancamento = new HashSet<long>(); }   // banco sem a tabela: sem marca é o correto

        // O fim do mês anterior, lido junto com hoje para o «desde» do patrimônio.
        string? mesAnteriorHoje = DateTime.TryParse(HojeIso(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var hoje)
            ? new DateTime(hoje.Year, hoje.Month, 1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;

        // End of the previous month: the first day of this month minus one day, so a January date
        // lands in December of the previous year. If today cannot be parsed, only today is read.
        var datas = mesAnteriorHoje is null ? new[] { HojeIso() } : new[] { HojeIso(), mesAnteriorHoje };

        // One call returns a dictionary keyed by each requested date string.
        var porData = _extrato.SaldosPorContaNasDatas(datas, HojeIso());

        // The key is the same string passed in datas, so the lookup matches.
        var saldos = porData[HojeIso()];
        Consolidado = _extrato.ConsolidadoDosSaldos(saldos, true);
        _declaracao = _extrato.DeclaracaoDosSaldos(saldos, HojeIso());
        try
        {
            // Builds the sentence about when the active applications begin; a SqliteException
            // leaves it empty.
            AplicacoesNoTempoTxt = CalendarioDasAplicacoes.FraseDoInicio(
                CalendarioDasAplicacoes.Disponivel(CalendarioDasAplicacoes.Ativas(_conn, HojeIso(), true), HojeIso(), null), HojeIso());
        }
        catch (SqliteException) { AplicacoesNoTempoTxt = ""; }
        // Raised by hand because the property's private setter does not notify.
        OnPropertyChanged(nameof(AplicacoesNoTempoTxt));
        OnPropertyChanged(nameof(TemAplicacoesNoTempo));
        // O patrimônio reusa os saldos já lidos acima, para o retrato bater com o consolidado.
        _patrimonioSvc.SaldosJaLidos = porData;
        // The finally block clears the shared balances even when Consolidar throws, so a later
        // call by another screen reads fresh data.
        try
        {
            // Today's snapshot, then the charts, then the previous month; a failure on the
            // previous month affects only the «desde» text.
            _patrimonio = _patrimonioSvc.Consolidar(HojeIso(), HojeIso());
            AtualizarGrafico();
            try
            {
                // Recomputes the end of the previous month and formats its name as MMMM/yyyy in
                // pt-BR for the direction text.
                var hj = DateTime.Parse(HojeIso(), CultureInfo.InvariantCulture);
                var anteriorIso = new DateTime(hj.Year, hj.Month, 1).AddDays(-1);   // fim do mês anterior
                _mesAnteriorFmt = anteriorIso.ToString("MMMM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
                // This date is among those read above, so this snapshot also comes from the shared
                // balances.
                _anterior = _patrimonioSvc.Consolidar(anteriorIso.ToString("yyyy-MM-dd"), HojeIso());
            }
            catch { _anterior = null; }   // sem retrato do mês anterior, o «desde» não aparece e o resto segue
        }
        finally { _patrimonioSvc.SaldosJaLidos = null; }   // daqui em diante, outro Recarregar relê
        // A fresh report service with today's date computes the uncategorised summary.
        try { _semCategoria = new RelatorioGerencialService(_conn, HojeIso()).SemCategoria(); }
        catch { _semCategoria = null; }   // o alerta some, os saldos seguem
        // These names all depend on the snapshot or the uncategorised summary, and they are
        // computed getters, so each must be raised here after both are set.
        foreach (var p in new[] { nameof(PatrimonioFmt), nameof(PatrimonioParcial), nameof(TemRessalvaPatrimonio),
            nameof(RessalvaPatrimonio), nameof(Parcelas), nameof(Composicao), nameof(AtivosFmt), nameof(PassivosFmt),
            nameof(LiquidoNegativo), nameof(ContextoNegativo), nameof(DicaDoPatrimonio), nameof(PatrimonioParcialDica),
            nameof(DirecaoFmt), nameof(TemSemCategoria), nameof(SemCategoriaFmt), nameof(RotaParaClassificar) })
            OnPropertyChanged(p);
        // Rebuilt after the snapshot. An account is marked without movement when its id is missing
        // from _contasComLancamento.
        PorConta.Clear();
        foreach (var linha in saldos) PorConta.Add(new CockpitConta(linha.Conta.Nome, linha.Saldo, !_contasComLancamento.Contains(linha.Conta.Id),
            linha.Conta.Moeda, linha.SaldoBrl));

        // Consolidado notifies only when its value changes, but its formatted form also depends on
        // PorConta, so both derived names are raised every time.
        OnPropertyChanged(nameof(ConsolidadoFmt));
        OnPropertyChanged(nameof(ConsolidadoNegativo));
        // Raising DeclaracaoDoTotal also raises the short notice through the OnPropertyChanged
        // override.
        foreach (var p in new[] { nameof(DeclaracaoDoTotal), nameof(TemDeclaracao), nameof(AlertaDeEncerrada), nameof(AlertaDeEncerradaTexto) })
            OnPropertyChanged(p);
        // The rows and the entry-to-account map are cleared together, so Editar and Excluir only
        // act on entries currently on screen. Rows come back with Perguntando false.
        Ultimos.Clear();
        _contaDoLancamento.Clear();
        // A cache for this reload only: each account is fetched once, and an account that is not
        // found gets an empty name.
        var nomeDaConta = new Dictionary<long, string>();
        foreach (var u in _extrato.UltimosLancamentos(_ultimosN, HojeIso(), HojeIso()))
        {
            if (!nomeDaConta.TryGetValue(u.ContaId, out var nomeCc))
                nomeDaConta[u.ContaId] = nomeCc = new ContaRepository(_conn).Obter(u.ContaId)?.Nome ?? "";
            _contaDoLancamento[u.Id] = u.ContaId;
            Ultimos.Add(new CockpitLancamento(u, nomeCc, false));
        }
        // Raised by hand because the collection changes do not announce computed properties.
        OnPropertyChanged(nameof(SemLancamentos));
        OnPropertyChanged(nameof(Editando));

        // Today's balances are passed on so the company figures match the consolidated total.
        RecarregarPainel(saldos);
    }

    /// <summary>
    /// Created on first access with the date at that moment and never rebuilt by Recarregar.
    /// </summary>
    public RelatoriosViewModel Relatorios => _relatorios ??= new RelatoriosViewModel(_conn, HojeIso());

    /// <summary>
    /// The dependent tab flags and the company reports are announced only when the value actually
    /// changes.
    /// </summary>
    public bool AbaEmpresas
    {
        get => _abaEmpresas;
        set { if (SetProperty(ref _abaEmpresas, value)) { OnPropertyChanged(nameof(AbaFamilia)); OnPropertyChanged(nameof(RelatoriosDasEmpresasNoInicio)); } }
    }
    public bool AbaFamilia => !AbaEmpresas;
    public bool TemEmpresas => Empresas.Count > 0;

    /// <summary>
    /// Both tab commands go through the AbaEmpresas setter, so the dependent notifications fire.
    /// </summary>
    public RelayCommand VerFamiliaCommand => _cmdVerFamilia ??= new RelayCommand(() => AbaEmpresas = false);
    public RelayCommand VerEmpresasCommand => _cmdVerEmpresas ??= new RelayCommand(() => AbaEmpresas = true);
    private RelayCommand? _cmdVerFamilia, _cmdVerEmpresas;

    // ══════════ O MÊS, O ORÇAMENTO E AS METAS
    public string MesTitulo => "Este mês (" + DateTime.ParseExact(HojeIso(), "yyyy-MM-dd", CultureInfo.InvariantCulture)
        .ToString("MMMM", CultureInfo.GetCultureInfo("pt-BR")) + ", até hoje)";
    /// <summary>
    /// Entries and exits of the current month up to today, both in pt-BR currency.
    /// </summary>
    public string MesEntradasFmt => Moeda(_mes.Entradas);
    public string MesSaidasFmt => Moeda(_mes.Saidas);
    /// <summary>
    /// Shows the sign followed by the absolute value; zero shows as «+ R$ 0,00», and the negative
    /// sign is the typographic minus.
    /// </summary>
    public string MesResultadoFmt => (_mes.Resultado < 0 ? "− " : "+ ") + Moeda(Math.Abs(_mes.Resultado));
    public bool MesNegativo => _mes.Resultado < 0;
    /// <summary>
    /// MesNegativo and MesPositivo are both false when the result is exactly zero.
    /// </summary>
    public bool MesPositivo => _mes.Resultado > 0;
    /// <summary>
    /// Hidden like the other net-worth amounts when there is no usable snapshot.
    /// </summary>
    public string InvestidoFmt => _patrimonio is not null && !_patrimonio.Ausente ? Moeda(_investido) : "—";
    public bool TemOrcamento => _orcamento.Categorias > 0;
    public string OrcamentoOrcadoFmt => Moeda(_orcamento.Orcado);
    /// <summary>
    /// The percentage is rounded to a whole number and appended to the spent amount.
    /// </summary>
    public string OrcamentoGastoFmt => Moeda(_orcamento.Gasto) + " (" + _orcamento.Percentual.ToString("0", CultureInfo.InvariantCulture) + "%)";
    /// <summary>
    /// Capped at 100 for the progress bar, while OrcamentoEstourou still compares the raw amounts.
    /// </summary>
    public double OrcamentoPercentual => (double)Math.Min(100m, _orcamento.Percentual);
    public bool OrcamentoEstourou => _orcamento.Gasto > _orcamento.Orcado;
    /// <summary>
    /// The button label depends only on whether any category is budgeted.
    /// </summary>
    public string RotuloDoIrOrcamento => _orcamento.Categorias != 0 ? "Ver o orçamento do mês" : "Definir o orçamento do mês";
    public string OrcamentoResumoFmt => _orcamento.Categorias == 0
        ? "Sem orçamento neste mês."
        : _orcamento.Estouradas != 0
            ? $"{_orcamento.Estouradas} de {_orcamento.Categorias} categorias orçadas passaram do orçado."
            : $"Nenhuma das {_orcamento.Categorias} categorias orçadas passou do orçado.";
    public bool SemMetas => MetasDoPainel.Count == 0;
    private string MesNomeFmt => DateTime.ParseExact(HojeIso(), "yyyy-MM-dd", CultureInfo.InvariantCulture)
        .ToString("MMMM", CultureInfo.GetCultureInfo("pt-BR"));
    public string ResultadoDoMesDetalhe => "Entradas menos saídas de " + MesNomeFmt + ", até hoje.";
    /// <summary>
    /// A zero result reads as «positivo».
    /// </summary>
    public string ResultadoDoMesNome => "Resultado do mês: " + (_mes.Resultado < 0 ? "negativo" : "positivo") + ", " + Moeda(Math.Abs(_mes.Resultado));
    /// <summary>
    /// Shows a dash when there is no budget, so a percentage never shows without categories.
    /// </summary>
    public string OrcamentoUsadoFmt => TemOrcamento ? _orcamento.Percentual.ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + "%" : "—";
    public string OrcamentoUsadoNome => TemOrcamento
        ? "Orçamento usado: " + OrcamentoUsadoFmt + " do orçado"
        : "Orçamento usado: sem orçamento neste mês";

    // ══════════ CARTÕES MOSTRAR/OCULTAR: gravados nas preferências; sem elas (no teste), só na memória
    public PreferenciasService? Preferencias { get; init; }

    /// <summary>
    /// With preferences, reads the stored hidden list; without them, reads the in-memory set.
    /// </summary>
    private bool Oculto(string bloco) =>
        Preferencias?.Atual.CockpitOcultos.Contains(bloco) ?? _ocultosLocais.Contains(bloco);

    /// <summary>
    /// Returns early when the state already matches. In preferences the name is removed first and
    /// re-added only when hiding, so it never appears twice. A failure inside Mutar is swallowed,
    /// and the property is still raised. Example: hiding «mes» while it is visible adds «mes».
    /// </summary>
    private void Mostrar(string bloco, bool mostra, string propriedade)
    {
        if (Oculto(bloco) == !mostra) return;
        var prefs = Preferencias;
        if (prefs is not null)
        {
            try
            {
                prefs.Mutar(x =>
                {
                    x.CockpitOcultos.Remove(bloco);
                    if (!mostra) x.CockpitOcultos.Add(bloco);
                });
            }
            catch { }
        }
        else if (mostra) _ocultosLocais.Remove(bloco);
        else _ocultosLocais.Add(bloco);
        OnPropertyChanged(propriedade);
    }

    /// <summary>
    /// Whether the card-customisation mode is on; it has no effect on the data.
    /// </summary>
    private bool _personalizando;
    public bool Personalizando
    {
        get => _personalizando;
        set => SetProperty(ref _personalizando, value);
    }

    /// <summary>
    /// Cards such as «mes» start visible; hiding one stores its plain name in the hidden list.
    /// </summary>
    public bool MostraMes { get => !Oculto("mes"); set => Mostrar("mes", value, nameof(MostraMes)); }
    public bool MostraMetas { get => !Oculto("metas"); set => Mostrar("metas", value, nameof(MostraMetas)); }
    public bool MostraComposicao { get => !Oculto("composicao"); set => Mostrar("composicao", value, nameof(MostraComposicao)); }
    public bool MostraGraficos { get => !Oculto("graficos"); set => Mostrar("graficos", value, nameof(MostraGraficos)); }
    public bool MostraVencimentos { get => !Oculto("vencimentos"); set => Mostrar("vencimentos", value, nameof(MostraVencimentos)); }
    public bool MostraDespesas
    {
        get => !Oculto("despesas");
        // Also raises DespesasNoInicio, whose value switches between the chart and null.
        set { Mostrar("despesas", value, nameof(MostraDespesas)); OnPropertyChanged(nameof(DespesasNoInicio)); }
    }
    // Os cartões abaixo começam desligados: a marca guardada é a de ligado («+bloco»).
    public bool MostraReceitas
    {
        // Inverted logic: the stored «+receitas» mark means on, and its absence means off.
        // Example: setting true calls Mostrar(«+receitas», false), which adds the mark, so Ligado
        // returns true.
        get => Ligado("receitas");
        set { Ligar("receitas", value, nameof(MostraReceitas)); OnPropertyChanged(nameof(ReceitasNoInicio)); }
    }
    public bool MostraProjecao
    {
        get => Ligado("projecao");
        set { Ligar("projecao", value, nameof(MostraProjecao)); OnPropertyChanged(nameof(ProjecaoNoInicio)); }
    }
    /// <summary>
    /// Null hides the card content without discarding the lazily built chart.
    /// </summary>
    public DonutDoPeriodoVM? DespesasNoInicio => MostraDespesas ? Despesas : null;
    public DonutDoPeriodoVM? ReceitasNoInicio => MostraReceitas ? Receitas : null;
    /// <summary>
    /// Returns this view model itself when the projection card is on, so the view can bind to its
    /// projection properties.
    /// </summary>
    public CockpitViewModel? ProjecaoNoInicio => MostraProjecao ? this : null;

    private bool Ligado(string bloco) => Oculto("+" + bloco);
    private void Ligar(string bloco, bool liga, string propriedade) => Mostrar("+" + bloco, !liga, propriedade);

    private DonutDoPeriodoVM? _despesas;
    private DonutDoPeriodoVM? _receitas;
    private ProjecaoViewModel? _projecao;
    /// <summary>
    /// These charts are created on first access with the date at that moment; Recarregar does not
    /// rebuild them.
    /// </summary>
    public DonutDoPeriodoVM Despesas => _despesas ??= new DonutDoPeriodoVM(_conn, HojeIso(), true);
    public DonutDoPeriodoVM Receitas => _receitas ??= new DonutDoPeriodoVM(_conn, HojeIso(), false);
    public ProjecaoViewModel Projecao => _projecao ??= new ProjecaoViewModel(_conn, HojeIso(), Preferencias);
    /// <summary>
    /// Reading this creates the projection view model if it does not exist yet.
    /// </summary>
    public bool TemBarrasDaProjecao => Projecao.Anos.Count > 0;
    public string VozDaProjecao => TemBarrasDaProjecao
        ? ""
        : "As barras aparecem depois que você informa o retorno esperado em Planejamento › Projeções: o BRABELIX não escolhe esse número por você.";

    // ══════════ AS CONTAS A VENCER
    public bool SemVencimentos => Vencimentos.Count == 0;
    /// <summary>
    /// Empty when nothing is due. With items but no positive amounts it reads «Sem valor
    /// informado», followed by the window length.
    /// </summary>
    public string ContasAVencerTotalFmt
    {
        get
        {
            if (_aVencer.Itens.Count == 0) return "";
            var partes = new List<string>();
            if (_aVencer.APagar > 0) partes.Add(Moeda(_aVencer.APagar) + " a pagar");
            if (_aVencer.AReceber > 0) partes.Add(Moeda(_aVencer.AReceber) + " a receber");
            return (partes.Count == 0 ? "Sem valor informado" : string.Join(" · ", partes)) + $" nos próximos {_aVencer.Dias} dias";
        }
    }
    public bool TemContasAVencerTotal => ContasAVencerTotalFmt.Length > 0;
    /// <summary>
    /// Builds VencimentoDoPainelVM instances from Proximo, with no extras, only to reuse their
    /// dated and descriptive text.
    /// </summary>
    public string ContasAVencerVazioFmt
    {
        get
        {
            if (_aVencer.Itens.Count > 0) return "";
            var nada = $"Nada a vencer nos próximos {_aVencer.Dias} dias.";
            var proximo = _aVencer.Proximo;
            return nada + (proximo is not null
                ? $" O próximo compromisso da agenda é em {new VencimentoDoPainelVM(proximo, null, null, null).DataComAno(HojeIso())}: {new VencimentoDoPainelVM(proximo, null, null, null).Descricao}."
                : "");
        }
    }
    /// <summary>
    /// Counts the items beyond the visible rows. Example: nine items with six shown gives «e mais 3
    /// compromissos».
    /// </summary>
    public string ContasAVencerMaisFmt => _aVencer.Itens.Count > LinhasDasContasAVencer
        ? $"e mais {Plural.De(_aVencer.Itens.Count - LinhasDasContasAVencer, "compromisso", "compromissos")} nos {_aVencer.Dias} dias: veja a agenda."
        : "";
    public bool TemContasAVencerMais => ContasAVencerMaisFmt.Length > 0;
    public bool TemVencidos => _vencidos > 0;
    /// <summary>
    /// Singular and plural sentences are chosen by the exact count; zero gives an empty string.
    /// </summary>
    public string VencidosFmt => _vencidos == 0 ? ""
        : _vencidos == 1 ? "1 compromisso vencido e ainda não baixado na agenda."
        : $"{_vencidos} compromissos vencidos e ainda não baixados na agenda.";
    /// <summary>
    /// Empty when all open goals fit in the list. Example: seven open goals with four shown gives
    /// «As 4 mais perto do alvo, de 7 metas abertas.»
    /// </summary>
    public string MetasResumoFmt => _metasAbertas == 0
        ? "Nenhuma meta aberta."
        : _metasAbertas <= MetasDoPainel.Count ? "" : $"As {MetasDoPainel.Count} mais perto do alvo, de {_metasAbertas} metas abertas.";

    /// <summary>
    /// One PainelDoCockpit with today's date serves every block. Only the month and budget reads
    /// fall back on SqliteException; failures in the other calls leave this method. The company
    /// options and the month control are refreshed before the final batch of notifications.
    /// </summary>
    private void RecarregarPainel(IReadOnlyList<SaldoDeConta> saldosDeHoje)
    {
        var painel = new PainelDoCockpit(_conn, HojeIso());
        try { _mes = painel.Mes(null); }
        catch (SqliteException) { _mes = new BRABELIX.App.Services.FluxoDoMes(0m, 0m); }
        // Computed from the snapshot this reload just stored, or zero when there is none.
        _investido = _patrimonio is null ? 0m : PainelDoCockpit.Investido(_patrimonio);
        try { _orcamento = painel.Orcamento(); }
        catch (SqliteException) { _orcamento = new BRABELIX.App.Services.OrcamentoNoPainel(0, 0, 0m, 0m); }
        MetasDoPainel.Clear();
        // Asks for at most four goals; the total count of open goals is read separately for the
        // summary line.
        foreach (var meta in painel.Metas(4)) MetasDoPainel.Add(new MetaDoPainelVM(meta));
        _metasAbertas = painel.MetasAbertas();
        Vencimentos.Clear();
        // Agenda for the whole window with no restricting cut; the company tab asks again with its
        // own cut.
        _aVencer = painel.ContasAVencer(DiasDasContasAVencer, null);
        // Logos and account names are read once here and reused for every bill row below.
        var logos = LogosDasInstituicoes.Ler(_conn);
        var nomes = new Dictionary<long, string>();
        try
        {
            // A SqliteException leaves the map empty, and the rows then show no account name.
            foreach (var (id, nome) in _conn.Query<(long, string)>("SELECT id, nome FROM conta"))
                nomes[id] = nome;
        }
        catch (SqliteException) { }
        // Only the first rows up to the limit are shown. Each row gets its «when» text, plus an
        // account name and logo when it has an account id.
        foreach (var v in _aVencer.Itens.Take(LinhasDasContasAVencer))
            Vencimentos.Add(new VencimentoDoPainelVM(v, PainelDoCockpit.QuandoVence(v.Data, HojeIso()),
                v.ContaId is { } c && nomes.TryGetValue(c, out var nomeDaConta) ? nomeDaConta : null,
                v.ContaId is { } conta ? logos.DaConta(conta) : null));
        _vencidos = painel.VencidosSemBaixa();
        Empresas.Clear();
        var empresas = painel.Empresas(saldosDeHoje);
        foreach (var e in empresas) Empresas.Add(new EmpresaDoPainelVM(e));
        // Goes through the setter so the tab flags refresh when the companies tab would otherwise
        // stay selected with no company.
        if (Empresas.Count == 0) AbaEmpresas = false;
        // The company options are rebuilt first, then the month control; both use what this reload
        // just read.
        RecarregarEmpresasDoPainel(empresas);
        RecarregarControleDoMes(painel);
        OnPropertyChanged(nameof(RelatoriosDasEmpresasNoInicio));
        foreach (var p in new[] { nameof(MesTitulo), nameof(MesEntradasFmt), nameof(MesSaidasFmt), nameof(MesResultadoFmt),
            nameof(MesNegativo), nameof(MesPositivo), nameof(InvestidoFmt), nameof(SemMetas), nameof(MetasResumoFmt),
            nameof(TemEmpresas), nameof(TemOrcamento), nameof(OrcamentoOrcadoFmt), nameof(OrcamentoGastoFmt),
            nameof(OrcamentoPercentual), nameof(OrcamentoEstourou), nameof(OrcamentoResumoFmt), nameof(RotuloDoIrOrcamento),
            nameof(SemVencimentos), nameof(TemVencidos), nameof(VencidosFmt), nameof(ContasAVencerTotalFmt),
            nameof(TemContasAVencerTotal), nameof(ContasAVencerVazioFmt), nameof(ContasAVencerMaisFmt), nameof(TemContasAVencerMais),
            nameof(ResultadoDoMesDetalhe), nameof(ResultadoDoMesNome), nameof(OrcamentoUsadoFmt), nameof(OrcamentoUsadoNome) })
            OnPropertyChanged(p);
    }

    // ══════════ A ABA DAS EMPRESAS
    private RelatoriosViewModel? _relatoriosDasEmpresas;

    /// <summary>
    /// The selector is shown only when there is something to choose, which means two or more
    /// companies plus «Todas».
    /// </summary>
    public bool MostraSeletorDeEmpresa => OpcoesDeEmpresa.Count > 1;

    private OpcaoDaEmpresaVM? _empresaEscolhida;
    public OpcaoDaEmpresaVM? EmpresaEscolhida
    {
        get => _empresaEscolhida;
        // A null assignment is ignored, so the selection survives a cleared list. A real change
        // updates the company detail.
        set { if (value is not null && SetProperty(ref _empresaEscolhida, value)) AtualizarDetalheDaEmpresa(); }
    }

    /// <summary>
    /// A null PessoaId, from the «Todas» option or no choice, gives the cut for every company.
    /// </summary>
    private RecorteDoRelatorio RecorteDaEscolha() => RecorteDoRelatorio.DasEmpresas(_empresaEscolhida?.PessoaId);

    /// <summary>O recorte da agenda para a escolha: a pessoa, ou o grupo todo.</summary>
    private string RecorteDaAgendaDaEscolha() => _empresaEscolhida?.PessoaId is { } p ? RecorteDaAgenda.DaPessoa(p) : "empresas";

    /// <summary>
    /// Either the chosen company or the sum of all companies, set by AtualizarDetalheDaEmpresa.
    /// </summary>
    private EmpresaNoPainel? _empresaDoDetalhe;
    public string EmpresaTitulo => _empresaDoDetalhe?.Nome ?? "";
    public string EmpresaCaixaFmt => (_empresaDoDetalhe?.Caixa ?? 0m).ToString("C2", BrEmpresas);
    /// <summary>
    /// Uses a plural count of accounts, or a fixed sentence when the company has none.
    /// </summary>
    public string EmpresaContasFmt => _empresaDoDetalhe is { Contas: not 0 }
        ? Plural.De(_empresaDoDetalhe.Contas, "conta", "contas") : "nenhuma conta da empresa cadastrada";
    public string EmpresaResultadoFmt => _empresaDoDetalhe is { } e
        ? (e.Mes.Resultado < 0 ? "− " : "+ ") + Math.Abs(e.Mes.Resultado).ToString("C2", BrEmpresas) : "—";
    /// <summary>
    /// Both flags are false when there is no company or the result is exactly zero.
    /// </summary>
    public bool EmpresaResultadoNegativo => _empresaDoDetalhe is { } e && e.Mes.Resultado < 0;
    public bool EmpresaResultadoPositivo => _empresaDoDetalhe is { } e && e.Mes.Resultado > 0;
    public string EmpresaResultadoNome => _empresaDoDetalhe is { } ? "Resultado do mês: " + (_empresaDoDetalhe.Mes.Resultado < 0 ? "negativo" : "positivo") + ", " + Math.Abs(_empresaDoDetalhe.Mes.Resultado).ToString("C2", BrEmpresas) : "Resultado do mês: sem empresa";
    public string EmpresaEntradasFmt => (_empresaDoDetalhe?.Mes.Entradas ?? 0m).ToString("C2", BrEmpresas);
    public string EmpresaSaidasFmt => (_empresaDoDetalhe?.Mes.Saidas ?? 0m).ToString("C2", BrEmpresas);
    /// <summary>
    /// The amount paid to partners this month, kept apart from the exits; zero hides its line.
    /// </summary>
    private decimal _paraOsSociosNoMes;
    public string EmpresaParaOsSociosFmt => _paraOsSociosNoMes == 0 ? ""
        : "Para os sócios neste mês: " + _paraOsSociosNoMes.ToString("C2", BrEmpresas) + " (fora das saídas acima)";
    public bool TemEmpresaParaOsSocios => _paraOsSociosNoMes != 0;
    /// <summary>
    /// With a specific company, uses that person's entry in PjPorPessoa; otherwise, or when that
    /// person has no entry, uses the whole separated PJ. A dash appears when there is no snapshot
    /// or the item count is zero.
    /// </summary>
    public string EmpresaPatrimonioFmt => _patrimonio is null ? "—"
        : (_empresaEscolhida?.PessoaId is { } p && _patrimonio.PjPorPessoa.TryGetValue(p, out var pj)
                ? (pj.Valor, pj.Itens)
                : (_patrimonio.PjSeparada?.Valor ?? 0m, _patrimonio.PjSeparada?.Itens ?? 0)) is var (v, itens) && itens > 0
            ? v.ToString("C2", BrEmpresas) : "—";
    public string EmpresaPatrimonioDetalhe => "Contas, aplicações e bens da empresa, menos as dívidas dela. Não somam no patrimônio da família.";
    public bool SemVencimentosDaEmpresa => VencimentosDaEmpresa.Count == 0;
    /// <summary>
    /// Same rules as the family total, applied to the company agenda.
    /// </summary>
    public string EmpresaContasAVencerTotalFmt
    {
        get
        {
            if (_aVencerDaEmpresa.Itens.Count == 0) return "";
            var partes = new List<string>();
            if (_aVencerDaEmpresa.APagar > 0) partes.Add(Moeda(_aVencerDaEmpresa.APagar) + " a pagar");
            if (_aVencerDaEmpresa.AReceber > 0) partes.Add(Moeda(_aVencerDaEmpresa.AReceber) + " a receber");
            return (partes.Count == 0 ? "Sem valor informado" : string.Join(" · ", partes)) + $" nos próximos {_aVencerDaEmpresa.Dias} dias";
        }
    }
    public bool TemEmpresaContasAVencerTotal => EmpresaContasAVencerTotalFmt.Length > 0;
    public string EmpresaContasAVencerVazioFmt
    {
        get
        {
            if (_aVencerDaEmpresa.Itens.Count > 0) return "";
            var nada = $"Nada a vencer nos próximos {_aVencerDaEmpresa.Dias} dias nas contas da empresa.";
            var proximo = _aVencerDaEmpresa.Proximo;
            return nada + (proximo is not null
                ? $" O próximo compromisso é em {new VencimentoDoPainelVM(proximo, null, null, null).DataComAno(HojeIso())}: {new VencimentoDoPainelVM(proximo, null, null, null).Descricao}."
                : "");
        }
    }
    /// <summary>
    /// Created with the cut of the choice at first access; later changes go through TrocarRecorte
    /// in AtualizarDetalheDaEmpresa.
    /// </summary>
    public RelatoriosViewModel RelatoriosDasEmpresas => _relatoriosDasEmpresas ??= new RelatoriosViewModel(_conn, HojeIso(), recorte: RecorteDaEscolha());
    /// <summary>
    /// Null outside the companies tab or when there are no companies, so the reports are not shown.
    /// </summary>
    public RelatoriosViewModel? RelatoriosDasEmpresasNoInicio => AbaEmpresas && TemEmpresas ? RelatoriosDasEmpresas : null;
    /// <summary>
    /// False when no companies were read. Otherwise it is true only when every company in the
    /// current choice has zero accounts.
    /// </summary>
    public bool EmpresaSemConta => _empresasLidas.Count > 0 &&
        (_empresaEscolhida?.PessoaId is { } p
            ? _empresasLidas.Where(e => e.PessoaId == p).All(e => e.Contas == 0)
            : _empresasLidas.All(e => e.Contas == 0));

    /// <summary>O contrário de «sem conta»: o painel da empresa só aparece quando ela tem conta.</summary>
    public bool MostraPainelDaEmpresa => !EmpresaSemConta;
    /// <summary>
    /// Names the chosen company when one is selected, or speaks of all companies when «Todas» is
    /// selected.
    /// </summary>
    public string EmpresaSemContaFmt => EmpresaSemConta
        ? _empresaEscolhida?.PessoaId is { }
            ? $"«{_empresaEscolhida.Nome}» ainda não tem conta no BRABELIX: sem conta, não há caixa, resultado nem gráfico para mostrar."
            : "As empresas ainda não têm conta no BRABELIX: sem conta, não há caixa, resultado nem gráfico para mostrar."
        : "";

    /// <summary>
    /// Keeps the previous choice by PessoaId, where a null value matches «Todas», and falls back to
    /// the first option. The field is set directly, skipping the setter's null guard, so the detail
    /// is refreshed explicitly. jaCarregado is evaluated before that refresh, so it compares
    /// against the cut the reports already had.
    /// </summary>
    private void RecarregarEmpresasDoPainel(IReadOnlyList<EmpresaNoPainel> empresas)
    {
        _empresasLidas = empresas;
        var antes = _empresaEscolhida?.PessoaId;
        OpcoesDeEmpresa.Clear();
        if (empresas.Count > 1) OpcoesDeEmpresa.Add(new OpcaoDaEmpresaVM(null, "Todas as empresas"));
        foreach (var e in empresas) OpcoesDeEmpresa.Add(new OpcaoDaEmpresaVM(e.PessoaId, e.Nome));
        // Example: with options Todas, A and B and B chosen earlier, B stays chosen; if B
        // disappears, Todas is chosen. With a single company, that company is chosen.
        _empresaEscolhida = OpcoesDeEmpresa.FirstOrDefault(o => o.PessoaId == antes) ?? OpcoesDeEmpresa.FirstOrDefault();
        OnPropertyChanged(nameof(EmpresaEscolhida));
        OnPropertyChanged(nameof(MostraSeletorDeEmpresa));
        var jaCarregado = _relatoriosDasEmpresas is { } r && r.Recorte == RecorteDaEscolha();   // já no recorte da escolha: só recarrega
        AtualizarDetalheDaEmpresa();
        if (jaCarregado) _relatoriosDasEmpresas!.RecarregarCommand.Execute(null);
    }

    /// <summary>
    /// Announces the «sem conta» flags, picks the detail, then resets the company's bill rows and
    /// partner amount before recomputing them. With no selection, everything stays empty.
    /// </summary>
    private void AtualizarDetalheDaEmpresa()
    {
        foreach (var p in new[] { nameof(EmpresaSemConta), nameof(MostraPainelDaEmpresa), nameof(EmpresaSemContaFmt) })
            OnPropertyChanged(p);
        _empresaDoDetalhe = _empresaEscolhida is null
            ? null
            : _empresaEscolhida.PessoaId is { } idEscolhido
                ? _empresasLidas.FirstOrDefault(e => e.PessoaId == idEscolhido)
                : PainelDoCockpit.Somadas(_empresasLidas);
        VencimentosDaEmpresa.Clear();
        _aVencerDaEmpresa = ContasAVencerNoPainel.Vazio;
        _paraOsSociosNoMes = 0;

        if (_empresaEscolhida is not null)
        {
            // A separate panel instance reads the agenda restricted to the chosen company or to
            // the whole group.
            var p = new PainelDoCockpit(_conn, HojeIso());

            _aVencerDaEmpresa = p.ContasAVencer(DiasDasContasAVencer, RecorteDaAgendaDaEscolha());
            foreach (var v in _aVencerDaEmpresa.Itens.Take(LinhasDasContasAVencer))
                VencimentosDaEmpresa.Add(new VencimentoDoPainelVM(v, PainelDoCockpit.QuandoVence(v.Data, HojeIso()), null, null));

            // O que foi para os sócios no mês, separado das saídas.
            try
            {
                // The first seven characters of the yyyy-MM-dd date give the month, used as both
                // ends of the range. The first row's partner amount is used, or zero when the flow
                // is empty.
                var mesIso = HojeIso()[..7];
                var fluxo = new RelatorioGerencialService(_conn, HojeIso()) { Recorte = RecorteDaEscolha() }.FluxoDeCaixa(mesIso, mesIso);
                _paraOsSociosNoMes = fluxo.Count > 0 ? fluxo[0].ParaOsSocios : 0m;
            }
            catch (SqliteException) { _paraOsSociosNoMes = 0m; }

            // Only reports that already exist are moved to the new cut; otherwise they are created
            // with it when first accessed.
            _relatoriosDasEmpresas?.TrocarRecorte(RecorteDaEscolha());
        }

        foreach (var p in new[] { nameof(EmpresaTitulo), nameof(EmpresaCaixaFmt), nameof(EmpresaContasFmt),
            nameof(EmpresaResultadoFmt), nameof(EmpresaResultadoNegativo), nameof(EmpresaResultadoPositivo),
            nameof(EmpresaResultadoNome), nameof(EmpresaEntradasFmt), nameof(EmpresaSaidasFmt),
            nameof(EmpresaParaOsSociosFmt), nameof(TemEmpresaParaOsSocios), nameof(EmpresaPatrimonioFmt),
            nameof(SemVencimentosDaEmpresa), nameof(EmpresaContasAVencerTotalFmt), nameof(TemEmpresaContasAVencerTotal),
            nameof(EmpresaContasAVencerVazioFmt) }) OnPropertyChanged(p);
    }

    // ══════════ O CONTROLE DO MÊS, O COMPARATIVO E O NOVO LANÇAMENTO
    private static readonly CultureInfo BrEmpresas = new("pt-BR");
    /// <summary>
    /// The same format as Moeda, but with the cached culture instance.
    /// </summary>
    private static string MoedaDoMes(decimal v) => v.ToString("C2", BrEmpresas);

    /// <summary>
    /// Null when reading it threw a SqliteException, which puts the income and
    /// fixed-versus-variable cards in their empty texts.
    /// </summary>
    private ControleDoMes? _controle;
    /// <summary>
    /// Null when the comparison could not be computed, which hides the comparison card.
    /// </summary>
    private ComparativoDoMes? _comparativo;

    /// <summary>
    /// The comparison also tolerates ArgumentException, and the control tolerates only
    /// SqliteException. The account for the new entry comes from the same panel instance used by
    /// RecarregarPainel.
    /// </summary>
    private void RecarregarControleDoMes(PainelDoCockpit painel)
    {
        try { _controle = new ControleDoMesService(_conn).DoMes(HojeIso()); }
        catch (SqliteException) { _controle = null; }
        try { _comparativo = new ResumoDoMesService(_conn).Comparativo(HojeIso()); }
        catch (Exception ex) when (ex is SqliteException or ArgumentException) { _comparativo = null; }
        _contaDoNovo = painel.ContaDoNovoLancamento();
        foreach (var p in new[] { nameof(RendaGastaForaFmt), nameof(TemRendaGastaFora), nameof(RendaGastaFmt),
            nameof(RendaGastaLinha), nameof(RendaGastaNome), nameof(TemRendaGasta), nameof(RendaGastaFracao), nameof(RendaPassou),
            nameof(FixasFmt), nameof(FixasLinha), nameof(FixasNome), nameof(TemFixas), nameof(FracaoFixas), nameof(FracaoVariaveis), nameof(FracaoSemMarca),
            nameof(InicioVariaveis), nameof(InicioSemMarca), nameof(TemSemMarca),
            nameof(FixasValorTxt), nameof(VariaveisValorTxt), nameof(SemMarcaValorTxt),
            nameof(TemComparativo), nameof(ComparativoFmt), nameof(ComparativoLinha), nameof(ComparativoNome),
            nameof(ComparativoMenos), nameof(ComparativoMais),
            nameof(PodeNovoLancamento), nameof(NovoLancamentoNome), nameof(NovoLancamentoDica) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Card visibility follows the same hidden-list rule as the other default-on cards.
    /// </summary>
    public bool MostraControle { get => !Oculto("controle"); set => Mostrar("controle", value, nameof(MostraControle)); }

    // ══════════ O CARTÃO «RENDA GASTA NO MÊS»
    public bool TemRendaGasta => _controle is { TemRenda: true };
    /// <summary>
    /// Shows the share of income spent, rounded to a whole number. Example: 130% shows «130%»,
    /// while the bar fraction is capped at 1.0.
    /// </summary>
    public string RendaGastaFmt => _controle?.PercentualDaRenda is { } pct ? pct.ToString("0", BrEmpresas) + "%" : "—";
    public double RendaGastaFracao => _controle?.PercentualDaRenda is { } pct ? (double)Math.Min(100m, pct) / 100d : 0d;
    public bool RendaPassou => _controle is { PassouDaRenda: true };
    /// <summary>
    /// Adds «passou da renda» when spending exceeded income; without income, it explains that
    /// nothing can be measured.
    /// </summary>
    public string RendaGastaLinha => _controle is { TemRenda: true } c
        ? MoedaDoMes(c.Despesa) + " de despesa para " + MoedaDoMes(c.Renda) + " de renda, até hoje" + (c.PassouDaRenda ? ": passou da renda." : ".")
        : "Sem renda lançada neste mês até hoje: não há parte da renda para medir.";
    /// <summary>
    /// Shown only when there is income and a positive amount outside the control.
    /// </summary>
    public string RendaGastaForaFmt => _controle is { TemRenda: true } c && c.ForaDoControle > 0
        ? "Fora: imposto e o que não se orça, " + MoedaDoMes(c.ForaDoControle) + "."
        : "";
    public bool TemRendaGastaFora => RendaGastaForaFmt.Length > 0;
    /// <summary>
    /// The full spoken form; it reuses RendaGastaLinha, so both texts always agree.
    /// </summary>
    public string RendaGastaNome => _controle is { TemRenda: true }
        ? "Gastou " + RendaGastaFmt + " da renda deste mês: " + RendaGastaLinha
        : "Renda gasta no mês: " + RendaGastaLinha;

    // ══════════ O CARTÃO «FIXAS E VARIÁVEIS»
    public const string FixasDica = "Fixas: as categorias marcadas como essenciais e os compromissos (parcelas e financiamentos). Variáveis: as marcadas como lazer. Sem marca: o que saiu sem categoria ou numa categoria sem a marca. A marca de cada categoria fica no cadastro de categorias.";
    public bool TemFixas => _controle is { TemDespesa: true };
    /// <summary>
    /// Partes holds three whole percentages for fixed, variable and unmarked; it is null when there
    /// is nothing to split.
    /// </summary>
    public string FixasFmt => _controle?.Partes is { } p ? $"{p.Item1}% fixas" : "—";
    public double FracaoFixas => _controle?.Partes is { } p ? p.Item1 / 100d : 0d;
    public double FracaoVariaveis => _controle?.Partes is { } p ? p.Item2 / 100d : 0d;
    public double FracaoSemMarca => _controle?.Partes is { } p ? p.Item3 / 100d : 0d;
    /// <summary>O limite INFERIOR da fatia das variáveis: onde as fixas acabam.</summary>
    public double InicioVariaveis => FracaoFixas;
    /// <summary>
    /// Running start positions of the stacked segments. Example: with 50, 30 and 20, the variable
    /// segment starts at 0.5 and the unmarked one at 0.8.
    /// </summary>
    public double InicioSemMarca => FracaoFixas + FracaoVariaveis;
    public bool TemSemMarca => _controle is { } c && c.SemMarca > 0;
    /// <summary>
    /// _controle is not null here, because Partes was read through it.
    /// </summary>
    public string FixasValorTxt => _controle?.Partes is { } p ? $"Fixas {MoedaDoMes(_controle.Fixas)} ({p.Item1}%)" : "";
    public string VariaveisValorTxt => _controle?.Partes is { } p ? $"Variáveis {MoedaDoMes(_controle.Variaveis)} ({p.Item2}%)" : "";
    public string SemMarcaValorTxt => _controle?.Partes is { } p ? $"Sem marca {MoedaDoMes(_controle.SemMarca)} ({p.Item3}%)" : "";
    public string FixasLinha => _controle is { TemDespesa: true } c
        ? "Fixas " + MoedaDoMes(c.Fixas) + " · variáveis " + MoedaDoMes(c.Variaveis) + (c.SemMarca > 0 ? " · sem marca " + MoedaDoMes(c.SemMarca) : "")
        : "Nenhuma despesa lançada neste mês até hoje.";
    /// <summary>
    /// The unmarked percentage is mentioned when it is above zero or when an unmarked amount exists
    /// even though it rounds to 0%.
    /// </summary>
    public string FixasNome => _controle?.Partes is { } p
        ? $"Fixas e variáveis: {p.Item1}% fixas, {p.Item2}% variáveis" + (p.Item3 > 0 || TemSemMarca ? $", {p.Item3}% sem marca" : "") + ". " + FixasLinha
        : "Fixas e variáveis: " + FixasLinha;
    public string FixasDicaTxt => FixasDica;

    // ══════════ O COMPARATIVO com o mês anterior, nos mesmos dias
    public bool TemComparativo => _comparativo is not null;
    /// <summary>
    /// ComparativoMenos and ComparativoMais are both false when there is no comparison.
    /// </summary>
    public bool ComparativoMenos => _comparativo is { Menos: true };
    public bool ComparativoMais => _comparativo is { Menos: false };
    /// <summary>
    /// A zero percentage reads «Quase igual»; otherwise it reads «N% a menos» or «N% a mais».
    /// </summary>
    public string ComparativoFmt => _comparativo is { } a
        ? a.Percentual == 0 ? "Quase igual" : a.Percentual.ToString("0", BrEmpresas) + "% a " + (a.Menos ? "menos" : "mais")
        : "";

    /// <summary>
    /// Both dates must be yyyy-MM-dd or ParseExact throws. A single day reads «em dd/MM»; a span
    /// reads «de dd a dd/MM».
    /// </summary>
    private static string Janela(string de, string ate)
    {
        var inicio = DateTime.ParseExact(de, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var fim = DateTime.ParseExact(ate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return inicio == fim
            ? "em " + fim.ToString("dd/MM", BrEmpresas)
            : $"de {inicio:dd} a {fim.ToString("dd/MM", BrEmpresas)}";
    }

    /// <summary>
    /// Shows the group with the current and previous amounts, each followed by its window.
    /// </summary>
    public string ComparativoLinha => _comparativo is { } a
        ? $"com {a.Grupo}: {MoedaDoMes(a.Atual)} {Janela(a.DeAtual, a.AteAtual)} contra {MoedaDoMes(a.Anterior)} {Janela(a.DeAnterior, a.AteAnterior)}"
        : "";
    public string ComparativoNome
    {
        get
        {
            // Builds the spoken sentence from the same values as ComparativoFmt and
            // ComparativoLinha.
            if (_comparativo is not { } a) return "";
            var frase = a.Percentual != 0
                ? $"Gastou {a.Percentual.ToString("0", BrEmpresas)}% a {(a.Menos ? "menos" : "mais")} com {a.Grupo} que no mês passado"
                : "Gastou quase o mesmo com " + a.Grupo + " que no mês passado";
            return frase + $", nos mesmos dias: {MoedaDoMes(a.Atual)} {Janela(a.DeAtual, a.AteAtual)} contra {MoedaDoMes(a.Anterior)} {Janela(a.DeAnterior, a.AteAnterior)}.";
        }
    }

    /// <summary>A conta em que o botão «Novo lançamento» abre o extrato (a mais usada nos últimos 90 dias).</summary>
    private (long ContaId, string Nome)? _contaDoNovo;
    /// <summary>
    /// False when the panel found no account to suggest, which disables the button.
    /// </summary>
    public bool PodeNovoLancamento => _contaDoNovo is not null;
    public string NovoLancamentoNome => _contaDoNovo is { } c ? "Novo lançamento: abre o extrato da conta " + c.Nome + " com a linha do lançamento novo aberta" : "Novo lançamento";
    /// <summary>
    /// Null when there is no suggested account, so no tooltip shows.
    /// </summary>
    public string NovoLancamentoDica => _contaDoNovo is { } c ? "Na conta " + c.Nome + ", a mais usada nos últimos 90 dias. Para outra conta, abra o extrato dela pela lateral." : null!;
    /// <summary>A rota do comando: o VM pede o caminho a navegar — NÃO navega a janela.</summary>
    public string RotaDoNovoLancamento => _contaDoNovo is { } c ? PseudoRota.ContaComNovoLancamento(c.ContaId) : null!;
    /// <summary>
    /// Goes through IrCommand so the navigation warning and the no-callback case are handled in one
    /// place; without a suggested account, nothing happens.
    /// </summary>
    public RelayCommand NovoLancamentoCommand => _cmdNovoLancamento ??=
        new RelayCommand(() => { if (RotaDoNovoLancamento is { } r) IrCommand.Execute(r); });
    private RelayCommand? _cmdNovoLancamento;

    /// <summary>
    /// A shorter form of SemCategoriaFmt with the same movement rule; the override raises it
    /// whenever the long form is raised.
    /// </summary>
    public string SemCategoriaCurtoFmt
    {
        get
        {
            if (_semCategoria is not { Tem: true }) return "";
            var movimento = _semCategoria.Saiu > 0 && _semCategoria.Entrou > 0
                ? Moeda(_semCategoria.Saiu) + " saíram e " + Moeda(_semCategoria.Entrou) + " entraram"
                : _semCategoria.Saiu > 0 ? Moeda(_semCategoria.Saiu) + " saíram" : Moeda(_semCategoria.Entrou) + " entraram";
            return Plural.De(_semCategoria.Quantos, "lançamento", "lançamentos") + " sem categoria: " + movimento + ".";
        }
    }

    /// <summary>
    /// Joins the foreign-currency and closed-account counts that exist, and is empty when the
    /// statement is null or both lists are empty.
    /// </summary>
    public string AvisoDoTotalCurto
    {
        get
        {
            if (_declaracao is null) return "";
            var partes = new List<string>();
            if (_declaracao.SemCotacao.Count > 0)
                partes.Add(Plural.De(_declaracao.SemCotacao.Count, "conta em moeda estrangeira", "contas em moeda estrangeira") + " fora do total, sem cotação");
            if (_declaracao.EncerradasComSaldo.Count > 0)
                partes.Add(Plural.De(_declaracao.EncerradasComSaldo.Count, "conta encerrada", "contas encerradas") + " ainda com saldo");
            return partes.Count == 0 ? "" : string.Join(" · ", partes) + ".";
        }
    }
    public bool TemAvisoDoTotal => AvisoDoTotalCurto.Length > 0;
    /// <summary>
    /// Raises derived names through the base method, so these extra notifications do not re-enter
    /// this override.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // O texto curto anda junto com o texto de que deriva.
        if (e.PropertyName == nameof(SemCategoriaFmt)) { base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(SemCategoriaCurtoFmt))); return; }
        if (e.PropertyName == nameof(DeclaracaoDoTotal)) { base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(AvisoDoTotalCurto))); base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TemAvisoDoTotal))); }
    }

    /// <summary>Data ISO em dd/MM/yyyy; o texto original quando não é data.</summary>
    internal static string DataBr(string? iso)
    {
        // Parses with the invariant culture and returns dd/MM/yyyy. Text that is not a date is
        // returned unchanged, and null becomes an empty string.
        if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
            return data.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
        return iso ?? "";
    }
}
