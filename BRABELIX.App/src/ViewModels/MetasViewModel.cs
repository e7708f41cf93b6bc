/*
 * Drives the goals screen: it lists open goals with their progress, plan, corrected target and
 * reserve card, and offers the forms and commands that create goals, tie investments to them,
 * record a withdrawal, schedule a monthly contribution and check whether the goals fit the monthly
 * surplus. Every service and repository works over the one connection and the same today string.
 * `Recarregar` rebuilds `Metas` and the investment picker, then restores the selection and
 * recomputes the fit and the total. Commands that write call `ExigirEscrita`, show their message
 * in `Resultado`, reload and reselect the goal by id. A selection change flows through
 * `NotificarDetalhe` into `AtualizarAporte`, which refreshes the contribution options.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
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

public sealed class MetasViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by every service created in the constructor, and also queried directly with Dapper in
    /// `AtualizarCabe` and `Recarregar`.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly MetaService _svc;
    private readonly CorrecaoDoAlvoService _correcao;
    private readonly MetaRepository _metas;
    private readonly AplicacaoFinanceiraRepository _aplic;
    /// <summary>
    /// Today's date as a string, passed to every service call. `Criar` compares it ordinally with a
    /// 10-character deadline, so both must share one format for that comparison to order dates.
    /// </summary>
    private readonly string _hojeIso;
    /// <summary>
    /// pt-BR culture used for every "C2", "N2" and percent string and for parsing percentages, so a
    /// comma is the decimal separator: "12,5" reads as 12.5.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// `_aporte` and the other services are assigned before `Recarregar`, which runs last because
    /// it reaches every service field and ends in `NotificarDetalhe`, which reads `_aporte`.
    /// </summary>
    public MetasViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = hojeIso;
        _svc = new MetaService(conn);
        _correcao = new CorrecaoDoAlvoService(conn);
        _metas = new MetaRepository(conn);
        _aplic = new AplicacaoFinanceiraRepository(conn);
        // The Agenda contribution helper gets today's date too, because it computes the first
        // instalment month from it.
        _aporte = new AporteDaMeta(conn, hojeIso);
        CriarCommand = new RelayCommand(Criar);
        AlocarCommand = new RelayCommand(Alocar);
        ConfirmarHorizonteCommand = new RelayCommand(ConfirmarHorizonte);
        ConfirmarIndiceCommand = new RelayCommand(ConfirmarIndice);
        PrepararResgateCommand = new RelayCommand(PrepararResgate);
        ConfirmarResgateCommand = new RelayCommand(ConfirmarResgate);
        // Fills `Metas`, the picker and the derived texts so the screen has data as soon as it is
        // bound.
        Recarregar();
    }

    /// <summary>
    /// `ArgumentException.Message` appends " (Parameter 'name')" when a parameter name is set.
    /// Splitting on that marker keeps only the text before it. A message without the marker comes
    /// back whole.
    /// </summary>
    private static string SemParametro(Exception ex) => ex.Message.Split(" (Parameter", StringSplitOptions.None)[0];

    /// <summary>
    /// Adapts `DinheiroDigitado.Ler` to the try-pattern: the parsed value goes out through `valor`,
    /// and the return is whether the text was accepted.
    /// </summary>
    private static bool LerDinheiro(string texto, out decimal valor)
    {
        var lido = DinheiroDigitado.Ler(texto, false);
        valor = lido.Valor;
        return lido.EhOk;
    }

    // A aposentadoria (a independência financeira) não recebe aporte aqui: o dela é o da Projeção.
    private readonly AporteDaMeta _aporte;
    /// <summary>
    /// Keeps the objects behind each `OpcaoRotulada` shown on screen. `LancarAporteCommand` finds
    /// them again by `Id` (accounts) or `Chave` (destinations), so each list must stay in step with
    /// its observable twin.
    /// </summary>
    private readonly List<ContaDoAporte> _contasDoAporte = new();
    private readonly List<DestinoDoAporte> _destinosDoAporte = new();
    private OpcaoRotulada? _contaDoAporte, _destinoDoAporte;
    private string _aporteTxt = "";
    /// <summary>
    /// Both flags are written only by `AtualizarAporte`, which resets them first.
    /// `PodeLancarAporte` combines them with the selection.
    /// </summary>
    private bool _temAporteNaAgenda, _aporteLancavel;

    public const string AporteNaAgendaExplicacao =
        "O aporte é transferência da conta para o investimento, não despesa: ele fica fora do consumo, da reserva de emergência e do orçamento. " +
        "O valor é o quanto falta por mês até o prazo e se ajusta sozinho quando o progresso da meta muda. " +
        "Na baixa, na Agenda, o aporte entra no investimento e na meta.";

    public ObservableCollection<OpcaoRotulada> ContasDoAporte { get; } = new();
    public ObservableCollection<OpcaoRotulada> DestinosDoAporte { get; } = new();
    /// <summary>De que conta sai o aporte (corrente/poupança, em brl).</summary>
    public OpcaoRotulada? ContaDoAporteEscolhida
    {
        get => _contaDoAporte;
        set => SetProperty(ref _contaDoAporte, value);
    }
    /// <summary>Para qual investimento (da meta ou de outra) o aporte vai.</summary>
    public OpcaoRotulada? DestinoDoAporteEscolhido
    {
        get => _destinoDoAporte;
        set => SetProperty(ref _destinoDoAporte, value);
    }
    /// <summary>O que o aporte da meta selecionada vale e para quando ele está combinado (vazio se não está).</summary>
    public string AporteDaSelecionadaTxt
    {
        get => _aporteTxt;
        private set => SetProperty(ref _aporteTxt, value);
    }
    /// <summary>Se o aporte já está combinado na Agenda.</summary>
    public bool TemAporteNaAgenda => _temAporteNaAgenda;
    /// <summary>Se dá para lançar (há meta com data, mês à frente e valor acima de zero).</summary>
    public bool PodeLancarAporte => TemSelecao && !_temAporteNaAgenda && _aporteLancavel;

    /// <summary>
    /// Checks the selected goal in a fixed order and stops at the first case that applies. An
    /// existing Agenda entry wins over everything; a goal tracking the whole patrimony comes before
    /// any deadline check. Only the last branch makes a contribution launchable.
    /// </summary>
    private void AtualizarAporte()
    {
        // Reset before the checks, so every early return and every caught exception leaves the
        // contribution unlaunchable.
        _temAporteNaAgenda = false;
        _aporteLancavel = false;
        try
        {
            var m = Selecionada;
            if (m is null)
            {
                AporteDaSelecionadaTxt = "";
                return;
            }
            // A non-empty description means a contribution is already scheduled. That text is
            // shown instead of a proposal.
            var jaCombinado = _aporte.Descrever(m.Id);
            if (!string.IsNullOrEmpty(jaCombinado))
            {
                _temAporteNaAgenda = true;
                AporteDaSelecionadaTxt = jaCombinado;
                return;
            }
            var p = m.Plano;
            // A meta de aposentadoria acompanha o patrimônio inteiro: o aporte dela é o da Projeção, e não combinado aqui, numa aplicação só.
            if (m.Meta.Tipo == TipoDaMeta.Medida)
            {
                AporteDaSelecionadaTxt = "Esta meta acompanha o patrimônio inteiro: o aporte dela é o da Projeção, não vai para um investimento só.";
                return;
            }
            // Without a plan or a deadline there is no monthly amount to propose.
            if (p is null || p.PrazoIso is null)
            {
                AporteDaSelecionadaTxt = "Sem prazo, o BRABELIX não sabe quanto pôr por mês: o aporte na Agenda pede uma meta com data.";
                return;
            }
            if (p.Situacao == SituacaoDaMeta.Atingida)
            {
                AporteDaSelecionadaTxt = "Esta meta já alcançou o alvo: não falta aporte.";
                return;
            }
            // Deadline not yet passed, yet no month remains while money is still needed: the
            // deadline falls before the first instalment. The message shows both dates so the user
            // sees why the contribution no longer fits.
            if (!p.PrazoVencido && p.MesesRestantes is <= 0 && p.AporteMensalNecessario is > 0m)
            {
                AporteDaSelecionadaTxt = $"O prazo desta meta é {DataDoDominio.ParaTela(p.PrazoIso)}, antes da primeira parcela, em {DataDoDominio.ParaTela(AporteDaMeta.ProximoMes(_hojeIso))}: o aporte mensal não cabe mais.";
                return;
            }
            // `is not > 0` is also true for null, so a missing month count or monthly amount lands
            // here as well as a passed deadline.
            if (p.PrazoVencido || p.MesesRestantes is not > 0 || p.AporteMensalNecessario is not > 0m)
            {
                AporteDaSelecionadaTxt = "O prazo desta meta já passou: não há mês à frente para o aporte.";
                return;
            }
            _aporteLancavel = true;
            var primeiro = AporteDaMeta.ProximoMes(_hojeIso);
            // The `!` operators rely on the previous guard, which already proved both values
            // non-null and positive.
            AporteDaSelecionadaTxt =
                $"Todo mês, a partir de {DataDoDominio.ParaTela(primeiro)}: {p.AporteMensalNecessario!.Value.ToString("C2", Br)}, o quanto falta por mês até o prazo " +
                $"({MetaLinha.MesAno(p.PrazoIso)}), {Plural.De(p.MesesRestantes!.Value, "vez", "vezes")}. Escolha de onde o dinheiro sai e para onde ele vai.";
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or ArgumentException or FormatException)
        {
            // Only the listed exception types are absorbed here. The text is blanked, and the
            // flags stay false from the reset at the top.
            AporteDaSelecionadaTxt = "";
        }
        finally
        {
            // Runs on every path, including early returns, so bindings and option lists always
            // follow the flags just set.
            OnPropertyChanged(nameof(TemAporteNaAgenda));
            OnPropertyChanged(nameof(PodeLancarAporte));
            RecarregarOpcoesDoAporte();
        }
    }

    /// <summary>
    /// Rebuilds the source-account and destination lists for the selected goal. The previously
    /// chosen account is reselected by its key when it is still offered; otherwise the first
    /// account is used. The destination always falls back to the first.
    /// </summary>
    private void RecarregarOpcoesDoAporte()
    {
        // Captured before the lists are cleared, because clearing makes the old option
        // unreachable.
        var contaAntes = _contaDoAporte?.Valor;
        _contasDoAporte.Clear(); ContasDoAporte.Clear();
        _destinosDoAporte.Clear(); DestinosDoAporte.Clear();
        // When nothing can be launched, both lists stay empty and both choices are cleared, so a
        // stale choice cannot feed `LancarAporteCommand`.
        if (!PodeLancarAporte || Selecionada is not { } m) { ContaDoAporteEscolhida = null; DestinoDoAporteEscolhido = null; return; }
        try
        {
            foreach (var c in _aporte.ContasDeOrigem())
            {
                _contasDoAporte.Add(c);
                // The account id becomes the option key in invariant culture.
                // `LancarAporteCommand` formats it the same way to match it back.
                ContasDoAporte.Add(new OpcaoRotulada(c.Id.ToString(CultureInfo.InvariantCulture), c.Rotulo));
            }
            foreach (var d in _aporte.Destinos(m.Id))
            {
                _destinosDoAporte.Add(d);
                DestinosDoAporte.Add(new OpcaoRotulada(d.Chave, d.Rotulo));
            }
        }
        catch (SqliteException) { }
        // A database failure above leaves the lists partly filled; the selections then take
        // whatever is there, or null.
        ContaDoAporteEscolhida = ContasDoAporte.FirstOrDefault(c => c.Valor == contaAntes)
            ?? ContasDoAporte.FirstOrDefault();
        DestinoDoAporteEscolhido = DestinosDoAporte.FirstOrDefault();
    }

    /// <summary>
    /// Created lazily on first read. It validates the goal, the account and the destination in that
    /// order, and each refusal writes to `Resultado` without launching anything.
    /// </summary>
    public RelayCommand LancarAporteCommand => _cmdLancarAporte ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionada is not { } m) { Resultado = "Escolha a meta do aporte."; return; }
            // The origin is found by comparing the invariant-culture id with the chosen option's
            // key; no match means no valid choice.
            if (_contasDoAporte.FirstOrDefault(c => c.Id.ToString(CultureInfo.InvariantCulture) == ContaDoAporteEscolhida?.Valor) is not { } origem)
            {
                Resultado = "Escolha a conta de onde o dinheiro sai: uma conta corrente ou poupança, em reais. Nada foi lançado.";
                return;
            }
            if (_destinosDoAporte.FirstOrDefault(d => d.Chave == DestinoDoAporteEscolhido?.Valor) is not { } destino)
            {
                Resultado = "Escolha o investimento para onde o dinheiro vai. Nada foi lançado.";
                return;
            }
            // `Lancar` returns the message to show. The refresh after it switches the panel to the
            // scheduled description and turns `PodeLancarAporte` off.
            Resultado = _aporte.Lancar(m.Id, origem.Id, destino);
            AtualizarAporte();
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    });
    private RelayCommand? _cmdLancarAporte;

    /// <summary>
    /// Removes the scheduled contribution of the selected goal, then refreshes so a new one can be
    /// proposed again.
    /// </summary>
    public RelayCommand TirarAporteCommand => _cmdTirarAporte ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionada is not { } m) { Resultado = "Escolha a meta do aporte."; return; }
            Resultado = _aporte.Tirar(m.Id);
            AtualizarAporte();
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    });
    private RelayCommand? _cmdTirarAporte;

    private string _pedemTxt = "";
    private string _cabeTxt = "";
    private bool _naoCabe;
    /// <summary>
    /// Lines explaining the goal priority order; filled only when the goals do not fit the surplus.
    /// </summary>
    private IReadOnlyList<string> _ordem = Array.Empty<string>();

    /// <summary>As metas pedem tanto por mês e sobram tanto: as metas sem prazo ficam de fora da conta.</summary>
    public string MetasPedemTxt
    {
        get => _pedemTxt;
        // `TemMetasPedem` is raised only when the text actually changed, which is what
        // `SetProperty` reports.
        private set { if (SetProperty(ref _pedemTxt, value)) OnPropertyChanged(nameof(TemMetasPedem)); }
    }
    public bool TemMetasPedem => MetasPedemTxt.Length > 0;

    /// <summary>Dá a conta das metas à sobra média: cabe ou não cabe, e o quanto falta por mês.</summary>
    public string CabeTxt
    {
        get => _cabeTxt;
        private set { if (SetProperty(ref _cabeTxt, value)) OnPropertyChanged(nameof(TemCabe)); }
    }
    public bool TemCabe => CabeTxt.Length > 0;
    public bool NaoCabe
    {
        get => _naoCabe;
        private set => SetProperty(ref _naoCabe, value);
    }
    /// <summary>
    /// True only when there is a verdict and it is "fits"; with no known surplus, both `Cabe` and
    /// `NaoCabe` are false.
    /// </summary>
    public bool Cabe => TemCabe && !NaoCabe;

    public const string OrdemDasMetasTitulo = "Na ordem de prioridade (a reserva de emergência primeiro, depois pela data-alvo):";

    /// <summary>Quando não cabe: as metas uma a uma, na ordem em que cabem e na ordem em que não cabem (cabe/não cabe — o tom neutro).</summary>
    public IReadOnlyList<string> OrdemDasMetasLinhas
    {
        get => _ordem;
        private set { if (SetProperty(ref _ordem, value)) OnPropertyChanged(nameof(TemOrdemDasMetas)); }
    }
    public bool TemOrdemDasMetas => OrdemDasMetasLinhas.Count > 0;

    /// <summary>
    /// Compares what the goals need each month with the average monthly surplus. Only goals that
    /// set aside a value and are not yet reached take part; goals tracking the whole patrimony and
    /// goals without a plan are skipped without being counted.
    /// </summary>
    private void AtualizarCabe()
    {
        var pedidos = new List<PedidoDaMeta>();
        var semPrazo = 0;
        foreach (var l in Metas)
        {
            // The pattern binds the plan as `p` only when it exists and its status is not reached.
            if (l.Meta.Tipo == TipoDaMeta.Etiqueta && l.Plano is { Situacao: not SituacaoDaMeta.Atingida } p)
            {
                // Any goal lacking a future deadline, remaining months or a positive monthly need
                // counts in `semPrazo`. For example, three eligible goals with one undated give
                // two requests and `semPrazo` of 1.
                if (p.PrazoIso is null || p.PrazoVencido || p.MesesRestantes is not > 0 || p.AporteMensalNecessario is not > 0m) { semPrazo++; continue; }
                // The third argument marks the emergency reserve, which the ordering puts first,
                // as the title constant says.
                pedidos.Add(new PedidoDaMeta(
                    l.Id, l.Nome, l.Meta.Objetivo == ObjetivoDaMeta.Reserva,
                    p.PrazoIso, p.AporteMensalNecessario.Value));
            }
        }
        // With no request there is nothing to compare. The screen explains the empty result only
        // if some goal was left out for lack of a deadline.
        if (pedidos.Count == 0)
        {
            MetasPedemTxt = semPrazo > 0
                ? "Nenhuma meta tem prazo à frente: sem data, o BRABELIX não sabe quanto elas pedem por mês."
                : "";
            CabeTxt = "";
            NaoCabe = false;
            OrdemDasMetasLinhas = Array.Empty<string>();
            OnPropertyChanged(nameof(Cabe));
            return;
        }

        // Defaults to the surplus from history. The listed failures leave it null, and later text
        // then says the surplus is still unknown.
        SobraDoHistorico? sobra = null;
        try { sobra = new ProjecaoIndependenciaService(_conn).SobraMensal(_hojeIso); }
        catch (Exception ex) when (ex is SqliteException or ArgumentException or FormatException) { }

        // A escolha «Qual sobra ver» decide a conta: a do histórico ou a de Relatórios.
        var qual = QualSobra.Ler(_conn);
        // The reports option replaces the history surplus with income and consumption expense from
        // the report over twelve closed months. If this block throws one of the listed types,
        // `sobra` keeps the history value from above.
        if (qual == "relatorios")
        {
            try
            {
                var (de, ate) = QualSobra.DozeMesesFechados(_hojeIso);
                var rel = new RelatorioGerencialService(_conn, _hojeIso).Resultado(de, ate);
                // Distinct year-month prefixes of entries inside the range, sorted. They are
                // compared as text against the first seven characters of `data`, and only supply
                // the first and last month named in the sentence.
                var comDado = _conn.Query<string>(
                    "SELECT DISTINCT substr(data,1,7) FROM lancamento WHERE substr(data,1,7) BETWEEN @de AND @ate AND " + DataCalendario.SqlLente("data") + " ORDER BY 1",
                    new { de, ate }).ToList();
                // With no month of data the surplus is built from zeros and no months, and the
                // competence bounds are null.
                sobra = rel.MesesComDado == 0
                    ? new SobraDoHistorico(0m, 0m, 0, null, null)
                    : new SobraDoHistorico(rel.Receita, rel.Despesa, rel.MesesComDado,
                        comDado.FirstOrDefault(), comDado.LastOrDefault());
            }
            catch (Exception ex) when (ex is SqliteException or ArgumentException or FormatException) { }
        }

        // `Calcular` returns the total requested, the difference to the surplus (null when the
        // average is unknown), the goals in priority order and the first one that no longer fits.
        var resultado = MetasNoQueSobra.Calcular(pedidos, sobra?.MediaMensal, semPrazo);
        var pedem = "As metas pedem " + resultado.Pedem.ToString("C2", Br) + " por mês.";
        if (qual == "relatorios")
        {
            // The explanation names the averaging window: a single month as "de MM/yyyy, 1 mês",
            // otherwise as a range with the month count.
            var convencao = sobra is { MediaMensal: { } media }
                ? $" Sobram em média {media.ToString("C2", Br)} por mês, pela conta de Relatórios (a escolha «Qual sobra ver»): " +
                  "a média " + (sobra.Meses == 1 ? $"de {MesAno(sobra.PrimeiraCompetencia)}, 1 mês" : $"de {MesAno(sobra.PrimeiraCompetencia)} a {MesAno(sobra.UltimaCompetencia)}, {sobra.Meses} meses") +
                  ", das receitas menos as despesas de consumo, com os gastos sem categoria na despesa."
                : " O BRABELIX ainda não sabe quanto sobra por mês: não há receitas e despesas de consumo nos últimos 12 meses fechados.";
            pedem += convencao;
        }
        else
        {
            var convencao = sobra is { MediaMensal: { } media }
                ? $" Sobram em média {media.ToString("C2", Br)} por mês: a média " +
                  (sobra.Meses == 1 ? $"de {MesAno(sobra.PrimeiraCompetencia)}, 1 mês" : $"de {MesAno(sobra.PrimeiraCompetencia)} a {MesAno(sobra.UltimaCompetencia)}, {sobra.Meses} meses") +
                  ", das receitas menos as despesas de consumo, sem os lançamentos sem categoria. Em Relatórios, a sobra é a do período escolhido, com os gastos sem categoria na despesa."
                : " O BRABELIX ainda não sabe quanto sobra por mês: não há receitas e despesas de consumo nos últimos 12 meses fechados.";
            pedem += convencao;
        }
        if (semPrazo > 0)
        {
            pedem += " " + (semPrazo == 1
                ? "1 meta sem prazo à frente fica fora da conta."
                : $"{semPrazo} metas sem prazo à frente ficam fora da conta.");
        }
        MetasPedemTxt = pedem;
        // A null difference hides the verdict. A difference of -300 shows "Não cabe: faltam R$
        // 300,00 por mês"; zero or more counts as fitting.
        CabeTxt = resultado.Diferenca is { } d
            ? (d >= 0m ? "Cabe: sobram " + d.ToString("C2", Br) + " por mês." : "Não cabe: faltam " + (-d).ToString("C2", Br) + " por mês.")
            : "";
        // A null difference is not `< 0m`, so an unknown surplus never reads as not fitting.
        NaoCabe = resultado.Diferenca is < 0m;
        OnPropertyChanged(nameof(Cabe));
        // The per-goal breakdown is only shown when the goals do not fit; otherwise it is emptied.
        if (!NaoCabe) { OrdemDasMetasLinhas = Array.Empty<string>(); return; }
        var linhas = new List<string>();
        // Compared by reference below, so it must be the same instance `Calcular` placed in
        // `Ordem`.
        var primeira = resultado.PrimeiraQueNaoCabe;
        for (var i = 0; i < resultado.Ordem.Count; i++)
        {
            var m = resultado.Ordem[i];
            var pos = (i + 1).ToString(CultureInfo.InvariantCulture);
            // Three wordings: a goal that fits, the first that does not (with the shortfall from
            // there), and each later goal with the shortfall accumulated up to it.
            linhas.Add(m.Cabe
                ? $"{pos}. «{m.Pedido.Nome}»: {m.Pedido.PorMes.ToString("C2", Br)} por mês, cabe."
                : ReferenceEquals(m, primeira)
                    ? $"{pos}. «{m.Pedido.Nome}»: {m.Pedido.PorMes.ToString("C2", Br)} por mês. A partir desta meta, faltam {m.FaltaPorMes.ToString("C2", Br)} por mês."
                    : $"{pos}. «{m.Pedido.Nome}»: {m.Pedido.PorMes.ToString("C2", Br)} por mês, não cabe (faltam {m.FaltaPorMes.ToString("C2", Br)} por mês até aqui).");
        }
        OrdemDasMetasLinhas = linhas;
    }

    /// <summary>A escolha de qual sobra a tela usa na conta das metas.</summary>
    public IReadOnlyList<QualSobra.Opcao> OpcoesDaSobra => QualSobra.Opcoes;
    /// <summary>
    /// Reads the stored choice from the database on every get, so the combo always shows what is
    /// persisted.
    /// </summary>
    public QualSobra.Opcao SobraEscolhida
    {
        get => QualSobra.OpcaoAtual(_conn);
        set
        {
            // Null and re-selecting the stored value do nothing, which avoids a write and a
            // recomputation.
            if (value is null || value.Valor == QualSobra.Ler(_conn)) return;
            try { ExigirEscrita(); QualSobra.Gravar(_conn, value.Valor); }
            catch (Exception ex) { Resultado = MensagemDeErroDaBase.Para(ex, "gravação"); }
            // Raised even when saving failed, so the combo reads back the stored value; the fit is
            // then recomputed with whatever is stored.
            OnPropertyChanged(nameof(SobraEscolhida));
            AtualizarCabe();
        }
    }
    public ObservableCollection<MetaLinha> Metas { get; } = new();
    public bool Vazio => Metas.Count == 0;
    private bool _novaAberta;
    /// <summary>O formulário «Nova meta» fica recolhido até o usuário pedir: a tela abre na de metas.</summary>
    public bool FormularioNovaAberto { get => _novaAberta; set => SetProperty(ref _novaAberta, value); }
    public string MensagemVazio =>
        "Nenhuma meta ainda. Uma meta dá destino ao dinheiro — e o horizonte dela decide se ela conta para a independência. " +
        "Preencha o formulário «Nova meta», logo abaixo, para criar a primeira.";

    public string NotaDaBase =>
        "O progresso conta o VALOR da fatia etiquetada: o que você pôs MAIS o que rendeu, menos o que saiu e o que o Leão levou " +
        "(come-cotas, IR retido). Não é valor de mercado — é o que está lançado. A barra separa o que você PÔS do que RENDEU.";

    private MetaLinha? _selecionada;
    /// <summary>
    /// Setting a goal syncs the two detail combos to its horizon and correction index by key. It
    /// then raises their changes and runs `NotificarDetalhe`, which also refreshes the contribution
    /// panel. This runs even when the same goal is set again.
    /// </summary>
    public MetaLinha? Selecionada
    {
        get => _selecionada;
        set
        {
            SetProperty(ref _selecionada, value);
            _horizonteDaSelecionada = value is null ? null : HorizontesRotulados.FirstOrDefault(h => h.Valor == value.Meta.Horizonte);
            // A goal without a correction index leaves the index combo empty rather than matching
            // any option.
            _indiceDaSelecionada = value?.Meta.IndiceCorrecao is null ? null : Indices.FirstOrDefault(i => i.Valor == value.Meta.IndiceCorrecao);
            OnPropertyChanged(nameof(HorizonteDaSelecionada));
            OnPropertyChanged(nameof(IndiceDaSelecionada));
            NotificarDetalhe();
        }
    }
    public bool TemSelecao => Selecionada is not null;
    public bool PodeEncerrarMeta => PodeEscreverAgora && TemSelecao;
    /// <summary>A consequência prática do horizonte da meta escolhida — afirmada, não inferida.</summary>
    public string DetalheConsequencia => Selecionada?.Consequencia ?? "";
    public string DetalheSelo => Selecionada is { } s
        ? $"Horizonte: {s.HorizonteFmt} ({s.SeloDoHorizonte}) · Correção: {IndiceDeCorrecao.Rotulo(s.Meta.IndiceCorrecao)} ({s.SeloDoIndice})"
        : "";

    // criação
    private string _nome = "", _alvo = "", _dataAlvo = "", _horizonte = "", _tipo = "", _objetivo = "", _indice = "";
    /// <summary>
    /// Remember the last value the suggestion wrote into each field. A field still equal to it
    /// counts as untouched by the user.
    /// </summary>
    private string? _horizontePelaSugestao, _indicePelaSugestao;
    /// <summary>
    /// Guards `PreencherSugestoes` against being re-entered while it raises its own change
    /// notifications.
    /// </summary>
    private bool _preenchendoSugestao;
    public string Nome { get => _nome; set => SetProperty(ref _nome, value); }
    public string Alvo { get => _alvo; set => SetProperty(ref _alvo, value); }
    public string DataAlvo
    {
        get => _dataAlvo;
        // Any change to the date re-runs the suggestions, because the suggested horizon depends on
        // the deadline.
        set { SetProperty(ref _dataAlvo, value); NotificarSugestao(); }
    }
    public string Horizonte
    {
        get => _horizonte;
        // A value that differs from the current one drops the remembered suggestion, so a typed
        // horizon stays as the user's own choice.
        set { if (SetProperty(ref _horizonte, value)) _horizontePelaSugestao = null; NotificarSugestao(); }
    }
    public string Tipo { get => _tipo; set => SetProperty(ref _tipo, value); }

    /// <summary>O horizonte, hoje, é o que o BRABELIX sugeriu (vazio, ou igual ao que ele sugeriu antes) — trocar o objetivo ou o prazo o atualiza; digitar o seu o prende.</summary>
    public bool HorizonteEhSugestao => string.IsNullOrWhiteSpace(_horizonte) || (_horizontePelaSugestao is not null && _horizonte == _horizontePelaSugestao);
    public bool IndiceEhSugestao => string.IsNullOrWhiteSpace(_indice) || (_indicePelaSugestao is not null && _indice == _indicePelaSugestao);

    /// <summary>Preenche (ou refaz, se o usuário não escolheu o seu) os campos com a sugestão pelo prazo e pelo tipo. Nunca sobrescreve o que o usuário digitou.</summary>
    private void PreencherSugestoes()
    {
        if (_preenchendoSugestao) return;
        _preenchendoSugestao = true;
        try
        {
            if (HorizonteEhSugestao)
            {
                var s = HorizonteSugerido ?? "";
                _horizontePelaSugestao = s.Length > 0 ? s : null;
                if (_horizonte != s)
                {
                    _horizonte = s;
                    OnPropertyChanged(nameof(Horizonte));
                }
            }
            if (IndiceEhSugestao)
            {
                var s = IndiceSugerido ?? "";
                _indicePelaSugestao = s.Length > 0 ? s : null;
                if (_indice != s)
                {
                    _indice = s;
                    // Keeps the label combo in step with the key; no matching option, for example
                    // an empty suggestion, leaves it null.
                    _indiceOpcao = Indices.FirstOrDefault(o => o.Valor == s);
                    OnPropertyChanged(nameof(Indice));
                    OnPropertyChanged(nameof(IndiceOpcao));
                }
            }
        }
        finally { _preenchendoSugestao = false; }
    }

    public IReadOnlyList<string> Horizontes { get; } = HorizonteDaMeta.Todos;
    public IReadOnlyList<string> Tipos { get; } = TipoDaMeta.Todos;
    public IReadOnlyList<OpcaoRotulada> Objetivos { get; } = ObjetivoDaMeta.Todos.Select(o => new OpcaoRotulada(o, ObjetivoDaMeta.Rotulo(o))).ToArray();
    public IReadOnlyList<OpcaoRotulada> Indices { get; } = IndiceDeCorrecao.Todos.Select(i => new OpcaoRotulada(i, IndiceDeCorrecao.Rotulo(i))).ToArray();

    private OpcaoRotulada? _objetivoOpcao;
    /// <summary>O objetivo pelo rótulo (as chaves técnicas não aparecem na tela) — a chave vai para <see cref="Objetivo"/>.</summary>
    public OpcaoRotulada? ObjetivoOpcao
    {
        get => _objetivoOpcao;
        // Clearing the combo maps to the "other" objective rather than to an empty key.
        set { SetProperty(ref _objetivoOpcao, value); Objetivo = value?.Valor ?? ObjetivoDaMeta.Outro; }
    }
    private OpcaoRotulada? _indiceOpcao;
    /// <summary>O índice de reajuste pelo rótulo — a chave vai para <see cref="Indice"/>.</summary>
    public OpcaoRotulada? IndiceOpcao
    {
        get => _indiceOpcao;
        set { SetProperty(ref _indiceOpcao, value); Indice = value?.Valor ?? ""; }
    }

    /// <summary>
    /// Reacts only to real changes. It derives the goal type from the objective, re-runs the
    /// suggestions and recomputes the reserve calculation, which only shows for the emergency
    /// reserve.
    /// </summary>
    public string Objetivo
    {
        get => _objetivo;
        set
        {
            if (!SetProperty(ref _objetivo, value)) return;
            // Afirmado, não inferido: a aposentadoria acompanha o patrimônio inteiro, o resto é uma fatia.
            Tipo = value == ObjetivoDaMeta.Aposentadoria ? TipoDaMeta.Medida : TipoDaMeta.Etiqueta;
            // A reserva se guarda no curto: quem a quer em dez anos é outra coisa. A troca passa pela sugestão.
            if (value == ObjetivoDaMeta.Reserva && Horizonte != HorizonteDaMeta.Curto) _horizonte = "";
            // After the objective changes, both suggestions may change; only fields still holding
            // a suggestion are overwritten.
            NotificarSugestao();
            AtualizarReserva();
        }
    }

    // reserva de emergência calculada pelas despesas
    private string _reservaMeses = "6";
    /// <summary>
    /// Null until first read; the getter then defaults it to the first mode offered.
    /// </summary>
    private OpcaoRotulada? _modoDaReserva;
    private ReservaSugerida? _reservaSugerida;
    /// <summary>
    /// Last target the reserve calculation wrote into `Alvo`. It starts as "" so an empty field
    /// counts as untouched. `Criar` resets it to null, after which only a blank field is
    /// overwritten.
    /// </summary>
    private string? _alvoPelaConta = "";
    private string _reservaContaTxt = "";
    private string _reservaAvisoTxt = "";
    public bool EhReserva => Objetivo == ObjetivoDaMeta.Reserva;

    /// <summary>Meses de despesa que a reserva cobre. A conta refaz-se sozinha a cada valor válido.</summary>
    public string ReservaMesesTxt
    {
        get => _reservaMeses;
        // Null is stored as "", and every accepted change recomputes the reserve.
        set { if (SetProperty(ref _reservaMeses, value ?? "")) AtualizarReserva(); }
    }

    /// <summary>As despesas de que a reserva é calculada (pelo Kakeibo) e os meses mais usados — valores oferecidos, nunca pressupostos.</summary>
    public IReadOnlyList<OpcaoRotulada> ModosDaReserva { get; } = ModoDaReserva.Todos
        .Select(m => new OpcaoRotulada(m, ModoDaReserva.Rotulo(m))).ToArray();
    public OpcaoRotulada ModoDaReservaOpcao
    {
        get => _modoDaReserva ??= ModosDaReserva[0];
        set { if (SetProperty(ref _modoDaReserva, value)) AtualizarReserva(); }
    }
    /// <summary>
    /// Falls back to `ModoDaReserva.Atual` when no option value is available.
    /// </summary>
    private string ModoEscolhido => ModoDaReservaOpcao?.Valor ?? ModoDaReserva.Atual;
    public ReservaSugerida? SugestaoDaReserva => _reservaSugerida;
    public string ReservaContaTxt
    {
        get => _reservaContaTxt;
        private set => SetProperty(ref _reservaContaTxt, value);
    }
    public string ReservaAvisoTxt
    {
        get => _reservaAvisoTxt;
        private set { if (SetProperty(ref _reservaAvisoTxt, value)) OnPropertyChanged(nameof(TemReservaAviso)); }
    }
    public bool TemReservaAviso => ReservaAvisoTxt.Length > 0;

    public IReadOnlyList<string> MesesComunsDaReserva { get; } = ModoDaReserva.MesesComuns
        .Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray();

    public const string ReservaLiquidezTxt =
        "A reserva pede dinheiro de liquidez imediata: conta remunerada, CDB com liquidez diária ou Tesouro Selic. " +
        "Com a meta alocada, o cartão separa o que dá para sacar hoje do que está travado até o vencimento.";

    /// <summary>
    /// Quick-pick buttons pass one of `MesesComunsDaReserva`; a blank argument is ignored.
    /// </summary>
    public RelayCommand<string?> UsarMesesDaReservaCommand => _cmdMesesDaReserva ??= new RelayCommand<string?>(n =>
    {
        if (!string.IsNullOrWhiteSpace(n)) ReservaMesesTxt = n;
    });
    private RelayCommand<string?>? _cmdMesesDaReserva;

    /// <summary>
    /// Turns a "yyyy-MM" competence into "MM/yyyy". Any other length comes back unchanged, and null
    /// becomes "".
    /// </summary>
    private static string MesAno(string? c) => c?.Length == 7 ? c.Substring(5) + "/" + c.Substring(0, 4) : c ?? "";

    private IReadOnlyList<string> _reservaPorGrupo = Array.Empty<string>();
    private IReadOnlyList<string> _reservaMaiores = Array.Empty<string>();
    private IReadOnlyList<string> _reservaFora = Array.Empty<string>();
    public IReadOnlyList<string> ReservaPorGrupoLinhas
    {
        get => _reservaPorGrupo;
        private set => SetProperty(ref _reservaPorGrupo, value);
    }
    public IReadOnlyList<string> ReservaMaioresLinhas
    {
        get => _reservaMaiores;
        private set => SetProperty(ref _reservaMaiores, value);
    }
    public IReadOnlyList<string> ReservaForaLinhas
    {
        get => _reservaFora;
        private set => SetProperty(ref _reservaFora, value);
    }
    public bool TemReservaDetalhe => ReservaPorGrupoLinhas.Count > 0;
    public const string ReservaPorQueForaTxt =
        "Viagens, juros de empréstimo e multas por atraso ficam fora de propósito: " +
        "a reserva mede o custo de viver um mês, e a viagem é eventual (para ela, crie uma meta de viagem).";

    /// <summary>Abre a conta da reserva para o cartão: o que cada grupo do Kakeibo entregou, o que gastou mais, e o que ficou fora (separado por quê — sem lugar e sem categoria são advertências a consertar).</summary>
    private void PreencherOQueEntrou(ReservaSugerida? s)
    {
        // Without a suggestion or without history, all three breakdowns are emptied so the card
        // shows no stale detail.
        if (s is null || !s.TemHistorico)
        {
            ReservaPorGrupoLinhas = Array.Empty<string>();
            ReservaMaioresLinhas = Array.Empty<string>();
            ReservaForaLinhas = Array.Empty<string>();
            OnPropertyChanged(nameof(TemReservaDetalhe));
            return;
        }
        ReservaPorGrupoLinhas = s.PorGrupo
            .Select(g => $"{g.Rotulo}: {g.MediaMensal.ToString("C2", Br)} por mês" + (g.EntraNaConta ? "" : " (fica fora do «Só o essencial»)"))
            .ToList();
        ReservaMaioresLinhas = s.Maiores.Count == 0
            ? new[] { "Nenhuma categoria com gasto nos meses usados." }
            : s.Maiores.Select((c, i) => $"{(i + 1).ToString(CultureInfo.InvariantCulture)}. {c.Nome} ({GrupoKakeibo.Rotulo(c.Grupo)}): {c.MediaMensal.ToString("C2", Br)} por mês").ToList();
        var fora = new List<string>();
        // Only reasons that actually excluded entries are listed. Entries with no category are
        // counted as "saídas", the other reasons as "lançamentos".
        foreach (var f in s.Fora.Where(f => f.Lancamentos > 0))
            fora.Add(f.Rotulo + ": " + (f.Motivo == MotivoForaDaReserva.SemCategoria ? Plural.De(f.Lancamentos, "saída", "saídas") : Plural.De(f.Lancamentos, "lançamento", "lançamentos")) +
                     ", somando " + f.Soma.ToString("C2", Br));
        if (s.LancamentosSemGrupo > 0)
            fora.Add("Em categorias sem grupo do Kakeibo: " + Plural.De(s.LancamentosSemGrupo, "despesa", "despesas"));
        if (s.MesesSemConsumo.Count > 0)
            fora.Add((s.MesesSemConsumo.Count == 1
                    ? "O mês " + MesAno(s.MesesSemConsumo[0]) + " ficou fora da média: ele tem lançamento"
                    : "Os meses " + string.Join(", ", s.MesesSemConsumo.Select(MesAno)) + " ficaram fora da média: eles têm lançamento")
                + ", mas nenhum gasto de consumo (só a abertura, por exemplo).");
        // An explicit line replaces an empty list, so the card states that nothing was left out.
        if (fora.Count == 0) fora.Add("Nada ficou fora: todo o gasto dos últimos 12 meses completos entrou na conta.");
        ReservaForaLinhas = fora;
        OnPropertyChanged(nameof(TemReservaDetalhe));
    }

    /// <summary>O porquê da divergência entre o orçamento e o Kakeibo, com para onde olhar — só quando há lançamento perdido ou categoria sem grupo, para não apitar à toa.</summary>
    private static string AvisoDeCategorizar(ReservaSugerida s)
    {
        // Collects one hint per kind of problem found and returns "" when there is none, which
        // hides the warning.
        var faltava = new List<string>();
        if (s.LancamentosSemCategoria > 0) faltava.Add("categorize as saídas sem categoria em Lançamentos › Para revisar");
        var caiu = s.DoMotivo(MotivoForaDaReserva.NaoClassificado);
        if (caiu is { Lancamentos: > 0 }) faltava.Add("troque a categoria das linhas em «não classificado» em Lançamentos");
        if (s.LancamentosSemGrupo > 0) faltava.Add("dê o grupo à categoria em Cadastros › Categorias");
        return faltava.Count == 0 ? "" : "Para a conta ficar fiel, " + string.Join("; ", faltava) + ".";
    }

    private bool LerMesesDaReserva(out int meses)
    {
        // `NumberStyles.None` accepts digits only, so "6" passes while "+6", "6,5" and "1.000"
        // fail. Whitespace at the ends is trimmed first.
        if (!int.TryParse(ReservaMesesTxt.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out meses)) return false;
        // Counts outside 1 to 36 are refused even when they parse.
        return meses is >= 1 and <= 36;
    }

    /// <summary>
    /// Recomputes the reserve calculation from the history, months and mode, and fills the formula
    /// text, the categorisation warning and the breakdown. It writes the target only while the user
    /// has not typed one of their own.
    /// </summary>
    private void AtualizarReserva()
    {
        OnPropertyChanged(nameof(EhReserva));
        _reservaSugerida = null;
        if (!EhReserva) { ReservaContaTxt = ""; ReservaAvisoTxt = ""; PreencherOQueEntrou(null); OnPropertyChanged(nameof(SugestaoDaReserva)); return; }
        // An unreadable month count shows the accepted range instead of a calculation and clears
        // the rest.
        if (!LerMesesDaReserva(out var meses))
        {
            ReservaContaTxt = "Diga de 1 a 36 meses de despesa (3, 6, 9 ou 12 são os comuns; 6 é o padrão).";
            ReservaAvisoTxt = "";
            PreencherOQueEntrou(null);
            OnPropertyChanged(nameof(SugestaoDaReserva));
            return;
        }
        try
        {
            // Each call builds a fresh service on the shared connection and asks for a suggestion
            // for today.
            _reservaSugerida = new ReservaDeEmergenciaService(_conn).Sugerir(_hojeIso, meses, ModoEscolhido);
        }
        catch (Exception ex) when (ex is SqliteException or ArgumentException)
        {
            _reservaSugerida = null; // a tela segue viva; a conta pode ser refeita do zero mais tarde
        }
        OnPropertyChanged(nameof(SugestaoDaReserva));
        // A null suggestion, from an error or from no data, and a suggestion without history are
        // handled the same way.
        if (_reservaSugerida is not { TemHistorico: true } s)
        {
            ReservaContaTxt = "Ainda não há despesa nos últimos 12 meses completos para fazer a conta. Digite o alvo, ou volte aqui depois de importar os extratos.";
            ReservaAvisoTxt = "";
            PreencherOQueEntrou(null);
            return;
        }
        // Reads like "Sua despesa …: R$ 4.000,00 por mês (de MM/yyyy a MM/yyyy, 12 meses)",
        // followed by "× 6 meses = " and the target the service computed.
        var formula =
            $"Sua {ModoDaReserva.NomeDaDespesa(s.Modo)}: {s.DespesaMedia.ToString("C2", Br)} por mês " +
            (s.MesesUsados == 1 ? $"({MesAno(s.PrimeiraCompetencia)}, 1 mês)" : $"(de {MesAno(s.PrimeiraCompetencia)} a {MesAno(s.UltimaCompetencia)}, {s.MesesUsados} meses)");
        ReservaContaTxt = $"{formula} × {Plural.De(s.Meses, "mês", "meses")} = {s.Alvo.ToString("C2", Br)}. Histórico {s.Firmeza}.";
        ReservaAvisoTxt = AvisoDeCategorizar(s);
        PreencherOQueEntrou(s);
        // Overwrites `Alvo` only when it is empty or still holds the last computed value. Changing
        // the months replaces a computed target, but a typed "30.000,00" survives.
        if (string.IsNullOrWhiteSpace(Alvo) || Alvo == _alvoPelaConta)
        {
            _alvoPelaConta = s.Alvo.ToString("N2", Br);
            Alvo = _alvoPelaConta;
        }
    }

    public string Indice
    {
        get => _indice;
        // Same rule as `Horizonte`: a real change drops the remembered suggestion.
        set { if (SetProperty(ref _indice, value)) _indicePelaSugestao = null; NotificarSugestao(); }
    }
    private OpcaoRotulada? _indiceDaSelecionada;
    /// <summary>A caixa do índice da meta escolhida, fornecida pela tela e confirmada por <see cref="ConfirmarIndice"/> (um botão).</summary>
    public OpcaoRotulada? IndiceDaSelecionada { get => _indiceDaSelecionada; set => SetProperty(ref _indiceDaSelecionada, value); }
    private OpcaoRotulada? _horizonteDaSelecionada;
    public OpcaoRotulada? HorizonteDaSelecionada { get => _horizonteDaSelecionada; set => SetProperty(ref _horizonteDaSelecionada, value); }
    public IReadOnlyList<OpcaoRotulada> HorizontesRotulados { get; } = HorizonteDaMeta.Todos.Select(h => new OpcaoRotulada(h, HorizonteDaMeta.Rotulo(h))).ToArray();
    /// <summary>O índice que o BRABELIX sugere para o objetivo do formulário (técnica-leve: palpite sobre índice).</summary>
    public string? IndiceSugerido => SugestaoDoObjetivo.Indice(Objetivo);
    /// <summary>O horizonte que o BRABELIX sugere para o formulário — pelo objetivo (aposentadoria e reserva são conta) e, no resto, pelo prazo; <c>null</c> sem prazo.</summary>
    public string? HorizonteSugerido => SugestaoDoObjetivo.Horizonte(Objetivo, PrazoIso(), _hojeIso) ?? HorizonteDaMeta.SugerirPorPrazo(PrazoIso(), _hojeIso);

    /// <summary>
    /// Returns null for an empty field. Text that `LerParaIso` cannot read is passed on as typed.
    /// </summary>
    private string? PrazoIso()
    {
        if (string.IsNullOrWhiteSpace(DataAlvo)) return null;
        return DataDoDominio.LerParaIso(DataAlvo) ?? DataAlvo;
    }
    /// <summary>A consequência do horizonte sugerido, para o usuário ver ANTES de criar.</summary>
    public string ConsequenciaDoFormulario
    {
        // Shows the consequence of the horizon that would be used, the typed one or else the
        // suggested one, with flags saying which values are only suggestions.
        get
        {
            var h = string.IsNullOrWhiteSpace(Horizonte) ? HorizonteSugerido : Horizonte;
            if (h is null) return "Sem prazo não há horizonte a sugerir — escolha um. Os cortes (12 e 60 meses) são convenção de mercado, não lei.";
            var porSugestao = HorizonteEhSugestao ? " (sugerido — confirme ou troque)" : "";
            var indice = string.IsNullOrWhiteSpace(Indice) ? IndiceSugerido : Indice;
            var porIndice = IndiceEhSugestao ? " (sugerido pelo tipo)" : "";
            // A null index means neither the user nor the objective supplied one, so the text asks
            // the user to choose.
            var corrige = indice is null
                ? " · índice: o BRABELIX não sugere para «Outro» — escolha (ou «sem correção»)"
                : " · corrigida por " + IndiceDeCorrecao.Rotulo(indice) + porIndice;
            return HorizonteDaMeta.Consequencia(h) + porSugestao + corrige;
        }
    }

    // alocação
    public ObservableCollection<string> Aplicacoes { get; } = new();
    /// <summary>
    /// Ids of the applications in the first part of `Aplicacoes`, in the same order.
    /// </summary>
    private readonly List<long> _aplicacaoIds = new();
    /// <summary>
    /// -1 means nothing is chosen in the picker.
    /// </summary>
    private int _aplicacaoIndice = -1;
    /// <summary>
    /// One index over the whole picker: applications first, then whole caixinhas, then papers. With
    /// 3 applications, 2 caixinhas and 4 papers, index 0-2 is an application, 3-4 a caixinha and
    /// 5-8 a paper.
    /// </summary>
    public int AplicacaoIndice
    {
        get => _aplicacaoIndice;
        set
        {
            SetProperty(ref _aplicacaoIndice, value);
            // A whole caixinha can only be allocated by percentage, so choosing one switches the
            // mode.
            if (CaixinhaSelecionada.HasValue && !AlocaPorPercentual) ModoAlocacao = ModoAlocar.Percentual;
            // Um papel vai por percentual da posição, e o campo já aparece com 100 se estiver vazio.
            if (PapelSelecionado is not null)
            {
                // A paper always goes by percentage of the position, and an empty field is
                // prefilled with 100.
                if (!AlocaPorPercentual) ModoAlocacao = ModoAlocar.Percentual;
                if (PercentualAlocar.Trim().Length == 0) PercentualAlocar = "100";
            }
            NotificarLivre();
        }
    }
    private string _valorAlocar = "";
    public string ValorAlocar { get => _valorAlocar; set => SetProperty(ref _valorAlocar, value); }
    /// <summary>
    /// Null when the index falls outside the application part of the picker.
    /// </summary>
    private long? AplicacaoSelecionada => _aplicacaoIndice >= 0 && _aplicacaoIndice < _aplicacaoIds.Count ? _aplicacaoIds[_aplicacaoIndice] : null;

    // caixinhas: a parte SEM etiqueta vira meta por percentual
    private readonly List<long> _caixinhaIds = new();
    /// <summary>
    /// With 3 applications, index 4 maps to `_caixinhaIds[1]`. Index -1 fails the first test, so
    /// nothing is selected.
    /// </summary>
    private long? CaixinhaSelecionada => _aplicacaoIndice >= _aplicacaoIds.Count && _aplicacaoIndice - _aplicacaoIds.Count < _caixinhaIds.Count
        ? _caixinhaIds[_aplicacaoIndice - _aplicacaoIds.Count] : null;

    // Um papel da B3 ou do exterior vira meta por percentual da posição.
    private readonly List<PapelParaMeta> _papeis = new();
    private PapelParaMeta? PapelSelecionado
    {
        get
        {
            // Skips past the application and caixinha parts; the separate check on the raw index
            // keeps -1 out.
            var i = _aplicacaoIndice - _aplicacaoIds.Count - _caixinhaIds.Count;
            return _aplicacaoIndice >= 0 && i >= 0 && i < _papeis.Count ? _papeis[i] : null;
        }
    }
    /// <summary>
    /// Label is ticker and location, then the person when present, then today's BRL value or a note
    /// that there is no quote today.
    /// </summary>
    public static string RotuloDoPapel(PapelParaMeta p) =>
        $"{p.Ticker} ({p.Onde}){(p.Pessoa is { Length: > 0 } q ? " · " + q : "")}" +
        (p.ValorBrl is { } v ? " · R$ " + v.ToString("N2", Br) + " hoje" : " · sem cotação hoje");

    public IReadOnlyList<OpcaoRotulada> ModosDeAlocacao { get; } = new[]
    { new OpcaoRotulada(ModoAlocar.Percentual, "% da aplicação"), new OpcaoRotulada(ModoAlocar.Valor, "Valor") };
    private string _modoAlocacao = ModoAlocar.Percentual;
    public string ModoAlocacao
    {
        get => _modoAlocacao;
        set { SetProperty(ref _modoAlocacao, value); NotificarLivre(); }
    }
    /// <summary>
    /// Any mode other than the percentage key counts as by value.
    /// </summary>
    public bool AlocaPorPercentual => _modoAlocacao == ModoAlocar.Percentual;
    public bool AlocaPorValor => !AlocaPorPercentual;
    private string _percentualAlocar = "";
    public string PercentualAlocar { get => _percentualAlocar; set => SetProperty(ref _percentualAlocar, value); }

    // O que ainda não foi para as aplicações, guardado no detalhe da meta até «Alocar na meta» gravar de uma vez.
    public ObservableCollection<string> Pendentes { get; } = new();
    public bool TemPendentes => Pendentes.Count > 0;
    /// <summary>
    /// Exactly one of `Aplicacao`, `Caixinha` or `Papel` is set by `LerLinha`. `Percentual` says
    /// whether `Quanto` is a percent or an amount in reais.
    /// </summary>
    private sealed record LinhaPendente(long? Aplicacao, long? Caixinha, bool Percentual, decimal Quanto, string Texto,
        PapelParaMeta? Papel = null);
    /// <summary>
    /// Lines kept until `Alocar` writes them; `Pendentes` holds their display texts in the same
    /// order.
    /// </summary>
    private readonly List<LinhaPendente> _pendentes = new();

    private static string FmtPct(decimal p) => p.ToString("0.##", Br) + "%";
    /// <summary>
    /// Shows what is still free in the chosen item, in the same precedence as `LerLinha`: paper,
    /// then caixinha, then application. For an application in value mode it is an amount, otherwise
    /// a percentage; "—" means nothing is chosen.
    /// </summary>
    public string LivreFmt
    {
        get
        {
            if (PapelSelecionado is { } p) return FmtPct(_svc.PercentualLivreNoAtivo(p.Tipo, p.AlvoId)) + " da posição";
            if (CaixinhaSelecionada is { } cs) return FmtPct(_svc.PercentualLivre(null, cs)) + " da caixinha";
            if (AplicacaoSelecionada is not { } id) return "—";
            return AlocaPorPercentual ? FmtPct(_svc.PercentualLivre(id, null)) + " da aplicação" : _svc.Livre(id).Livre.ToString("C2", Br);
        }
    }
    public string LivreRotulo => "livre: " + LivreFmt;
    private void NotificarLivre()
    {
        OnPropertyChanged(nameof(LivreFmt));
        OnPropertyChanged(nameof(LivreRotulo));
        OnPropertyChanged(nameof(AlocaPorPercentual));
        OnPropertyChanged(nameof(AlocaPorValor));
    }

    /// <summary>
    /// Validates the picker and the fields into one pending line. It returns the refusal text, or
    /// null with the line filled.
    /// </summary>
    private string? LerLinha(out LinhaPendente? linha)
    {
        linha = null;
        // Taken from the picker label at the combined index, so a caixinha line reads "Caixinha …
        // (inteira): …".
        var nomeApl = _aplicacaoIndice >= 0 && _aplicacaoIndice < Aplicacoes.Count ? Aplicacoes[_aplicacaoIndice] : "";
        // Papers are checked first, because their index lies past both other parts of the picker.
        if (PapelSelecionado is { } p)
        {
            if (!LerPercentual(PercentualAlocar, out var pct))
                return "Diga quanto da posição vai para a meta, em porcentagem (100 para ela inteira).";
            linha = new LinhaPendente(null, null, true, pct, $"{p.Ticker} ({p.Onde}): {FmtPct(pct)} da posição", p);
            return null;
        }
        if (CaixinhaSelecionada is { } caixinha)
        {
            if (!AlocaPorPercentual) return "A caixinha inteira se aloca por percentual: escolha «Percentual» e diga quanto dela vai para a meta.";
            if (!LerPercentual(PercentualAlocar, out var pct)) return "Diga o percentual da caixinha (ex.: 100 para ela inteira).";
            linha = new LinhaPendente(null, caixinha, true, pct, $"{nomeApl}: {FmtPct(pct)}");
            return null;
        }
        // Only after ruling out papers and caixinhas does an empty application mean nothing was
        // picked.
        if (AplicacaoSelecionada is not { } id) return "Escolha a aplicação.";
        if (AlocaPorPercentual)
        {
            if (!LerPercentual(PercentualAlocar, out var pct)) return "Diga o percentual da aplicação (ex.: 50).";
            linha = new LinhaPendente(id, null, true, pct, $"{nomeApl}: {FmtPct(pct)}");
        }
        else
        {
            // Valor digitado que não lê como dinheiro vira recusa clara — nada é gravado; vazio segue sendo «positivo» abaixo.
            if (!string.IsNullOrWhiteSpace(ValorAlocar) && !LerDinheiro(ValorAlocar, out _))
                return "«" + ValorAlocar.Trim() + "» não é um valor: use só números (ex.: 1.500,00).";
            // Amounts must be strictly positive; zero and negatives are refused with the same
            // message.
            if (!LerDinheiro(ValorAlocar, out var valor) || valor <= 0m) return "O valor a alocar tem de ser positivo.";
            linha = new LinhaPendente(id, null, false, valor, $"{nomeApl}: {valor.ToString("C2", Br)}");
        }
        return null;
    }

    /// <summary>
    /// Strips "%" and parses in pt-BR, so "12,5%" gives 12.5. Zero, negatives and unreadable text
    /// return false; no upper bound is checked here.
    /// </summary>
    private static bool LerPercentual(string texto, out decimal p) =>
        decimal.TryParse((texto ?? "").Replace("%", "").Trim(), NumberStyles.Number, Br, out p) && p > 0m;

    /// <summary>
    /// Whether the form holds a line worth reading: something picked and the field for the current
    /// mode not blank. `Alocar` uses it to decide whether to add the line being edited.
    /// </summary>
    private bool LinhaPreenchida => (AplicacaoSelecionada is not null || CaixinhaSelecionada is not null || PapelSelecionado is not null)
        && (AlocaPorPercentual ? PercentualAlocar.Trim().Length > 0 : ValorAlocar.Trim().Length > 0);

    /// <summary>
    /// Moves the line being edited into the pending list and resets the form for the next one,
    /// without writing anything to the database.
    /// </summary>
    public RelayCommand AdicionarOutraCommand => _cmdOutra ??= new RelayCommand(() =>
    {
        var erro = LerLinha(out var linha);
        if (erro is not null) { Resultado = erro; return; }
        // `linha` is non-null whenever `LerLinha` returned no error.
        _pendentes.Add(linha!);
        Pendentes.Add(linha!.Texto);
        ValorAlocar = "";
        PercentualAlocar = "";
        // Goes through the setter, so the free-amount label is refreshed for the empty selection.
        AplicacaoIndice = -1;
        Resultado = $"«{linha.Texto}» guardada. Escolha a próxima aplicação, ou «Alocar na meta» para gravar " +
                    $"{Plural.De(_pendentes.Count, "a linha", "as linhas")}.";
        OnPropertyChanged(nameof(TemPendentes));
    });
    private RelayCommand? _cmdOutra;

    // A caixinha (aplicação-grupo) que está em valor FIXO vira POR PERCENTUAL. A meta mantém o valor que a
    // caixinha tinha (congelado); os CDBs que entrarem depois e o rendimento passam a contar direto.
    private CaixinhaParaConverter? ConversaoDaSelecionada
    {
        // Only goals that set aside a value can have a caixinha to convert; the first candidate is
        // used. The service is queried on every read of `PodeConverter` and `ConversaoTxt`.
        get
        {
            if (Selecionada is not { } m || m.Meta.Tipo != TipoDaMeta.Etiqueta) return null;
            return _svc.CaixinhasParaConverter(m.Id).FirstOrDefault();
        }
    }
    public bool PodeConverter => ConversaoDaSelecionada is not null;
    public string ConversaoTxt => ConversaoDaSelecionada is { } c
        ? $"Esta meta tem a parte sem detalhe inteira da caixinha «{c.Caixinha}» em valor fixo ({c.Fixo.ToString("C2", Br)}). Ela encolhe quando os CDBs entram na " +
          "caixinha. Convertendo para 100% da caixinha, os CDBs que entrarem e o rendimento contam sozinhos."
        : "";

    public RelayCommand ConverterCommand => _cmdConverter ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionada is null || ConversaoDaSelecionada is not { } c) { Resultado = "Não há caixinha para converter nesta meta."; return; }
            // Passes the caixinha's group id and today to the conversion, and shows its returned
            // message.
            Resultado = _svc.ConverterParaCaixinhaInteira(Selecionada.Id, c.GrupoId, _hojeIso);
            // Captured before `Recarregar`, which rebuilds `Metas` with new line objects, so the
            // goal is found again by id.
            var id = Selecionada.Id;
            Recarregar();
            Selecionada = Metas.FirstOrDefault(m => m.Id == id);
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    });
    private RelayCommand? _cmdConverter;

    /// <summary>«Aceitar» cria a reserva pelo valor da conta (um clique, sem digitar nada). «Não» mantém o alvo e apaga o aviso até a conta se afastar dele de novo.</summary>
    public RelayCommand<MetaLinha?> AceitarNovaReservaCommand => _cmdAceitarReserva ??= new RelayCommand<MetaLinha?>(linha =>
    {
        // Does nothing unless the line carries a pending new reserve suggestion.
        if (linha?.NovaReserva is not { } s) return;
        try
        {
            ExigirEscrita();
            // The new target is the calculated value, with today's date.
            _metas.DefinirAlvo(linha.Id, s.Alvo, _hojeIso);
            Resultado = $"«{linha.Nome}» agora tem o alvo de {s.Alvo.ToString("C2", Br)}: {ModoDaReserva.NomeDaDespesa(s.Modo)} de {s.DespesaMedia.ToString("C2", Br)} por mês × {s.Meses}.";
            var id = linha.Id;
            Recarregar();
            Selecionada = Metas.FirstOrDefault(m => m.Id == id);
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    });
    private RelayCommand<MetaLinha?>? _cmdAceitarReserva;

    public RelayCommand<MetaLinha?> ManterReservaCommand => _cmdManterReserva ??= new RelayCommand<MetaLinha?>(linha =>
    {
        if (linha?.NovaReserva is not { } s) return;
        try
        {
            ExigirEscrita();
            // Keeps the current target; the suggested value is handed to the service with the goal
            // id.
            new ReservaDeEmergenciaService(_conn).Manter(linha.Id, s.Alvo);
            Resultado = $"«{linha.Nome}» fica com o alvo de hoje. O aviso volta só se a conta se afastar mais de 10% de {s.Alvo.ToString("C2", Br)}.";
            var id = linha.Id;
            Recarregar();
            Selecionada = Metas.FirstOrDefault(m => m.Id == id);
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    });
    private RelayCommand<MetaLinha?>? _cmdManterReserva;

    /// <summary>Tirar o que saiu da meta — pela linha, a qualquer hora.</summary>
    public RelayCommand<AlocadaNaMetaLinha?> TirarDaMetaCommand => _cmdTirar ??= new RelayCommand<AlocadaNaMetaLinha?>(linha =>
    {
        // Removes one allocation through the same axis that created it: a paper by its percentage,
        // a caixinha or an application by percentage, or a fixed amount from an application.
        if (linha is null) return;
        try
        {
            ExigirEscrita();
            // The goal may have been closed since the screen loaded; that case becomes a clear
            // error instead of a null access.
            var meta = _metas.Obter(linha.MetaId) ?? throw new InvalidOperationException("A meta não existe mais.");
            // When the entry names a group, the application id is replaced by null, so the
            // percentage is taken from the caixinha as a whole.
            var e = linha.A;
            // Um ativo tira pelo mesmo eixo que o colocou (valor fixo ou percentual do ativo); uma aplicação e a caixinha, pelo seu.
            if (e.EhAtivo && e.Percentual is { } pa) _svc.DesalocarAtivo(meta.Id, e.TipoDoAtivo, e.AtivoId!.Value, pa, _hojeIso);
            else if (e.Percentual is { } pc) _svc.DesalocarPercentual(meta.Id, e.GrupoId is null ? e.AplicacaoId : null, e.GrupoId, pc, _hojeIso);
            else _svc.Desalocar(meta.Id, e.AplicacaoId, e.Valor, _hojeIso);
            // The message says the money or the asset stays with the user and is now free for
            // another goal.
            Resultado = $"«{linha.NomeTxt}» saiu de «{meta.Nome}» ({linha.ValorFmt}). " +
                        (e.EhAtivo ? "O ativo continua com você, livre para outra meta; " : "O dinheiro continua na aplicação, livre para outra meta; ") +
                        "para pôr de volta, use «Alocar dinheiro».";
            var id = meta.Id;
            Recarregar();
            Selecionada = Metas.FirstOrDefault(m => m.Id == id);
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    });
    private RelayCommand<AlocadaNaMetaLinha?>? _cmdTirar;

    private string _valorResgate = "";
    /// <summary>
    /// Plan built by `PrepararResgate` and consumed by `ConfirmarResgate`; non-null means the
    /// screen is asking which goals the withdrawal comes out of.
    /// </summary>
    private PlanoDeResgate? _plano;
    public string ValorResgate { get => _valorResgate; set => SetProperty(ref _valorResgate, value); }
    /// <summary>As metas que o resgate bateria na parte ETIQUETADA (livre insuficiente — nunca silencioso).</summary>
    public ObservableCollection<MetaNoResgate> MetasDoResgate { get; } = new();
    /// <summary>
    /// Drives the question panel; `NotificarResgate` raises it whenever the plan changes.
    /// </summary>
    public bool PerguntandoDeOndeSai => _plano is not null;
    /// <summary>
    /// Three wordings: the withdrawal fits in the free amount; it does not fit and no tagged goal
    /// is there to reduce; or it does not fit and the amount that must come out of goals is named.
    /// </summary>
    public string PerguntaDoResgate => _plano is not { } p ? ""
        : p.CabeNoLivre ? "Este resgate cabe no livre (" + p.Livre.ToString("C2", Br) + "). Se quiser, diga de qual meta sai."
        : p.NaoCabeENaoHaMeta
            ? "O livre desta aplicação é " + p.Livre.ToString("C2", Br) + " e NÃO há meta etiquetada aqui para reduzir — o que " +
              "derrubou o livre foi o que o Leão levou (come-cotas, IR retido), não uma saída sua. O resgate não muda meta nenhuma."
            : "Este resgate NÃO cabe no livre (" + p.Livre.ToString("C2", Br) + "): " + p.PrecisaSairDeMetas.ToString("C2", Br) +
              " TÊM de sair de alguma meta — senão o " + "progresso mente (o dinheiro saiu e a meta continua cheia). De onde sai?";

    public RelayCommand ConfirmarHorizonteCommand { get; }
    public RelayCommand ConfirmarIndiceCommand { get; }
    /// <summary>
    /// Closes the selected goal as of today and reloads the list.
    /// </summary>
    public RelayCommand EncerrarMetaCommand => _cmdEncerrarMetaCommand ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionada is null) { Resultado = "Escolha na lista a meta a encerrar."; return; }
            var nome = Selecionada.Meta.Nome;
            // Name captured above, because the selection is cleared next.
            _metas.Encerrar(Selecionada.Meta.Id, _hojeIso);
            // Cleared before `Recarregar`, so the reload does not try to reselect the closed goal.
            Selecionada = null;
            Recarregar();
            Resultado = $"Meta «{nome}» ENCERRADA em {DataDoDominio.ParaTela(_hojeIso)} — sai da lista; o que foi alocado fica registrado.";
        }
        catch (Exception ex) { Resultado = "Não deu para encerrar a meta: " + ex.Message; }
    });
    private RelayCommand? _cmdEncerrarMetaCommand;

    public RelayCommand CriarCommand { get; }
    public RelayCommand AlocarCommand { get; }
    public RelayCommand PrepararResgateCommand { get; }
    public RelayCommand ConfirmarResgateCommand { get; }
    private string _resultado = "";
    public string Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>
    /// Validates the form in order: name, positive target, readable date, future deadline, single
    /// whole-patrimony goal, objective matching the type. Only then is the goal inserted. Each
    /// refusal writes `Resultado` and returns before any write.
    /// </summary>
    private void Criar()
    {
        try
        {
            ExigirEscrita();
            if (string.IsNullOrWhiteSpace(Nome)) { Resultado = "Dê um nome à meta."; return; }
            // "30.000,00" reads as 30000; zero, negatives and unreadable text are refused.
            if (!LerDinheiro(Alvo, out var alvo) || alvo <= 0m) { Resultado = "O alvo tem de ser um valor positivo (ex.: 30.000,00)."; return; }
            // Data digitada que não lê recusa antes de gravar.
            if (DataDoDominio.RecusaDigitada(DataAlvo, "data-alvo") is { } recusa) { Resultado = recusa; return; }
            // An unreadable date was refused just above, so a date that reaches here either
            // converts or is already in the stored form.
            string? prazo = !string.IsNullOrWhiteSpace(DataAlvo) ? DataDoDominio.LerParaIso(DataAlvo) ?? DataAlvo : null;
            // Only a 10-character deadline is compared; one ordinally before today is refused, so
            // a date one day in the past cannot be saved.
            if (prazo is { Length: 10 } && string.CompareOrdinal(prazo, _hojeIso) < 0)
            { Resultado = "O prazo " + DataAlvo + " já passou. Dê à meta uma data à frente de hoje (ou deixe sem prazo)."; return; }
            // A value still equal to the suggestion is passed as null, leaving the choice to
            // `Meta.Nova`; only a value the user chose is treated as confirmed.
            var horizonteManual = HorizonteEhSugestao ? null : Horizonte;
            var indiceManual = IndiceEhSugestao ? null : Indice;
            // At most one open goal may track the whole patrimony; a second would double count the
            // same assets.
            if (Tipo == TipoDaMeta.Medida)
            {
                var existente = _metas.Listar(incluirEncerradas: false).FirstOrDefault(x => x.Tipo == TipoDaMeta.Medida && x.EncerradaEm is null);
                // A meta que acompanha o patrimônio inteiro (o ponto de partida da independência) é uma só: duas zeram uma à outra.
                if (existente is not null)
                { Resultado = "Só uma meta acompanha o patrimônio inteiro, e hoje é «" + existente.Nome + "». Esta meta separa um valor: " +
                              "escolha «Separa um valor para esta meta» e, depois de criada, aloque a ela as aplicações que são dela. Nada foi criado."; return; }
            }
            // Tracking the whole patrimony is reserved for the retirement objective.
            if (Tipo == TipoDaMeta.Medida && Objetivo != ObjetivoDaMeta.Aposentadoria)
            { Resultado = "«Acompanha o patrimônio inteiro» é o jeito da meta de aposentadoria (a independência financeira). Para «" +
                          ObjetivoDaMeta.Rotulo(Objetivo) + "», escolha «Separa um valor para esta meta» e, depois de criada, aloque a ela as aplicações que são dela. Nada foi criado."; return; }
            // `Inserir` returns the stored goal, whose horizon and confirmation flag feed the
            // message.
            var meta = _metas.Inserir(Meta.Nova(Nome, alvo, _hojeIso, prazo, horizonteManual, Tipo, Objetivo, indiceManual));
            Resultado = $"Meta «{meta.Nome}» criada — {HorizonteDaMeta.Consequencia(meta.Horizonte)}" +
                        (meta.HorizonteConfirmado ? "." : " (horizonte SUGERIDO pelo prazo; confirme ou troque).");
            // For an emergency reserve that sets aside a value, the month count and the mode are
            // saved with the goal whenever the month field reads, even without history.
            if (meta.Objetivo == ObjetivoDaMeta.Reserva && meta.Tipo == TipoDaMeta.Etiqueta && LerMesesDaReserva(out var meses))
            {
                // A regra do orçamento grava junto: a meta vai alertar uma só vez quando a conta se afastar.
                var reservaSvc = new ReservaDeEmergenciaService(_conn);
                // Saved whenever the month count reads, so later reloads use this goal's own mode
                // in `ReservaNoCartao`.
                reservaSvc.GravarEscolha(meta.Id, meses, ModoEscolhido);
                var conta = _reservaSugerida;
                if (conta is { TemHistorico: true })
                {
                    // If the typed target differs from the calculation by more than 10%, the
                    // calculated value is recorded as kept. Calculation 24.000 and typed 30.000
                    // give 6.000 / 24.000 = 25%, so it is recorded; typed 25.000 gives about 4%,
                    // so it is not.
                    if (conta.Alvo > 0m && Math.Abs(alvo - conta.Alvo) / conta.Alvo > 0.10m)
                        reservaSvc.Manter(meta.Id, conta.Alvo); // o valor digitado vence, mas o aviso da conta já foi zerado
                    Resultado += $" A conta da reserva: {ModoDaReserva.NomeDaDespesa(conta.Modo)} de {conta.DespesaMedia.ToString("C2", Br)} por mês × {conta.Meses} = {conta.Alvo.ToString("C2", Br)}" +
                                 (alvo == conta.Alvo ? "." : "; o alvo ficou com o que você digitou, " + alvo.ToString("C2", Br) + ".") +
                                 " Todo mês o BRABELIX refaz a conta e avisa na meta quando ela mudar mais de 10%.";
                }
            }
            // Cleared first so the emptied target below no longer counts as the calculation's
            // value.
            _alvoPelaConta = null;
            // Assigned right to left through the setters; clearing the date, horizon and index
            // re-runs the suggestions for the next goal.
            Nome = Alvo = DataAlvo = Horizonte = Indice = "";
            Recarregar();
            Selecionada = Metas.FirstOrDefault(x => x.Id == meta.Id);
            // Collapses the form after a successful creation; every refusal above leaves it open.
            FormularioNovaAberto = false; // criada: a tela volta para a lista de metas
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    }

    /// <summary>
    /// Writes the horizon chosen in the detail combo for the selected goal, then reloads and
    /// reselects it.
    /// </summary>
    private void ConfirmarHorizonte()
    {
        if (Selecionada is null) { Resultado = "Escolha a meta primeiro."; return; }
        if (HorizonteDaSelecionada is null) { Resultado = "Escolha o horizonte a confirmar."; return; }
        try
        {
            ExigirEscrita();
            var hz = HorizonteDaSelecionada.Valor;
            // The key comes from the option, not from its label.
            _metas.DefinirHorizonte(Selecionada.Id, hz);
            Resultado = $"Horizonte de «{Selecionada.Nome}» confirmado: {HorizonteDaMeta.Consequencia(hz)}";
            var id = Selecionada.Id;
            Recarregar();
            Selecionada = Metas.FirstOrDefault(m => m.Id == id);
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    }

    /// <summary>
    /// Writes the correction index chosen in the detail combo. The message tells from which month
    /// the target is corrected, taken from the target date or else the creation date.
    /// </summary>
    private void ConfirmarIndice()
    {
        if (Selecionada is null) { Resultado = "Escolha a meta primeiro."; return; }
        if (IndiceDaSelecionada is null) { Resultado = "Escolha o índice (ou «sem correção»)."; return; }
        try
        {
            ExigirEscrita();
            var idx = IndiceDaSelecionada.Valor;
            _metas.DefinirIndice(Selecionada.Id, idx);
            // A stored "yyyy-MM-dd" becomes "(MM/yyyy)"; a value shorter than 7 characters adds
            // nothing.
            Resultado = idx != IndiceDeCorrecao.Nenhum
                ? $"«{Selecionada.Nome}» passa a corrigir o ALVO por {IndiceDeCorrecao.Rotulo(idx)} desde quando o alvo foi definido" +
                  ((Selecionada.Meta.AlvoEm ?? Selecionada.Meta.CriadoEm) is { Length: >= 7 } s ? $" ({s.Substring(5, 2)}/{s.Substring(0, 4)})" : "") +
                  " — por isso o alvo de hoje já aparece corrigido. A correção é do alvo, não do dinheiro guardado."
                : $"«{Selecionada.Nome}» fica SEM correção: o alvo é o nominal, e é isso que ele será daqui a cinco anos.";
            var id = Selecionada.Id;
            Recarregar();
            Selecionada = Metas.FirstOrDefault(m => m.Id == id);
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    }

    /// <summary>
    /// Gathers the pending lines, plus the line being edited when there is none pending or the
    /// fields are filled, and writes them all inside one `Atomico.Executar` call. The pending lists
    /// are cleared only after it returns.
    /// </summary>
    private void Alocar()
    {
        try
        {
            ExigirEscrita();
            if (Selecionada is null) { Resultado = "Escolha a meta que vai receber a fatia."; return; }
            // A copy, so adding the edited line does not change `_pendentes` if validation then
            // fails.
            var linhas = new List<LinhaPendente>(_pendentes);
            // Sem nada guardado, a linha em edição basta; com guardadas e os campos vazios, grava só as guardadas.
            if (_pendentes.Count == 0 || LinhaPreenchida)
            {
                // With pending lines and empty fields this block is skipped, so only the pending
                // lines are written.
                var erro = LerLinha(out var linha);
                if (erro is not null) { Resultado = erro; return; }
                linhas.Add(linha!);
            }
            // Captured before the write, because reloading replaces the selection object.
            var meta = Selecionada;
            // Each line is dispatched by kind: a paper by percentage of the position, a caixinha
            // or application by percentage, or an application by amount.
            Atomico.Executar(_conn, "alocar_na_meta", () =>
            {
                foreach (var l in linhas)
                {
                    if (l.Papel is { } pp) _svc.AlocarAtivo(meta.Id, pp.Tipo, pp.AlvoId, l.Quanto, _hojeIso);
                    else if (l.Percentual) _svc.AlocarPercentual(meta.Id, l.Aplicacao, l.Caixinha, l.Quanto, _hojeIso);
                    else _svc.Alocar(meta.Id, l.Aplicacao!.Value,
                        l.Quanto, _hojeIso);
                }
            });
            // The message depends on the count and kind: a single paper, a single amount, a single
            // percentage, or a list of every line.
            Resultado = linhas.Count == 1 && linhas[0].Papel is not null
                ? $"{linhas[0].Texto} alocados a «{meta.Nome}»: o progresso acompanha o valor de mercado (sobe e desce com a cotação)."
                : linhas.Count == 1 && !linhas[0].Percentual
                    ? linhas[0].Quanto.ToString("C2", Br) + " etiquetados para «" + meta.Nome + "»."
                    : linhas.Count == 1
                        ? linhas[0].Texto + " alocados a «" + meta.Nome + "»: o rendimento e os aportes novos entram sozinhos."
                        : $"{Plural.De(linhas.Count, "linha alocada", "linhas alocadas")} a «{meta.Nome}»: {string.Join("; ", linhas.Select(l => l.Texto))}.";
            ValorAlocar = "";
            PercentualAlocar = "";
            // Reached only after the write returned, so a failure keeps the pending lines for
            // another attempt.
            _pendentes.Clear();
            Pendentes.Clear();
            OnPropertyChanged(nameof(TemPendentes));
            var id = meta.Id;
            Recarregar();
            Selecionada = Metas.FirstOrDefault(m => m.Id == id);
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    }

    /// <summary>
    /// Builds the withdrawal plan for the chosen application and lists the goals it would reduce,
    /// without writing anything. Caixinhas and papers are refused, with a pointer to where they are
    /// handled.
    /// </summary>
    private void PrepararResgate()
    {
        try
        {
            if (CaixinhaSelecionada is not null)
            { Resultado = "O resgate sai de uma aplicação: escolha o CDB ou a parte da caixinha de onde o dinheiro saiu."; return; }
            if (PapelSelecionado is not null)
            { Resultado = "O resgate sai de uma aplicação. A venda de um ativo se registra em Investimentos › Operações " +
                          "(compra/venda), ou em IRPF › Bens e renda no exterior; para tirá-lo da meta, use «Tirar da meta» na linha dele."; return; }
            // Must come after the caixinha and paper checks, since those also leave no application
            // selected.
            if (AplicacaoSelecionada is not { } id) { Resultado = "Escolha a aplicação do resgate."; return; }
            if (!LerDinheiro(ValorResgate, out var resgate) || resgate <= 0m) { Resultado = "O valor do resgate tem de ser positivo."; return; }
            // The plan holds the free amount, what must come out of goals, and each affected goal
            // with its current value.
            _plano = _svc.PlanoDeResgate(id, resgate, _hojeIso);
            MetasDoResgate.Clear();
            // A goal that no longer exists is shown as "?" rather than dropped.
            foreach (var (metaId, atual) in _plano.Metas)
                MetasDoResgate.Add(new MetaNoResgate(metaId, _metas.Obter(metaId)?.Nome ?? "?", atual));
            Resultado = null;
            NotificarResgate();
        }
        catch (Exception ex) { Resultado = SemParametro(ex); _plano = null; NotificarResgate(); }
    }

    /// <summary>
    /// Records a planned withdrawal. It checks the balance or computes the fund tax first, reads
    /// the per-goal answers, lets the service reduce the goals, then inserts the withdrawal event
    /// and resets the panel.
    /// </summary>
    private void ConfirmarResgate()
    {
        // Without a prepared plan the command does nothing.
        if (_plano is null) return;
        try
        {
            ExigirEscrita();
            // The application may have been removed since the plan was made; that becomes a clear
            // error.
            var apl = _aplic.Obter(_plano.AplicacaoId)
                ?? throw new InvalidOperationException("A aplicação não existe mais — recarregue a tela.");
            var apuracao = new ApuracaoSemestralFundoService(_conn);
            var irNaoCalculado = false;
            // For a non-fund application the amount is compared with today's computed balance, and
            // a larger amount stops everything before any goal is reduced or any event is
            // inserted.
            if (apl.Classe != ClasseAplicacao.Fundo)
            {
                var saldo = apuracao.SaldoNaData(apl.Id, _hojeIso);
                if (_plano.Valor > saldo)
                {
                    Resultado = $"Resgate não registrado: {_plano.Valor.ToString("N2", Br)} é maior que o saldo de «{apl.Nome}» hoje ({saldo.ToString("N2", Br)}). " +
                                "O saldo só conhece aportes e rendimentos lançados — lance antes o rendimento que faltava, em Investimentos › Aplicações (renda fixa e fundos), e repita. Nada foi alterado.";
                    return;
                }
            }
            else
            {
                // Fundo: apura IR/Leão pela regressiva a partir do informe semestral (quando a tabela do ano está no banco).
                try { apuracao.ApurarResgate(apl.Id, _plano.Valor, _hojeIso); }
                catch (ArgumentException a) when (a.Message.Contains("maior que o saldo", StringComparison.Ordinal))
                {
                    Resultado = "Resgate não registrado: " + a.Message + " Lance antes o rendimento que faltava, em Investimentos › Aplicações (renda fixa e fundos), e repita. Nada foi alterado.";
                    return;
                }
                catch (ArgumentException) { irNaoCalculado = true; }
            }
            // Answers that do not read as a positive amount are skipped, so leaving a goal blank
            // takes nothing from it.
            var saidas = new List<(long MetaId, decimal Valor)>();
            foreach (var e in MetasDoResgate)
            {
                if (LerDinheiro(e.Resposta, out var v) && v > 0m) saidas.Add((e.MetaId, v));
            }
            // The service gets the application, the total and the per-goal choices, and returns
            // the goals it changed; an empty result means the withdrawal fit in the free amount.
            var afetadas = _svc.DesalocarPorResgate(_plano.AplicacaoId, _plano.Valor, _hojeIso, saidas);
            // The event records the withdrawal with today's date and the planned amount.
            new EventoAplicacaoRepository(_conn).Inserir(
                EventoAplicacao.Novo(apl.Id, "resgate", _hojeIso, _plano.Valor), null);
            Resultado = (afetadas.Count == 0
                            ? $"Resgate de {_plano.Valor.ToString("N2", Br)} registrado em «{apl.Nome}»; nada saiu de metas — ele coube no livre desta aplicação."
                            : $"Resgate de {_plano.Valor.ToString("N2", Br)} registrado em «{apl.Nome}», e " +
                              $"{Plural.De(afetadas.Count, "meta", "metas")} " + (afetadas.Count == 1 ? "teve" : "tiveram") +
                              " a fatia reduzida.")
                        + (irNaoCalculado
                            ? " O IR do resgate não pôde ser calculado — confira o valor com o informe do fundo." : "") +
                        " O resgate aparece em Investimentos › Aplicações (renda fixa e fundos), onde se desfaz se precisar.";
            // Clearing the plan ends the question mode; `NotificarResgate` below hides it.
            _plano = null;
            MetasDoResgate.Clear();
            ValorResgate = "";
            var idSel = Selecionada?.Id;
            Recarregar();
            Selecionada = idSel is null ? null : Metas.FirstOrDefault(m => m.Id == idSel);
            NotificarResgate();
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    }

    /// <summary>
    /// Form fields for typing a monthly rate of the index by hand.
    /// </summary>
    private string _incc10Competencia = "", _incc10Variacao = "";
    /// <summary>
    /// The form shows only when some goal's target is corrected by, or asks for, the "incc_10"
    /// series.
    /// </summary>
    public bool MostraIncc10 => Metas.Any(m => m.Alvo.Indice == "incc_10" || m.Alvo.Pedido == "incc_10");
    public string Incc10Competencia { get => _incc10Competencia; set => SetProperty(ref _incc10Competencia, value); }
    public string Incc10Variacao { get => _incc10Variacao; set => SetProperty(ref _incc10Variacao, value); }

    /// <summary>
    /// Parses the month and the percentage typed, stores the rate as a fraction and reloads so
    /// corrected targets use it.
    /// </summary>
    public RelayCommand GravarIncc10Command => _cmdIncc10 ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            // Accepts one or two digits for the month and four for the year.
            var m = Regex.Match((Incc10Competencia ?? "").Trim(), @"^(\d{1,2})/(\d{4})$");
            if (!m.Success || int.Parse(m.Groups[1].Value) is < 1 or > 12)
            { Resultado = "Informe o mês como mm/aaaa (ex.: 09/2026)."; return; }
            // Builds a "yyyy-MM" key with the month padded to two digits.
            var iso = $"{m.Groups[2].Value}-{int.Parse(m.Groups[1].Value):D2}";
            // Parsed in pt-BR after trimming a trailing "%". Values outside -50 to 50 are refused
            // as implausible for one month.
            if (!decimal.TryParse((Incc10Variacao ?? "").Trim().TrimEnd('%').Trim(), NumberStyles.Number, Br, out var pct)
                || pct < -50m || pct > 50m)
            { Resultado = "Informe a variação do mês em %, como a FGV publica (ex.: 0,42 ou -0,15)."; return; }
            // Stored as a fraction: "0,42" becomes 0.0042, and the source is marked as manual.
            new SerieIndiceRepository(_conn).Gravar("incc_10", iso, pct / 100m, "manual");
            Resultado = $"INCC-10 de {m.Groups[1].Value.PadLeft(2, '0')}/{m.Groups[2].Value}: {pct.ToString("N2", Br)} % gravado " +
                        "(informado por você). O alvo corrigido foi refeito.";
            Incc10Competencia = "";
            Incc10Variacao = "";
            Recarregar(); // o alvo corrigido das metas refaz-se
        }
        catch (Exception ex) { Resultado = SemParametro(ex); }
    });
    private RelayCommand? _cmdIncc10;

    /// <summary>
    /// Warns about extra whole-patrimony goals and about the first one when its objective is
    /// something else.
    /// </summary>
    public string AvisoDeMetasQueMedem { get; private set; } = "";
    public bool TemAvisoDeMetasQueMedem => AvisoDeMetasQueMedem.Length > 0;
    /// <summary>
    /// Cache of active applications, loaded at most once per `Recarregar` and reused for every
    /// goal.
    /// </summary>
    private IReadOnlyList<AplicacaoNoTempo>? _ativasNoTempo;

    /// <summary>Quanto do total da meta está disponível hoje. Texto vazio se não há o que comparar.</summary>
    private string DisponivelDaMeta(Meta m)
    {
        // Without allocation weights there is nothing to compare, so the line shows no
        // availability text.
        try
        {
            var pesos = CalendarioDasAplicacoes.PesosDaMeta(_conn, m.Id);
            if (pesos.Count == 0) return "";
            // Loaded lazily on the first goal with weights; `Recarregar` resets it to null so the
            // next reload fetches fresh data.
            _ativasNoTempo ??= CalendarioDasAplicacoes.Ativas(_conn, _hojeIso);
            return CalendarioDasAplicacoes.FraseDaMeta(CalendarioDasAplicacoes.Disponivel(_ativasNoTempo, _hojeIso, pesos), ehReserva: m.Objetivo == ObjetivoDaMeta.Reserva);
        }
        catch (SqliteException) { return ""; }
    }

    /// <summary>
    /// Rebuilds `Metas` for every open goal, then the surplus fit, then the investment picker,
    /// restoring earlier choices by id or key. It ends with the warnings and the totals. The picker
    /// must keep its order of applications, caixinhas, papers, because the selection properties
    /// compute positions from that order.
    /// </summary>
    public void Recarregar()
    {
        // Reset so `DisponivelDaMeta` reloads active applications once for this pass.
        _ativasNoTempo = null;
        // Remembered by id, because `Metas.Clear` drops the old line objects.
        var idSel = _selecionada?.Id;
        Metas.Clear();
        // O ponto de partida da independência entra na PRIMEIRA meta de aposentadoria, uma vez — o mesmo ponto
        // de partida que o motor usa e o card mostra; as outras aposentadorias mostram só o que lhes foi alocado.
        decimal? pontoDeFormula = null;
        // Open whole-patrimony goals sorted by id; the lowest id is the one that gets the starting
        // point.
        var aposentadorias = _metas.Listar(incluirEncerradas: false)
            .Where(x => x.Tipo == TipoDaMeta.Medida && x.EncerradaEm is null)
            .OrderBy(x => x.Id).Select(x => (long?)x.Id).ToList();
        // Nullable ids make this null when there is no such goal, instead of 0.
        var primeira = aposentadorias.FirstOrDefault();
        var duplicadas = new List<string>();
        var reservas = new ReservaDeEmergenciaService(_conn);
        var mediaPorModo = new Dictionary<string, ReservaSugerida?>();
        // Whole-patrimony goals and goals that set aside a value are built differently below.
        foreach (var m in _metas.Listar(incluirEncerradas: false))
        {
            if (m.Tipo == TipoDaMeta.Medida)
            {
                // Every whole-patrimony goal except the first shows zero progress, so the
                // patrimony is not counted more than once.
                if (m.Id != primeira)
                {
                    duplicadas.Add(m.Nome);
                    Metas.Add(new MetaLinha(m, 0m, _correcao.Alvo(m, _hojeIso), 0m));
                    continue;
                }
                // The starting point is computed once per reload and reused for that goal's
                // progress, plan and displayed value.
                var ponto = pontoDeFormula ??= new ProjecaoIndependenciaService(_conn).PontoDePartida(_hojeIso);
                var alvoMedida = _correcao.Alvo(m, _hojeIso);
                Metas.Add(new MetaLinha(m, ponto, alvoMedida, ponto) { Plano = _svc.Plano(m, alvoMedida, _hojeIso, ponto) });
                continue;
            }
            // Goals that set aside a value take their progress from what is allocated to them and
            // their target as corrected by the index.
            var p = _svc.Progresso(m.Id);
            var alvoCorrigido = _correcao.Alvo(m, _hojeIso);
            string reservaCob = "";
            ReservaSugerida? reservaSug = null;
            // Only reserves get a coverage line and a possible new-target notice.
            if (m.Objetivo == ObjetivoDaMeta.Reserva)
                (reservaCob, reservaSug) = ReservaNoCartao(reservas, mediaPorModo, m, p, alvoCorrigido);
            // Each line carries the availability text, the plan against the corrected target and
            // the allocation breakdown.
            Metas.Add(new MetaLinha(m, p, alvoCorrigido, _svc.PostoDaMeta(m.Id)) { DisponivelTxt = DisponivelDaMeta(m), Plano = _svc.Plano(m, alvoCorrigido, _hojeIso, p), Alocado = _svc.AlocadoPorAplicacao(m.Id), CoberturaTxt = reservaCob, NovaReserva = reservaSug });
        }
        // A goal closed or gone since the last load leaves no selection.
        if (idSel.HasValue) Selecionada = Metas.FirstOrDefault(m => m.Id == idSel);
        // Needs the rebuilt `Metas`, since the fit reads each line's plan.
        AtualizarCabe();
        // Read before the lists are cleared, because these properties index into them.
        var aplSel = AplicacaoSelecionada;
        var caixSel = CaixinhaSelecionada;
        var papelSel = PapelSelecionado?.Chave;
        // All four lists are rebuilt together, keeping the picker labels and the id lists in step.
        Aplicacoes.Clear(); _aplicacaoIds.Clear(); _caixinhaIds.Clear(); _papeis.Clear();
        // Aplicações para alocar: renda fixa e fundos com saldo hoje, fora as da empresa; «livre» mostra o que resta de cada uma.
        foreach (var a in _aplic.PorClasse("rf", true).Concat(_aplic.PorClasse(ClasseAplicacao.Fundo, true)).Where(x => !_svc.EhDaEmpresa(x.Id)))
        {
            Aplicacoes.Add(a.Nome);
            _aplicacaoIds.Add(a.Id);
        }
        // As caixinhas inteiras, quando nenhuma aplicação delas é da empresa.
        if (SaldoEItensDaCaixinha.Disponivel(_conn))
        {
            // Caixinhas come from the group table by name, ignoring case. A group is skipped when
            // it has no members or any member belongs to the company.
            foreach (var g in _conn.Query<(long Id, string Nome)>("SELECT id, nome FROM aplicacao_grupo ORDER BY nome COLLATE NOCASE"))
            {
                var membros = _svc.AplicacoesDaCaixinha(g.Id);
                if (membros.Count == 0 || membros.Any(_svc.EhDaEmpresa)) continue;
                Aplicacoes.Add($"Caixinha {g.Nome} (inteira)");
                _caixinhaIds.Add(g.Id);
            }
        }
        // Os papéis da B3 e do exterior aparecem para alocar, os da B3 primeiro.
        try
        {
            // Papers owned by the company are left out; those of one kind come first, and each
            // part is sorted by ticker with ordinal comparison.
            foreach (var p in _svc.PapeisNaData(_hojeIso).Where(p => !p.DaEmpresa).OrderBy(p => p.Tipo == "b3" ? 0 : 1).ThenBy(p => p.Ticker, StringComparer.Ordinal))
            {
                Aplicacoes.Add(RotuloDoPapel(p));
                _papeis.Add(p);
            }
        }
        catch (SqliteException) { /* tabelas de papéis ainda não criadas: as metas seguem, o picker só não os oferece */ }
        // Restores the previous choice at its new position; a previous application that is gone
        // yields -1, which clears the choice.
        if (aplSel is { } sel) AplicacaoIndice = _aplicacaoIds.IndexOf(sel);
        else if (caixSel is { } cs && _caixinhaIds.IndexOf(cs) is { } ci and >= 0) AplicacaoIndice = _aplicacaoIds.Count + ci;
        else if (papelSel is { } chave && _papeis.FindIndex(p => p.Chave == chave) is { } pi and >= 0) AplicacaoIndice = _aplicacaoIds.Count + _caixinhaIds.Count + pi;
        foreach (var n in new[] { nameof(Vazio), nameof(LivreFmt), nameof(LivreRotulo), nameof(TemSelecao), nameof(PodeEncerrarMeta), nameof(MostraIncc10) }) OnPropertyChanged(n);
        NotificarDetalhe();
        // Mais de uma meta que acompanha o patrimônio inteiro: mostrada, nunca corrigida nem mascarada.
        AvisoDeMetasQueMedem = duplicadas.Count == 0 ? "" :
            $"Só uma meta acompanha o patrimônio inteiro: «{_metas.Obter(primeira!.Value)?.Nome}». {Plural.De(duplicadas.Count, "A meta", "As metas")} «{string.Join("», «", duplicadas)}» também estavam assim e aparecem em zero para o patrimônio " +
            "não ser contado várias vezes. Para acompanhá-las, crie de novo com «Separa um valor para esta meta» e aloque as aplicações de cada uma.";
        // A meta que acompanha o patrimônio inteiro com outro objetivo ganha um aviso: o número dela passa do alvo.
        if (primeira is { } aposSel && _metas.Obter(aposSel) is { } ma && ma.Objetivo is not (null or ObjetivoDaMeta.Aposentadoria or ObjetivoDaMeta.Outro))
            AvisoDeMetasQueMedem += (AvisoDeMetasQueMedem.Length > 0 ? " " : "") +
                $"«{ma.Nome}» é de {ObjetivoDaMeta.Rotulo(ma.Objetivo)} e acompanha o patrimônio inteiro (o ponto de partida da Projeção), por isso o " +
                "número dela passa do alvo. Para ela mostrar só o que é dela, crie de novo com «Separa um valor para esta meta», aloque as aplicações e encerre esta.";
        // Raised by hand, because the property has a plain private setter.
        OnPropertyChanged(nameof(AvisoDeMetasQueMedem));
        OnPropertyChanged(nameof(TemAvisoDeMetasQueMedem));
        AtualizarTotalDasMetas();
    }

    /// <summary>
    /// Builds a reserve's coverage sentence and its monthly new-target notice. Each goal uses the
    /// mode saved with it, and the suggestion is computed once per mode, so reserves sharing a mode
    /// share one calculation.
    /// </summary>
    private (string Cobertura, ReservaSugerida? Aviso) ReservaNoCartao(ReservaDeEmergenciaService reservas, Dictionary<string, ReservaSugerida?> mediaPorModo,
        Meta m, decimal progresso, AlvoDaMeta alvo)
    {
        try
        {
            // O alerta é por meta: olha o orçamento que ELA escolheu — cada meta de reserva com a sua fórmula.
            // Uma conta por modo (as metas do mesmo modo dividem a conta do dia).
            var modo = reservas.Escolha(m.Id)?.Modo ?? ModoDaReserva.Atual;
            // Missing modes are computed and cached, including a null result, so a mode is never
            // asked twice in one reload.
            if (!mediaPorModo.TryGetValue(modo, out var sug)) mediaPorModo[modo] = sug = reservas.Sugerir(_hojeIso, modo: modo);
            // With history, a coverage of 2.5 reads "2,5 meses" through the "0.#" pt-BR format,
            // and exactly 1 reads "mês".
            var cobertura = sug is { TemHistorico: true } && ReservaDeEmergenciaService.MesesCobertos(progresso, sug.DespesaMedia) is { } cob
                ? $"A reserva de hoje cobre {cob.ToString("0.#", Br)} {(cob == 1m ? "mês" : "meses")} da {ModoDaReserva.NomeDaDespesa(modo)} ({sug.DespesaMedia.ToString("C2", Br)} por mês, " +
                  $"média de {Plural.De(sug.MesesUsados, "mês", "meses")}: {sug.Firmeza})."
                : "";
            // The notice compares against the corrected target when there is one, otherwise
            // against the nominal target.
            return (cobertura, reservas.AvisoDoMes(m.Id, alvo.Corrigido ?? m.Alvo, _hojeIso));
        }
        catch (Exception ex) when (ex is SqliteException or ArgumentException) { return ("", null); }
    }

    /// <summary>
    /// Raises every detail property that depends on the selection, then refreshes the contribution
    /// panel, which also rebuilds its option lists.
    /// </summary>
    private void NotificarDetalhe()
    {
        foreach (var n in new[] { nameof(TemSelecao), nameof(PodeEncerrarMeta), nameof(DetalheConsequencia), nameof(DetalheSelo), nameof(PodeConverter), nameof(ConversaoTxt) })
            OnPropertyChanged(n);
        AtualizarAporte();
    }

    /// <summary>
    /// Refills the suggested fields before raising, so the consequence text and the suggestion
    /// flags read the new values.
    /// </summary>
    private void NotificarSugestao()
    {
        PreencherSugestoes();
        foreach (var n in new[] { nameof(HorizonteSugerido), nameof(IndiceSugerido), nameof(ConsequenciaDoFormulario), nameof(HorizonteEhSugestao), nameof(IndiceEhSugestao) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Shows or hides the withdrawal question.
    /// </summary>
    private void NotificarResgate()
    {
        foreach (var n in new[] { nameof(PerguntandoDeOndeSai), nameof(PerguntaDoResgate) }) OnPropertyChanged(n);
    }

    #region Total das metas
    /// <summary>
    /// Null until the first `AtualizarTotalDasMetas`; zero goals counts as having no total.
    /// </summary>
    public BRABELIX.App.Services.TotalDasMetas? TotalDasMetas { get; private set; }
    public bool TemTotalDasMetas => TotalDasMetas is { Quantas: > 0 };
    public string GuardadoGrandeFmt => TotalDasMetas is { Quantas: > 0 } t ? t.Guardado.ToString("C2", Br) : "—";
    /// <summary>
    /// Reads "de &lt;target&gt; · &lt;fraction&gt; do alvo · N metas"; the fraction part is omitted
    /// when there is none.
    /// </summary>
    public string GuardadoDetalhe => TotalDasMetas is { Quantas: > 0 } d
        ? "de " + d.Alvo.ToString("C2", Br) + (d.Fracao is { } f ? " · " + f.ToString("P0", Br) + " do alvo" : "") +
          " · " + Plural.De(d.Quantas, "meta", "metas")
        : "";

    /// <summary>
    /// Sums the current lines from each goal, its progress and its target in force, then raises
    /// every property that reads the total.
    /// </summary>
    private void AtualizarTotalDasMetas()
    {
        TotalDasMetas = BRABELIX.App.Services.NumerosDasTelas.Metas(
            Metas.Select(m => (m.Meta, m.Progresso, m.Alvo.Vigente)));
        foreach (var p in new[] { nameof(TotalDasMetas), nameof(TemTotalDasMetas), nameof(GuardadoGrandeFmt), nameof(GuardadoDetalhe) })
            OnPropertyChanged(p);
    }
    #endregion
}
