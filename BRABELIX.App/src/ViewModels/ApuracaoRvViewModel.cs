/*
 * Runs the monthly variable-income tax assessment screen. The constructor picks the person and
 * month to open on. PreencherDaUltimaGravada then fills the carried loss and IRRF fields, and
 * Apurar computes the month into Atual, or into one block per CPF when a consolidated month must
 * be split. The display properties format Atual and are re-raised as a group after each Apurar.
 * Gravar, Recomputar, ApagarGravada and GerarDarf write through the shared SQLite connection and
 * report their outcome in ResultadoGravar. Changing Ano, Mes or PessoaEscolhida refills the
 * fields, so the batch command sets them before it computes and saves each month.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Apuração mensal de renda variável (motor rv 2025.1): vendas do mês, resultado, prejuízo a
/// compensar, base, alíquota, imposto, IRRF e DARF a pagar — com a MEMÓRIA do cálculo passo a
/// passo, a gravação do mês e o preparo do DARF.
/// </summary>
public sealed class ApuracaoRvViewModel : ViewModelBase
{
    private readonly BRABELIX.App.Services.ApuracaoRvService _svc;
    private readonly DarfRepository _darf;
    private readonly GeradorDeDarf _gerador;
    private readonly DeclaracaoRepository _declaracoes;
    private readonly PessoaRepository _pessoas;
    /// <summary>
    /// The one connection that the service, the repositories and the DARF generator are built on in
    /// the constructor. The view model also queries it directly for operation counts and for
    /// existing apuracao rows.
    /// </summary>
    private readonly SqliteConnection _conn;

    /// <summary>
    /// Index into RotulosDePessoa: 0 means the consolidated view, and any k from 1 up means
    /// Pessoas[k - 1]. PessoaDoRecorte turns it into a person id, and IndiceDaPessoa turns an id
    /// back into it.
    /// </summary>
    private int _pessoaEscolhida;
    private int _ano;
    private int _mes;
    private decimal _prejuizo;
    private decimal _irrfSaldoSwing;
    private decimal _irrfSaldoFii;
    private decimal _irrfSaldoDt;
    private RelayCommand? _cmdApurarCommand;
    private string _avisoPrejuizo = "";
    private string _avisoIrrf = "";
    private string _diferencaDaGravada = "";
    /// <summary>
    /// Competence of the last consolidated run that was split per CPF. While the blocks are
    /// showing, Atual is null, so RecusarNoConsolidadoPorCpf reads the month from here instead of
    /// from the possibly edited Ano and Mes.
    /// </summary>
    private (int Ano, int Mes) _mesPorCpf;
    private RelayCommand? _cmdAbrirRetroativo;
    /// <summary>
    /// Message returned by the recalculation of later saved months during the last Gravar. The
    /// batch method appends it for each month it saves.
    /// </summary>
    private string _vozDosSeguintes = "";
    private RelayCommand? _cmdGravarCommand;
    private RelayCommand? _cmdGerarDarfCommand;
    private RelayCommand? _cmdRecomputarCommand;
    private RelayCommand? _cmdApagarGravadaCommand;
    /// <summary>
    /// Today as a "yyyy-MM-dd" string, injectable through the constructor. It decides the opening
    /// month and bounds the pending-month search.
    /// </summary>
    private readonly string _hojeIso;
    private IReadOnlyList<MesDeRvPendente> _pendentes = Array.Empty<MesDeRvPendente>();
    private RelayCommand? _cmdApurarEGravarPendentes;
    private Darf? _darfParaPagar;
    private RelayCommand? _cmdGravarEPrepararDarf;
    private RelayCommand? _cmdPagarEsteDarf;
    private bool _memoriaAberta;
    private bool _maisAcoesAbertas;

    public ApuracaoRvViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn;
        // Formatted with the invariant culture, so the string has the same shape on any machine
        // culture before HojeDaTela parses it back.
        _hojeIso = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _svc = new BRABELIX.App.Services.ApuracaoRvService(conn);
        _darf = new DarfRepository(conn);
        _gerador = new GeradorDeDarf(_darf);
        _declaracoes = new DeclaracaoRepository(conn);
        _pessoas = new PessoaRepository(conn);
        Pessoas = _pessoas.Listar();
        // Index 0 is the consolidated label and the names follow in Pessoas order, so a label's
        // index matches _pessoaEscolhida directly.
        RotulosDePessoa = new[] { "Consolidado (todos os contribuintes)" }.Concat(Pessoas.Select(p => p.Nome)).ToList();

        // The assessment is per CPF: when the operations belong to a single person, the screen
        // opens on that person.
        var donos = conn.Query<long?>(
            "SELECT DISTINCT c.pessoa_id FROM operacao o JOIN conta c ON c.id=o.conta_id").ToList();
        // Opens on an owner only when the distinct query returns exactly one value, that value is
        // not null, and it matches a listed person. If the list has one person plus a row with
        // null pessoa_id, the count is 2 and nothing is chosen. The { p: not null } pattern
        // rejects the default tuple that FirstOrDefault returns on no match. One is added to the
        // index because index 0 is the consolidated label.
        if (donos.Count == 1 && donos[0] is { } dono
            && Pessoas.Select((p, i) => (p, i)).FirstOrDefault(x => x.p.Id == dono) is { p: not null } doDono)
        {
            _pessoaEscolhida = doDono.i + 1;
            SugestaoDePessoa = $"Aberta em {doDono.p.Nome}: todas as operações são dele(a). A apuração é por CPF — mude se precisar.";
            // CarimboDaAbertura includes this stamp only while SugestaoDePessoa is non-empty, so
            // clearing the suggestion in AbrirSobre also hides it.
            _carimboDaPessoa = "aberta em " + doDono.p.Nome;
        }

        // The month of today, or the month before when today's month has no operation yet.
        var hoje = HojeDaTela.De(_hojeIso);
        // Example: today falls in a month with no operations and the previous month has some, so
        // the screen opens on the previous month. If neither month has operations, it stays on
        // today's month. TemOperacao compares the first seven characters of the stored date with
        // "yyyy-MM".
        var abertura = hoje;
        var anterior = hoje.AddMonths(-1);
        bool TemOperacao(DateTime m) => conn.ExecuteScalar<long>(
            "SELECT count(*) FROM operacao WHERE substr(data,1,7)=@mes",
            new { mes = m.ToString("yyyy-MM", CultureInfo.InvariantCulture) }) > 0;
        if (!TemOperacao(hoje) && TemOperacao(anterior))
        {
            abertura = anterior;
            AberturaNoAnterior = CarimboDaAberturaNoAnterior(anterior, hoje);
            _carimboDoMes = AberturaNoAnterior;
        }
        // The backing fields are written directly so the Ano and Mes setters do not each trigger a
        // refill. The explicit call below then fills the saldo fields once for the chosen person
        // and month.
        _ano = abertura.Year;
        _mes = abertura.Month;
        PreencherDaUltimaGravada();
        RecalcularPendentes();
    }

    // ----- origem dos saldos preenchidos da última apuração gravada -----

    public string OrigemDosSaldos { get => field; private set { if (SetProperty(ref field, value)) OnPropertyChanged(nameof(TemOrigemDosSaldos)); } } = "";

    /// <summary>Há algum saldo que veio de uma apuração gravada — o que o aviso diz.</summary>
    public bool TemOrigemDosSaldos => OrigemDosSaldos.Length > 0;

    /// <summary>Detalhamento do prejuízo e do IRRF de FII e de day-trade, à parte do de operação comum.</summary>
    public bool DetalhesAvancadosAbertos { get => field; set => SetProperty(ref field, value); }

    // O saldo preenchido da última gravada, de qual (mês, pessoa) ele veio e se era o valor
    // digitado ao gravar: é a referência para saber o que o usuário mudou depois.
    private BRABELIX.App.Services.SaldoDigitado? _saldoPreenchido;
    /// <summary>
    /// True when the last fill used the value typed at save time for that month. SaldoParaGuardar
    /// uses it to tell a kept typed value from a mere echo of the chain.
    /// </summary>
    private bool _saldoPreenchidoEraDigitado;
    /// <summary>
    /// The (year, month, person) that the last fill was for. A saldo is recorded only for an
    /// apuração of that same key.
    /// </summary>
    private (int Ano, int Mes, long? Pessoa)? _saldoPreenchidoDe;

    /// <summary>
    /// Fills the six loss and IRRF fields for the current month and person and records what was
    /// filled as the baseline for later edits. It also builds the OrigemDosSaldos notice. Every
    /// setter of Ano, Mes and PessoaEscolhida calls it when the value changes.
    /// </summary>
    private void PreencherDaUltimaGravada()
    {
        // Arredondado aqui uma só vez: os campos recebem o saldo com duas casas.
        decimal C(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        // Returns before touching anything while the competence is out of range, for example
        // mid-typing. The fields keep their previous values and the pending list is not refreshed.
        if (Mes is < 1 or > 12 || Ano is < 1900 or > 2100) return; // campos em edição — nada a perguntar
        RecalcularPendentes();
        BRABELIX.App.Services.ApuracaoRvService.SaldoQueEntra quantoEntrou;
        // Any failure falls back to all zeros with an empty origin and no months. The fields then
        // clear and no origin notice is built.
        try { quantoEntrou = _svc.SaldoQueEntraEm(Ano, Mes, PessoaDoRecorte); }
        catch { quantoEntrou = new BRABELIX.App.Services.ApuracaoRvService.SaldoQueEntra(0, 0, 0, 0, 0, 0, "", null); }

        // O que o usuário digitou ao GRAVAR este mês manda sobre o que ele herdaria.
        BRABELIX.App.Services.SaldoDigitado? digitado = null;
        // Only a SqliteException is swallowed here, so other failures from this lookup propagate
        // to whoever changed the field.
        try { digitado = _svc.SaldoInformadoGravado(Ano, Mes, PessoaDoRecorte); }
        catch (SqliteException) { /* sem o saldo digitado: segue o que entraria */ }
        // A value typed when the month was saved replaces the inherited one entirely. Its month
        // list is null, so the notice omits the "formado em" part.
        if (digitado is { } d)
            quantoEntrou = new BRABELIX.App.Services.ApuracaoRvService.SaldoQueEntra(
                d.Comum, d.Fii, d.DayTrade, d.IrrfSwing, d.IrrfFii, d.IrrfDayTrade, "do valor digitado ao gravar este mês", null);
        _saldoPreenchidoEraDigitado = digitado is not null;

        // Rounded once to two places, away from zero. For example, 10.005 becomes 10.01. Going
        // through the properties also raises the matching ACompensar notifications.
        PrejuizoAcumulado = C(quantoEntrou.PrejuizoSwing);
        PrejuizoFii = C(quantoEntrou.PrejuizoFii);
        PrejuizoDayTrade = C(quantoEntrou.PrejuizoDayTrade);
        IrrfSaldoSwing = C(quantoEntrou.IrrfSwing);
        IrrfSaldoFii = C(quantoEntrou.IrrfFii);
        IrrfSaldoDayTrade = C(quantoEntrou.IrrfDayTrade);

        // A referência do que foi PREENCHIDO: um campo que segue neste valor é espelho —
        // qualquer valor escrito depois dele é do usuário (`SaldoParaGuardar`).
        _saldoPreenchido = new BRABELIX.App.Services.SaldoDigitado(
            PrejuizoAcumulado, PrejuizoFii, PrejuizoDayTrade, IrrfSaldoSwing, IrrfSaldoFii, IrrfSaldoDayTrade);
        _saldoPreenchidoDe = (Ano, Mes, PessoaDoRecorte);

        // Abre o detalhamento fino quando o saldo preenchido tem algo nele.
        DetalhesAvancadosAbertos = quantoEntrou.PrejuizoFii != 0 || quantoEntrou.PrejuizoDayTrade != 0
            || quantoEntrou.IrrfFii != 0 || quantoEntrou.IrrfDayTrade != 0 || quantoEntrou.IrrfSwing != 0;

        var partes = new List<string>();
        // Losses are stored negative and shown with the sign flipped. For example, PrejuizoSwing
        // -1500 is shown as 1.500,00 in the text.
        if (quantoEntrou.PrejuizoSwing < 0 || quantoEntrou.PrejuizoFii < 0 || quantoEntrou.PrejuizoDayTrade < 0)
            partes.Add($"o prejuízo a compensar " +
                $"(operação comum {N(-quantoEntrou.PrejuizoSwing)} · FII {N(-quantoEntrou.PrejuizoFii)} · day-trade {N(-quantoEntrou.PrejuizoDayTrade)}) " +
                $"veio {quantoEntrou.Origem}" +
                (quantoEntrou.MesesDoPrejuizo is { Count: > 0 } meses ? $", formado em {MesesPorExtenso(meses)}" : ""));
        if (quantoEntrou.IrrfSwing + quantoEntrou.IrrfFii + quantoEntrou.IrrfDayTrade > 0)
            partes.Add($"o IRRF a compensar (operação comum {N(quantoEntrou.IrrfSwing)} · FII {N(quantoEntrou.IrrfFii)} · day-trade {N(quantoEntrou.IrrfDayTrade)}) " +
                $"veio {quantoEntrou.Origem}");
        // Empty when neither part applies, which makes TemOrigemDosSaldos false and hides the
        // notice.
        OrigemDosSaldos = partes.Count == 0 ? ""
            : "Preenchido: " + string.Join("; ", partes) + ". Confira — se mudou, edite antes de apurar.";
    }

    /// <summary>O saldo digitado a registrar nesta gravação: <c>null</c> se a preenchida foi de outro
    /// mês ou pessoa, se o campo só espelha o que veio da última gravada (e não era digitado) ou se
    /// coincide com o saldo da cadeia.</summary>
    private BRABELIX.App.Services.SaldoDigitado? SaldoParaGuardar(BRABELIX.App.Services.ApuracaoMes m)
    {
        // Records nothing when the apuração being saved is not for the (year, month, person) last
        // filled, because the baseline would not apply to it.
        var preenchidoAqui = _saldoPreenchidoDe == (m.Ano, m.Mes, m.PessoaId);
        if (!preenchidoAqui) return null;

        // When the saldo that entered m equals what was filled, it is kept only if the fill came
        // from a typed value. When it equals the chain's own saldo, nothing needs recording. Any
        // other value was edited by the user and is returned to be stored.
        var guardado = BRABELIX.App.Services.ApuracaoRvService.SaldoQueEntrou(m);
        if (guardado == _saldoPreenchido)
            return _saldoPreenchidoEraDigitado ? guardado : null;
        if (guardado == _svc.SaldoDaCadeia(m.Ano, m.Mes, m.PessoaId))
            return null;
        return guardado;
    }

    /// <summary>Refaz as apurações gravadas dos meses seguintes depois de gravar este; devolve o aviso.</summary>
    private string RefazerOsSeguintes(BRABELIX.App.Services.ApuracaoMes m)
        => new RecalculoDeApuracaoRv(_conn).AposGravar(m.Ano, m.Mes, m.PessoaId) ?? "";

    /// <summary>
    /// Lists up to six months in words. For example, [a, b, c] gives "a, b e c", and eight months
    /// give the first six joined by commas plus "e mais 2". The caller passes a non-empty list; an
    /// empty one would make seis[^1] index out of range.
    /// </summary>
    private static string MesesPorExtenso(IReadOnlyList<string> meses)
    {
        var seis = meses.Take(6).ToList();
        var lista = seis.Count == 1 ? seis[0] : string.Join(", ", seis.Take(seis.Count - 1)) + " e " + seis[^1];
        return meses.Count <= 6 ? lista : $"{string.Join(", ", seis)} e mais {meses.Count - 6}";
    }

    /// <summary>
    /// Raises PrejuizoFiiACompensar as well, because that property is the negated view of this one.
    /// </summary>
    public decimal PrejuizoFii
    {
        get => _prejuizoFii;
        set { if (SetProperty(ref _prejuizoFii, value)) OnPropertyChanged(nameof(PrejuizoFiiACompensar)); }
    }
    private decimal _prejuizoFii;

    public decimal PrejuizoDayTrade
    {
        get => _prejuizoDt;
        set { if (SetProperty(ref _prejuizoDt, value)) OnPropertyChanged(nameof(PrejuizoDayTradeACompensar)); }
    }
    private decimal _prejuizoDt;

    /// <summary>O prejuízo a compensar em positivo, como o usuário o digita.</summary>
    public decimal PrejuizoACompensar { get => -PrejuizoAcumulado; set => PrejuizoAcumulado = -Math.Abs(value); }
    /// <summary>
    /// The setters store minus the absolute value, so typing 500 or -500 both store -500. The
    /// getter shows 500.
    /// </summary>
    public decimal PrejuizoFiiACompensar { get => -PrejuizoFii; set => PrejuizoFii = -Math.Abs(value); }
    public decimal PrejuizoDayTradeACompensar { get => -PrejuizoDayTrade; set => PrejuizoDayTrade = -Math.Abs(value); }
    /// <summary>
    /// Loaded once in the constructor, so people added later do not appear until a new view model
    /// is built.
    /// </summary>
    public IReadOnlyList<Pessoa> Pessoas { get; }
    public IReadOnlyList<string> RotulosDePessoa { get; }

    public int PessoaEscolhida
    {
        get => _pessoaEscolhida;
        // Refills the saldo fields only when the index actually changes, so reassigning the same
        // person keeps any edits.
        set { if (SetProperty(ref _pessoaEscolhida, value)) PreencherDaUltimaGravada(); }
    }

    /// <summary>A pessoa do recorte, ou <c>null</c> se está em "todos (consolidado)".</summary>
    private long? PessoaDoRecorte
        => _pessoaEscolhida >= 1 && _pessoaEscolhida <= Pessoas.Count ? Pessoas[_pessoaEscolhida - 1].Id : null;

    private string NomeDoRecorte
        => PessoaDoRecorte is { } p ? Pessoas[_pessoaEscolhida - 1].Nome : "todos os contribuintes (consolidado)";

    /// <summary>
    /// Null before the first Apurar, after an out-of-range competence, and while a consolidated
    /// month is shown as per-CPF blocks.
    /// </summary>
    public ApuracaoMes? Atual { get; private set; }

    /// <summary>
    /// Set only by the constructor's single-owner choice and cleared by AbrirSobre. Both places
    /// raise its notifications.
    /// </summary>
    public string SugestaoDePessoa { get; private set; } = "";

    public bool TemSugestaoDePessoa => SugestaoDePessoa.Length > 0;

    public int Ano
    {
        get => _ano;
        // Each change refills the saldo fields for the new year, so hand-edited saldos are
        // replaced.
        set { if (SetProperty(ref _ano, value)) PreencherDaUltimaGravada(); }
    }

    public int Mes
    {
        get => _mes;
        set { if (SetProperty(ref _mes, value)) PreencherDaUltimaGravada(); }
    }

    /// <summary>
    /// Kept negative, because a loss to offset is a negative accumulated result. PrejuizoACompensar
    /// exposes it positive for input.
    /// </summary>
    public decimal PrejuizoAcumulado
    {
        get => _prejuizo;
        set { if (SetProperty(ref _prejuizo, value)) OnPropertyChanged(nameof(PrejuizoACompensar)); }
    }

    /// <summary>
    /// The slash is quoted in "MM'/'yyyy", so it stays a literal slash instead of a culture date
    /// separator.
    /// </summary>
    public static string CarimboDaAberturaNoAnterior(DateTime anterior, DateTime hoje)
        => $"aberta em {anterior.ToString("MM'/'yyyy", CultureInfo.InvariantCulture)}; " +
           $"{hoje.ToString("MM'/'yyyy", CultureInfo.InvariantCulture)}, o mês de hoje, ainda sem operação";

    public string AberturaNoAnterior { get; private set; } = "";
    public bool TemAberturaNoAnterior => AberturaNoAnterior.Length > 0;

    public string CarimboDaAbertura
    {
        get
        {
            // Joins only the non-empty stamps with " · ". With neither a person suggestion nor a
            // previous-month opening, the result is empty and TemCarimboDaAbertura is false.
            return string.Join(" · ", (new[] { TemSugestaoDePessoa ? _carimboDaPessoa : "", TemAberturaNoAnterior ? _carimboDoMes : "" }).Where(s => s.Length > 0));
        }
    }

    public bool TemCarimboDaAbertura => CarimboDaAbertura.Length > 0;

    private string _carimboDaPessoa = "", _carimboDoMes = "";
    /// <summary>
    /// Both stamp properties are computed, so anything that changes their inputs must call this to
    /// refresh them.
    /// </summary>
    private void NotificarCarimbo() { OnPropertyChanged(nameof(CarimboDaAbertura)); OnPropertyChanged(nameof(TemCarimboDaAbertura)); }

    /// <summary>IRRF a compensar por modalidade — preenchido da última apuração gravada
    /// (<see cref="PreencherDaUltimaGravada"/>).</summary>
    public decimal IrrfSaldoSwing { get => _irrfSaldoSwing; set => SetProperty(ref _irrfSaldoSwing, value); }
    public decimal IrrfSaldoFii { get => _irrfSaldoFii; set => SetProperty(ref _irrfSaldoFii, value); }
    public decimal IrrfSaldoDayTrade { get => _irrfSaldoDt; set => SetProperty(ref _irrfSaldoDt, value); }

    /// <summary>
    /// Created lazily and reused. Each execution reads the current fields, so the loss passed is
    /// whatever PrejuizoAcumulado holds at click time.
    /// </summary>
    public RelayCommand ApurarCommand => _cmdApurarCommand ??=
        new RelayCommand(() => Apurar(Ano, Mes, PrejuizoAcumulado, PessoaDoRecorte));

    /// <summary>
    /// Computes the month and then raises every display property, because they are all computed
    /// from Atual and PorCpf. The ano and prejuizoAcumulado arguments win over the fields, but the
    /// FII, day-trade and IRRF saldos always come from the fields.
    /// </summary>
    public void Apurar(int ano, int mes, decimal prejuizoAcumulado = 0m, long? pessoaId = null)
    {
        // An impossible competence still falls through to the warnings and notifications below, so
        // the screen clears its old result.
        if (mes is < 1 or > 12 || ano is < 1900 or > 2100)
        {
            Atual = null;
            ResultadoGravar = $"Competência impossível ({mes:D2}/{ano}) — mês de 1 a 12, ano de 1900 a 2100.";
            OnPropertyChanged(nameof(ResultadoGravar));
        }
        else
        {
            // Cleared on every run, so EhPorCpf reflects only this run and a later per-person run
            // shows no stale blocks.
            PorCpf.Clear();
            // Only a consolidated request can split. Each block carries that person's existing
            // DARF, except a block without an owner, which gets none.
            if (pessoaId is null && _svc.ConsolidadoEhPorCpf(ano, mes))
            {
                // Cada CPF tem a sua isenção, o seu prejuízo e os seus IRRF — apurados à parte e
                // mostrados à parte, cada um com o seu DARF.
                foreach (var cpf in _svc.ApurarMesPorCpf(ano, mes))
                    PorCpf.Add(new BlocoRvDoCpf(cpf, cpf.SemDono ? null
                        : _gerador.DoRecorte(M13Codigo.rv_6015, ano, mes, cpf.PessoaId)));
                _mesPorCpf = (ano, mes);
                Atual = null;
            }
            else
                Atual = _svc.ApurarMes(ano, mes, prejuizoAcumulado, PrejuizoFii, PrejuizoDayTrade, pessoaId,
                    IrrfSaldoSwing, IrrfSaldoFii, IrrfSaldoDayTrade);
        }
        // Built from the argument rather than the field, so the batch and AbrirSobre warn on the
        // loss they actually passed.
        AvisoPrejuizo = MontarAvisoPrejuizo(prejuizoAcumulado);
        AvisoIrrf = MontarAvisoIrrf();
        try
        {
            // Compared with the saved record only when there is a real apuração; a database error
            // just hides the difference.
            DiferencaDaGravada = Atual is not null && !Atual.SemOperacoes ? _svc.DiferencaDaGravada(Atual) : "";
        }
        catch (SqliteException)
        {
            DiferencaDaGravada = "";
        }
        // O DARF desta apuração sai DEPOIS de gravá-la.
        DarfParaPagar = null;
        // O resultado da apuração é o que o usuário veio ler: a memória do cálculo abre.
        MemoriaAberta = true;
        // Mês vazio com apuração gravada: as demais ações ficam à mostra.
        if (Atual is { SemOperacoes: true } && TemGravadaNoMes) MaisAcoesAbertas = true;
        // Every computed display property must appear in this list, or the UI keeps showing its
        // old value after a new computation. The OnPropertyChanged override also raises the three
        // gating properties once per name here.
        foreach (var p in new[] {
                    nameof(LinhasPorCaixa), nameof(TemMaisDeUmaCaixa), nameof(SemOperacoes), nameof(EhPorCpf), nameof(NaoEhPorCpf), nameof(AvisoPorCpf),
                    nameof(VendasFmt), nameof(ResultadoFmt), nameof(IsentoTxt), nameof(BaseFmt),
                    nameof(PrejuizoCompensadoFmt), nameof(AliquotaFmt), nameof(ImpostoFmt), nameof(IrrfFmt), nameof(IrrfAnteriorUsadoFmt), nameof(TemIrrfAnteriorUsado), nameof(TemIrrf),
                    nameof(IrrfACompensarFmt), nameof(TemSaldoIrrf), nameof(DarfDevidoFmt), nameof(BaldesTxt), nameof(TemAvisos), nameof(AvisosTxt), nameof(AvisoPrejuizo), nameof(TemAvisoPrejuizo), nameof(AvisoIrrf), nameof(TemAvisoIrrf), nameof(TemDiferencaDaGravada),
                    nameof(TemOpcoes), nameof(OpcoesFmt), nameof(OpcoesTxt), nameof(TemFuturos), nameof(FuturosFmt), nameof(FuturosTxt), nameof(TemTermo), nameof(TermoFmt),
                    nameof(TermoTxt), nameof(TemAluguel), nameof(TemAluguelComResultado), nameof(AluguelFmt), nameof(AluguelTxt),
                    nameof(CompetenciaTxt), nameof(SubtituloTxt), nameof(TemResultado), nameof(VencimentoTxt), nameof(Situacao), nameof(SituacaoTxt), nameof(TemSituacao), nameof(SituacaoRecolher),
                    nameof(SituacaoIsento), nameof(SituacaoCompensar), nameof(TemTermometro), nameof(VendasDeAcoes), nameof(FracaoDoLimite), nameof(PassouDoLimite),
                    nameof(DentroDoLimite), nameof(TermometroTxt)
                })
            OnPropertyChanged(p);
    }

    /// <summary>Aviso do campo «Prejuízo acumulado»: o prejuízo informado em POSITIVO, o que segue
    /// para o próximo mês e a última apuração gravada que fechou com prejuízo.</summary>
    public string AvisoPrejuizo { get => _avisoPrejuizo; private set => SetProperty(ref _avisoPrejuizo, value); }
    public bool TemAvisoPrejuizo => AvisoPrejuizo.Length > 0;

    /// <summary>
    /// Assembles the loss notice from three cases: a positive typed loss, a loss carried to the
    /// next month, or, when nothing was typed and nothing carries, the latest saved month that
    /// ended with a loss.
    /// </summary>
    private string MontarAvisoPrejuizo(decimal digitado)
    {
        var avisos = new List<string>();
        // Through PrejuizoACompensar the field is always zero or negative, so a positive value
        // arrives only when Apurar is called directly or PrejuizoAcumulado is set directly.
        if (digitado > 0)
            avisos.Add($"Prejuízo acumulado se informa NEGATIVO (ex.: -{N(digitado)}). O valor positivo digitado foi IGNORADO no cálculo — se há prejuízo a compensar, digite-o com o sinal de menos.");
        if (Atual is { } m)
        {
            // PrejuizoAcumuladoFinal is negative while a loss remains. For example, -800 is shown
            // as 800,00 carried forward.
            if (m.PrejuizoAcumuladoFinal < 0)
                avisos.Add($"Prejuízo a compensar que segue para o próximo mês: {N(-m.PrejuizoAcumuladoFinal)} (operação comum e FII). O mês seguinte já abre com ele preenchido.");
            // Nada digitado e nada a seguir: a última gravada pode ter fechado com prejuízo.
            else if (digitado == 0 && m.PrejuizoAcumuladoFinal >= 0 && UltimaGravadaComPrejuizoAntes(m.Ano, m.Mes, m.PessoaId) is var prejuizo && prejuizo.HasValue)
                avisos.Add($"A apuração GRAVADA de {prejuizo.Value.Mes:D2}/{prejuizo.Value.Ano} fechou com prejuízo de {N(-prejuizo.Value.Prejuizo)} — " +
                           $"se ainda não foi compensado, informe {N(-prejuizo.Value.Prejuizo)} no campo «Prejuízo a compensar» e apure de novo.");
        }
        // Joined with spaces, and empty when no case applies, which hides the notice through
        // TemAvisoPrejuizo.
        return string.Join(" ", avisos);
    }

    /// <summary>Aviso do campo «IRRF a compensar dos meses anteriores»: o destino do saldo em
    /// dezembro, o que sobrou para o mês seguinte e a última apuração gravada que deixou IRRF.</summary>
    public string AvisoIrrf { get => _avisoIrrf; private set => SetProperty(ref _avisoIrrf, value); }
    public bool TemAvisoIrrf => AvisoIrrf.Length > 0;

    /// <summary>O que muda entre esta apuração e a gravada do mês; vazio quando não há diferença.</summary>
    public string DiferencaDaGravada { get => _diferencaDaGravada; private set => SetProperty(ref _diferencaDaGravada, value); }
    public bool TemDiferencaDaGravada => DiferencaDaGravada.Length > 0;

    /// <summary>
    /// Builds the IRRF notice. The December destination text takes precedence over the leftover
    /// summary. A saved-month reminder is added only when all three IRRF fields are zero.
    /// </summary>
    private string MontarAvisoIrrf()
    {
        var avisos = new List<string>();
        // Returns empty without Atual, which includes the per-CPF mode and an invalid competence.
        if (Atual is not { } m) return "";

        if (m.Mes == 12 && m.DestinoDoSaldoDeDezembro.Length > 0)
            avisos.Add(m.DestinoDoSaldoDeDezembro);
        else if (m.IrrfACompensar > 0)
        {
            var mas = new List<string>();
            // Only the modalities with a positive leftover are listed. For example, swing 12 and
            // FII 0 give just "operação comum 12,00".
            if (m.IrrfACompensarSwing > 0) mas.Add("operação comum " + N(m.IrrfACompensarSwing));
            if (m.IrrfACompensarFii > 0) mas.Add("FII " + N(m.IrrfACompensarFii));
            if (m.IrrfACompensarDayTrade > 0) mas.Add("day-trade " + N(m.IrrfACompensarDayTrade));
            avisos.Add("Sobrou IRRF a compensar: " + string.Join(" · ", mas)
                     + ". O mês seguinte já abre com ele preenchido; ele compensa até dezembro deste ano.");
        }

        // Os três campos vazios: uma apuração gravada antes pode ter deixado IRRF a compensar.
        if (IrrfSaldoSwing == 0 && IrrfSaldoFii == 0 && IrrfSaldoDayTrade == 0
            && UltimaGravadaComIrrfAntes(m.Ano, m.Mes, m.PessoaId) is var irrf && irrf.HasValue)
        {
            // When porModalidade is false, the older single value arrives in sw and the other two
            // are zero, so the message asks the user to check the modality.
            var (ano, mesG, sw, fii, dt, porModalidade) = irrf.Value;
            avisos.Add(porModalidade
                ? $"A apuração GRAVADA de {mesG:D2}/{ano} deixou IRRF a compensar (operação comum {N(sw)} · " +
                  $"FII {N(fii)} · day trade {N(dt)}) — informe nos campos «IRRF a compensar dos meses anteriores» e apure de novo."
                : $"A apuração GRAVADA de {mesG:D2}/{ano} deixou {N(sw)} de IRRF a compensar, gravada " +
                  $"antes do detalhamento por modalidade — confira a modalidade ao informar (ou regrave aquele mês).");
        }

        return string.Join(" ", avisos);
    }

    /// <summary>A apuração gravada mais recente do mesmo ano, anterior a <paramref name="mes"/>, da
    /// mesma pessoa — e o IRRF a compensar que ela deixou, por modalidade (<c>PorModalidade</c>) ou num
    /// valor único, de antes do detalhamento. <c>null</c> se ela não deixou IRRF.</summary>
    private (int Ano, int Mes, decimal Sw, decimal Fii, decimal Dt, bool PorModalidade)? UltimaGravadaComIrrfAntes(
        int ano, int mes, long? pessoaId)
    {
        // Looks only at the same year, before the given month, for the same person, with a null
        // person matched as 0 just like the consolidated view. The newest matching record decides.
        // If it has per-modality keys, or else the single key, the result follows from it,
        // returning null when nothing is positive. A record with neither key lets the loop try the
        // next older one. Any failure returns null.
        try
        {
            var repositorio = new ApuracaoRepository(_conn);
            // Declared outside the loop so the local function can read it. It is replaced on each
            // record, and Decimal is called only while that record's document is still open.
            JsonElement raiz = default;
            foreach (var a in repositorio.DoAno(ano)
                         .Where(a => a.Motor == "rv"
                                  && a.CompetenciaMes.HasValue
                                  && a.PessoaId.GetValueOrDefault() == pessoaId.GetValueOrDefault()
                                  && a.CompetenciaAno == ano
                                  && a.CompetenciaMes.Value < mes)
                         .OrderByDescending(a => a.CompetenciaAno)
                         .ThenByDescending(a => a.CompetenciaMes))
            {
                using var doc = JsonDocument.Parse(a.ComputadoJson);
                raiz = doc.RootElement;
                // Chooses the layout by whether the swing key exists, not by its value. A present
                // zero still selects the per-modality layout.
                if (Decimal("irrf_a_compensar_swing") is { } sw)
                {
                    var fii = Decimal("irrf_a_compensar_fii") ?? 0m;
                    var dt = Decimal("irrf_a_compensar_dt") ?? 0m;
                    return sw + fii + dt > 0 ? (a.CompetenciaAno, a.CompetenciaMes!.Value, sw, fii, dt, true) : null;
                }
                if (Decimal("irrf_a_compensar") is { } unico)
                    return unico > 0 ? (a.CompetenciaAno, a.CompetenciaMes!.Value, unico, 0m, 0m, false) : null;
            }
            return null;

            decimal? Decimal(string chave)
            {
                if (!raiz.TryGetProperty(chave, out var campo)) return null;
                // A non-numeric value makes GetDecimal throw. The outer catch then turns the whole
                // lookup into null.
                return campo.GetDecimal();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the IRRF lookup, this one crosses into the previous year. For month M, it takes this
    /// year's months before M plus every month of last year, newest first.
    /// </summary>
    private (int Ano, int Mes, decimal Prejuizo)? UltimaGravadaComPrejuizoAntes(int ano, int mes, long? pessoaId)
    {
        try
        {
            var repositorio = new ApuracaoRepository(_conn);
            foreach (var a in repositorio.DoAno(ano).Concat(repositorio.DoAno(ano - 1))
                         .Where(a => a.Motor == "rv" && a.CompetenciaMes.HasValue
                                  && a.PessoaId.GetValueOrDefault() == pessoaId.GetValueOrDefault()
                                  && (a.CompetenciaAno < ano
                                   || a.CompetenciaMes.Value < mes))
                         .OrderByDescending(a => a.CompetenciaAno).ThenByDescending(a => a.CompetenciaMes))
            {
                var prejuizo = PrejuizoFinalDe(a.ComputadoJson);
                // A mais recente com prejuízo registrado decide: negativo avisa, zero ou positivo não;
                // sem o número no JSON, olha a anterior.
                if (prejuizo < 0) return (a.CompetenciaAno, a.CompetenciaMes!.Value, prejuizo!.Value);
                if (prejuizo is not null) return null;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>O prejuízo a compensar com que a apuração gravada terminou (<c>ComputadoJson</c>),
    /// ou <c>null</c> se o JSON é velho demais para saber.</summary>
    private static decimal? PrejuizoFinalDe(string computadoJson)
    {
        // Rounded to two places away from zero like the filled fields. Any parse failure counts as
        // a missing value.
        try
        {
            using var doc = JsonDocument.Parse(computadoJson);
            return doc.RootElement.TryGetProperty("prejuizo_final", out var campo)
                ? Math.Round(campo.GetDecimal(), 2, MidpointRounding.AwayFromZero) : null;
        }
        catch { return null; }
    }

    public bool TemApuracao => Atual is { SemOperacoes: false };

    /// <summary>
    /// Queries the database on every read, and the OnPropertyChanged override raises it after every
    /// other change. A database error reads as false.
    /// </summary>
    public bool TemGravadaNoMes
    {
        get
        {
            try { return GravadaNoMes(); }
            catch (SqliteException) { return false; }
        }
    }

    /// <summary>Por que as ações de gravar e de preparar o DARF não valem agora; vazio quando valem.</summary>
    public string MotivoDasAcoes
    {
        get
        {
            // Explains why the actions are unavailable only while writing is allowed and something
            // was computed. Otherwise it is empty. When an apuração exists and is already saved,
            // it is also empty.
            if (PodeEscreverAgora && Atual is { })
            {
                if (!TemApuracao && Atual is { VendasForaDaApuracao: > 0 })
                    return "A venda deste mês ficou fora da apuração porque falta a compra: registre a compra (ou a posição de abertura) em Operações e apure de novo.";
                if (TemApuracao)
                    return TemGravadaNoMes ? ""
                        : "Ainda não há apuração gravada neste mês: «Recomputar gravada» e «Apagar apuração gravada» valem depois de gravar.";
                return "Este mês não tem venda: não há apuração para gravar nem DARF a preparar.";
            }
            return "";
        }
    }

    /// <summary>
    /// Every other property change also raises TemApuracao, TemGravadaNoMes and MotivoDasAcoes,
    /// because they depend on Atual and on the database. These are raised through base, so this
    /// override is not re-entered for them.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is not (nameof(TemApuracao) or nameof(TemGravadaNoMes) or nameof(MotivoDasAcoes)))
        {
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TemApuracao)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TemGravadaNoMes)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(MotivoDasAcoes)));
        }
    }

    /// <summary>Há apuração gravada do mês e da pessoa da tela.</summary>
    private bool GravadaNoMes()
    {
        // Matches the apuração's year, the rv engine, the person with null taken as 0, and the
        // month.
        var m = Atual;
        return m is not null && new ApuracaoRepository(_conn).DoAno(m.Ano).Any(a => a.Motor == "rv"
            && a.PessoaId.GetValueOrDefault() == m.PessoaId.GetValueOrDefault()
            && a.CompetenciaMes == m.Mes);
    }

    /// <summary>
    /// True with no Atual outside the per-CPF mode, so the empty-state view also shows before the
    /// first computation.
    /// </summary>
    public bool SemOperacoes => !EhPorCpf && (Atual?.SemOperacoes ?? true);

    /// <summary>O consolidado apurado por CPF: um bloco para cada contribuinte.</summary>
    public System.Collections.ObjectModel.ObservableCollection<BlocoRvDoCpf> PorCpf { get; } = new();

    public bool EhPorCpf => PorCpf.Count > 0;

    public bool NaoEhPorCpf => !EhPorCpf;

    public string AvisoPorCpf => !EhPorCpf ? "" :
        "A apuração de renda variável é por CPF: cada pessoa tem a sua isenção de R$ 20 mil em vendas de ações no mês, o seu prejuízo, o seu IRRF e o seu DARF. O consolidado mostra cada uma em separado; para gravar o mês e preparar o DARF, escolha a pessoa no campo Contribuinte e apure.";

    /// <summary>Recusa gravar ou preparar DARF no consolidado que é apurado por CPF.</summary>
    private void RecusarNoConsolidadoPorCpf(int ano, int mes, long? pessoaId)
    {
        // While blocks are showing, it always throws, using the remembered competence. Otherwise
        // it throws only when the service reports a refusal for this month and person. The message
        // is asked of the service without a person, with a fixed text as fallback.
        if (EhPorCpf)
            (ano, mes) = _mesPorCpf;
        if (EhPorCpf || _svc.RecusaDoConsolidado(ano, mes, pessoaId) != null)
            throw new InvalidOperationException(
                _svc.RecusaDoConsolidado(ano, mes, null) ?? "A apuração de renda variável é por CPF: escolha a pessoa.");
    }

    public string VendasFmt => N(Atual?.VendasSwing);

    /// <summary>Uma linha por caixa da apuração: vendas, resultado, base, alíquota, imposto, IRRF e isenção.</summary>
    public IReadOnlyList<LinhaDaCaixaRv> LinhasPorCaixa => Atual is not { } a
        ? Array.Empty<LinhaDaCaixaRv>()
        : a.Baldes.Select(b => new LinhaDaCaixaRv(b.Rotulo,
                N(b.Cenario.VolumeVendasSwingMes), N(b.Cenario.Resultado),
                N(b.Resultado.BasePorBalde),
                (RvMotor.AliquotaDe(b.Cenario.Modalidade) * 100m).ToString("0.##", Br) + "%",
                N(b.Resultado.Imposto), N(b.Cenario.IrrfRetido),
                b.Resultado.Isento ? "isenta" : "tributável")).ToList();

    /// <summary>
    /// Builds the whole row list on each read just to count it.
    /// </summary>
    public bool TemMaisDeUmaCaixa => LinhasPorCaixa.Count > 1;

    public string ResultadoFmt => N(Atual?.ResultadoMes);

    /// <summary>
    /// Picks the exemption text. A month without sales reports only retained IRRF if any. A fully
    /// exempt month says so. Otherwise, the labels of the exempt baldes collected in tributaveis
    /// are named after "exceto".
    /// </summary>
    public string IsentoTxt
    {
        get
        {
            if (Atual is not { } a) return "";
            if (MesSemVenda && a.IrrfRetido > 0)
                return "sem venda no mês: só o IRRF retido, que fica como saldo a compensar";
            if (MesSemVenda)
                return "sem venda no mês: nada a apurar";
            if (a.Isento)
                return "isento (≤ R$ 20.000 em ações no mês)";
            var tributaveis = a.Baldes.Where(b => b.Resultado.Isento).Select(b => FichaDeApuracao.RotuloDaCaixa(b.Rotulo)).ToList();
            return tributaveis.Count == 0 ? "tributável"
                : "tributável, exceto " + string.Join(" e ", tributaveis) + " (≤ R$ 20.000 no mês)";
        }
    }

    /// <summary>O mês não teve venda nem resultado em caixa alguma.</summary>
    public bool MesSemVenda => Atual is { ResultadoMes: 0m } a && a.Baldes.All(b => b.Cenario.VolumeVendasSwingMes == 0m && b.Cenario.Resultado == 0m);

    /// <summary>
    /// One summary per balde, with its label, amount sold and tax, joined with " · ".
    /// </summary>
    public string BaldesTxt => Atual is not { } a ? ""
        : string.Join(" · ", a.Baldes.Select(b =>
            $"{FichaDeApuracao.RotuloDaCaixa(b.Rotulo)}: {N(b.Cenario.VolumeVendasSwingMes)} vendido, imposto {N(b.Resultado.Imposto)}"));

    /// <summary>O mês ficou vazio mesmo tendo operações.</summary>
    private bool VazioComOperacoes => Atual is { SemOperacoes: true, OperacoesNoMes: > 0 };

    /// <summary>
    /// True when some warning is not already shown in the futures, term or lending notes, or when
    /// the month came out empty despite having operations.
    /// </summary>
    public bool TemAvisos => Atual is { } a && (AvisosForaDasNotas.Any() || VazioComOperacoes);

    /// <summary>
    /// The reason for an empty month, with a period added, comes first, followed by the remaining
    /// warnings, one per line.
    /// </summary>
    public string AvisosTxt => Atual is not { } a ? ""
        : string.Join(Environment.NewLine,
            (VazioComOperacoes ? new[] { a.RazaoDoVazio + "." } : System.Array.Empty<string>())
            .Concat(AvisosForaDasNotas));

    /// <summary>Os avisos da apuração que as notas de futuro, termo e aluguel ainda não mostram.</summary>
    private IEnumerable<string> AvisosForaDasNotas
    {
        get
        {
            if (Atual is not { } a) return Array.Empty<string>();
            // Sentences already printed inside the futures, term or lending notes are removed by
            // exact ordinal match. The generic futures sentence is also dropped when the futures
            // note is shown, because that note already says it.
            var nasNotas = new HashSet<string>(a.Futuros.Frases.Concat(a.Termo.Frases).Concat(a.Aluguel.Frases), StringComparer.Ordinal);
            return Atual.Avisos.Where(aviso => !nasNotas.Contains(aviso) && (!Atual.Futuros.TemFuturos || !aviso.StartsWith("Mercado futuro: o resultado nasce no encerramento", StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Keeps only the non-empty short forms. When any remain, the result starts with a line break
    /// so it can be appended under a note's text.
    /// </summary>
    private static string FrasesCurtas(IEnumerable<string> frases)
    {
        var curtas = frases.Select(FraseSemNorma.Curta)
            .Where(f => f.Length > 0).ToList();
        return curtas.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, curtas);
    }

    public string BaseFmt => N(Atual?.Base);
    public string PrejuizoCompensadoFmt => N(Atual?.PrejuizoCompensado);
    public string AliquotaFmt
    {
        get
        {
            if (Atual is not { } a) return "";
            // An empty rate list shows a dash. For example, 0.15 and 0.2 show as "15% e 20%".
            if (a.Aliquotas.Count == 0) return "—";
            return string.Join(" e ", a.Aliquotas.Select(x => (x * 100m).ToString("0.##", Br) + "%"));
        }
    }
    public string ImpostoFmt => N(Atual?.Imposto);
    public string IrrfFmt => N(Atual?.IrrfRetido);

    /// <summary>O IRRF de meses anteriores que abateu o imposto deste mês.</summary>
    private decimal IrrfAnteriorUsado => Atual is not { } a ? 0m
        : Math.Max(0, Math.Round(a.Imposto - a.IrrfRetido - a.DarfDevido, 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// The IRRF from earlier months is derived as tax minus retained IRRF minus DARF due, floored
    /// at zero. For example, tax 300, retained 20 and DARF 200 give 80,00.
    /// </summary>
    public string IrrfAnteriorUsadoFmt => N(IrrfAnteriorUsado);
    public bool TemIrrfAnteriorUsado => IrrfAnteriorUsado > 0;

    /// <summary>
    /// True when the month retained IRRF or left some to carry.
    /// </summary>
    public bool TemIrrf => (Atual?.IrrfRetido ?? 0m) > 0 || (Atual?.IrrfACompensar ?? 0m) > 0;

    public string IrrfACompensarFmt => N(Atual?.IrrfACompensar);

    public bool TemSaldoIrrf => (Atual?.IrrfACompensar ?? 0m) > 0;

    public string NotaDoIrrf =>
        "O IRRF é antecipação: o de day trade e o da operação comum abatem o imposto total do mês (operação comum mais day trade), como no programa da Receita; o do FII abate só o imposto do FII. O que sobra segue para os meses seguintes até dezembro. Ele não é custo da operação nem reduz a base de cálculo. O prejuízo, esse sim, só compensa o da mesma modalidade.";

    public string DarfDevidoFmt => N(Atual?.DarfDevido);

    public bool TemOpcoes => Atual?.Opcoes.TemOpcoes ?? false;
    public string OpcoesFmt => Atual is { } a ? N(a.Opcoes.ResultadoComum + a.Opcoes.ResultadoDayTrade) : "";
    public string OpcoesTxt
    {
        get
        {
            // The day-trade part appears only when its result or volume is non-zero, and the IRRF
            // part only when the two retained values sum to non-zero.
            if (Atual?.Opcoes is { TemOpcoes: true } o)
                return "Opções de ações no mês: operação comum " + N(Atual.Opcoes.ResultadoComum)
                    + (Atual.Opcoes.ResultadoDayTrade != 0 || Atual.Opcoes.VolumeDayTrade != 0 ? " · day trade " + N(Atual.Opcoes.ResultadoDayTrade) : "")
                    + (Atual.Opcoes.IrrfComum + Atual.Opcoes.IrrfDayTrade != 0 ? " · IRRF retido " + N(Atual.Opcoes.IrrfComum + Atual.Opcoes.IrrfDayTrade) : "")
                    + ". O resultado já está somado nas caixas acima; a venda de opção não entra no limite de isenção dos R$ 20 mil.";
            return "";
        }
    }

    public bool TemFuturos => Atual?.Futuros.TemFuturos ?? false;
    public string FuturosFmt => Atual is { } a ? N(a.Futuros.ResultadoComum + a.Futuros.ResultadoDayTrade) : "";
    public string FuturosTxt
    {
        get
        {
            // Same layout as the options note, with the short futures sentences appended below.
            if (Atual?.Futuros is { TemFuturos: true } f)
                return "Mercado futuro no mês: operação comum " + N(Atual.Futuros.ResultadoComum)
                    + (Atual.Futuros.ResultadoDayTrade != 0 || Atual.Futuros.VolumeDayTrade != 0 ? " · day trade " + N(Atual.Futuros.ResultadoDayTrade) : "")
                    + (Atual.Futuros.IrrfComum + Atual.Futuros.IrrfDayTrade != 0 ? " · IRRF retido " + N(Atual.Futuros.IrrfComum + Atual.Futuros.IrrfDayTrade) : "")
                    + ". O resultado nasce no encerramento da posição e já está somado nas caixas acima; o futuro não entra no limite de isenção dos R$ 20 mil."
                    + FrasesCurtas(Atual.Futuros.Frases);
            return "";
        }
    }

    public bool TemTermo => Atual?.Termo.TemTermo ?? false;
    public string TermoFmt => Atual is { } a ? N(a.Termo.ResultadoComum) : "";
    public string TermoTxt
    {
        get
        {
            // The term note has no day-trade part, only the common result and its IRRF.
            if (Atual?.Termo is { TemTermo: true } t)
                return "Termo de ações no mês: operação comum " + N(Atual.Termo.ResultadoComum)
                    + (Atual.Termo.IrrfComum != 0 ? " · IRRF retido " + N(Atual.Termo.IrrfComum) : "")
                    + ". O resultado nasce na liquidação, sem a isenção e fora do limite dos R$ 20 mil, e já está somado nas caixas acima."
                    + FrasesCurtas(Atual.Termo.Frases);
            return "";
        }
    }

    public bool TemAluguel => Atual?.Aluguel.TemTomador ?? false;
    /// <summary>
    /// True only when a borrowed position produced a result or IRRF. Otherwise the note describes
    /// an open short sale.
    /// </summary>
    public bool TemAluguelComResultado => Atual is { Aluguel: { TemTomador: true } a } && (a.ResultadoComum != 0 || a.ResultadoDayTrade != 0 || a.IrrfComum + a.IrrfDayTrade != 0);
    public string AluguelFmt => Atual is { } a ? N(a.Aluguel.ResultadoComum + a.Aluguel.ResultadoDayTrade) : "";
    public string AluguelTxt
    {
        get
        {
            // With no result yet, only the open short-sale sentence and its short sentences are
            // shown.
            if (Atual?.Aluguel is { TemTomador: true } t)
                return TemAluguelComResultado
                    ? "Ações tomadas em aluguel no mês: operação comum " + N(Atual.Aluguel.ResultadoComum)
                      + (Atual.Aluguel.ResultadoDayTrade != 0 || Atual.Aluguel.VolumeDayTrade != 0 ? " · day trade " + N(Atual.Aluguel.ResultadoDayTrade) : "")
                      + (Atual.Aluguel.IrrfComum + Atual.Aluguel.IrrfDayTrade != 0 ? " · IRRF retido " + N(Atual.Aluguel.IrrfComum + Atual.Aluguel.IrrfDayTrade) : "")
                      + ". O resultado da venda a descoberto nasce na recompra, sem a isenção, e já está somado nas caixas acima."
                      + FrasesCurtas(Atual.Aluguel.Frases)
                    : "Venda a descoberto em aberto: o resultado nasce na recompra." + FrasesCurtas(Atual.Aluguel.Frases);
            return "";
        }
    }

    /// <summary>
    /// Navegar returns null when the screen opened, or the reason it did not. Without a navigator,
    /// a fixed reason is used.
    /// </summary>
    public RelayCommand AbrirRetroativoCommand => _cmdAbrirRetroativo ??= new RelayCommand(() =>
    {
        var erro = Navegar is null ? "Esta tela não tem navegador." : Navegar("tela.retroativo-rv");
        if (erro is not null)
        {
            ResultadoGravar = "A tela dos DARFs em atraso não abriu: " + erro;
            OnPropertyChanged(nameof(ResultadoGravar));
        }
    });

    /// <summary>Abre outra tela pela rota; devolve <c>null</c> ou o motivo de não ter aberto.</summary>
    private Func<string, string?>? _navegar;
    /// <summary>
    /// Supplied by the host screen. Both navigation commands report a missing navigator instead of
    /// failing.
    /// </summary>
    public Func<string, string?>? Navegar { get => _navegar; set => _navegar = value; }

    /// <summary>
    /// Falls back to the edited Ano and Mes before anything is computed, so the header still shows
    /// the chosen month.
    /// </summary>
    public string CompetenciaTxt => Atual is { } a ? FichaDeApuracao.Competencia(a.Ano, a.Mes) : FichaDeApuracao.Competencia(Ano, Mes);

    /// <summary>
    /// Indexes RotulosDePessoa only within range, so 0 or any out-of-range index reads as
    /// consolidated.
    /// </summary>
    public string SubtituloTxt => CompetenciaTxt.Length == 0
        ? "Escolha o mês e clique em «Apurar o mês»."
        : "Competência: " + CompetenciaTxt + (PessoaEscolhida > 0 && PessoaEscolhida < RotulosDePessoa.Count ? " · " + RotulosDePessoa[PessoaEscolhida] : " · consolidado");
    public bool TemResultado => Atual is { SemOperacoes: false };

    /// <summary>O DARF já preparado para o mês e a pessoa da apuração da tela.</summary>
    private Darf? DarfDoMes => Atual is { } a ? _gerador.DoRecorte(M13Codigo.rv_6015, a.Ano, a.Mes, a.PessoaId) : null;

    /// <summary>
    /// Shown only when a DARF is due and not below the minimum. A paid or partly paid DARF shows
    /// the payment text instead of the due date. Each read queries the DARF for the month.
    /// </summary>
    public string VencimentoTxt => Atual is { } a && a.DarfDevido > 0 && !FichaDeApuracao.AbaixoDoMinimo(a.DarfDevido)
        ? (DarfDoMes is { Status: "pago" or "pago_parcial" } darf ? FichaDeApuracao.PagoEm(darf, a.DarfDevido)
            : FichaDeApuracao.Vencimento(a.Ano, a.Mes))
        : "";

    /// <summary>
    /// The order decides the case. An empty month with operations is neutral. No result is Nenhuma.
    /// A month without sales or below the minimum is neutral. A positive DARF means Recolher. A
    /// negative result means Compensar. For example, DARF 0 with result -100 gives Compensar.
    /// </summary>
    public SituacaoDaApuracao Situacao
    {
        get
        {
            // Mês vazio que teve operações: não é «sem operações».
            if (Atual is { } full && full.SemOperacoes && full.OperacoesNoMes > 0)
                return SituacaoDaApuracao.Neutra;

            if (Atual is not { SemOperacoes: false } a) return SituacaoDaApuracao.Nenhuma;
            if (MesSemVenda) return SituacaoDaApuracao.Neutra;

            // Abaixo do mínimo o DARF não se paga: soma ao próximo.
            if (FichaDeApuracao.AbaixoDoMinimo(a.DarfDevido)) return SituacaoDaApuracao.Neutra;

            if (a.DarfDevido > 0) return SituacaoDaApuracao.Recolher;
            if (a.ResultadoMes < 0) return SituacaoDaApuracao.Compensar;

            // Isento só quando todo lucro do mês está em caixa isenta.
            var comLucros = a.Baldes.Where(b => b.Cenario.Resultado > 0).ToList();
            // Isento only when at least one balde has profit and every profitable balde is exempt.
            // A month with only losses or zeros stays neutral.
            if (comLucros.Count > 0 && comLucros.All(b => b.Resultado.Isento))
                return SituacaoDaApuracao.Isento;

            return SituacaoDaApuracao.Neutra;
        }
    }

    public string SituacaoTxt
    {
        get
        {
            // For Recolher, a paid DARF replaces the generic text with the payment text.
            if (Situacao != SituacaoDaApuracao.Neutra)
                return Situacao == SituacaoDaApuracao.Recolher && FichaDeApuracao.Pago(DarfDoMes, Atual?.DarfDevido ?? 0m) is { } pago
                    ? pago
                    : FichaDeApuracao.Texto(Situacao, null);
            if (Atual is { SemOperacoes: true } a)
                return a.VendasForaDaApuracao > 0 ? "Vendas fora da apuração: falta a compra" : "Sem venda no mês";
            // Neutral months are told apart in order: no sales, DARF below the minimum, tax with
            // no DARF, then no tax at all.
            return MesSemVenda                                                           ? "Sem venda no mês"
                : FichaDeApuracao.AbaixoDoMinimo(Atual?.DarfDevido ?? 0m)                ? "Abaixo de R$ 10: soma ao próximo DARF"
                : (Atual?.Imposto ?? 0m) > 0                                             ? "Sem DARF no mês"
                : "Sem imposto no mês";
        }
    }

    public bool TemSituacao => Situacao is not SituacaoDaApuracao.Nenhuma;

    /// <summary>Há DARF a recolher e ele ainda não foi pago.</summary>
    public bool SituacaoRecolher => Situacao == SituacaoDaApuracao.Recolher && FichaDeApuracao.Pago(DarfDoMes) is null;

    public bool SituacaoIsento => Situacao == SituacaoDaApuracao.Isento;

    public bool SituacaoCompensar => Situacao == SituacaoDaApuracao.Compensar;

    /// <summary>As caixas de ações em operação comum — as que contam para o limite de isenção.</summary>
    private IEnumerable<BaldeRv> BaldesDeAcoes => Atual is { } a
        ? a.Baldes.Where(FichaDeApuracao.EhAcaoEmOperacaoComum)
        : Enumerable.Empty<BaldeRv>();

    /// <summary>
    /// Shown only for a real result that has at least one stock balde in common operation.
    /// </summary>
    public bool TemTermometro => TemResultado && BaldesDeAcoes.Any();

    /// <summary>Vendas do mês em ações em operação comum.</summary>
    public decimal VendasDeAcoes => Atual?.VendasDeAcoesEmOperacaoComum ?? 0m;

    /// <summary>Quanto das vendas de ações já ocupa o limite de isenção de R$ 20 mil (<c>LimiteDaIsencao</c>).</summary>
    public double FracaoDoLimite => (double)Math.Min(1m, VendasDeAcoes / LimiteDaIsencao);

    /// <summary>
    /// Strictly greater, so exactly 20.000,00 is still within the limit. FracaoDoLimite caps at 1:
    /// sales of 15000 give 0.75, and 30000 give 1.
    /// </summary>
    public bool PassouDoLimite => VendasDeAcoes > LimiteDaIsencao;
    public bool DentroDoLimite => !PassouDoLimite;

    /// <summary>
    /// The verdict follows whether any stock balde came out exempt, not PassouDoLimite.
    /// </summary>
    public string TermometroTxt => TemTermometro
        ? "Vendas de ações no mês: " + N(VendasDeAcoes) + " de " + N(LimiteDaIsencao) +
          (BaldesDeAcoes.Any(b => b.Resultado.Isento) ? " — dentro do limite: o lucro das ações no mês é isento." : " — acima do limite: o lucro das ações no mês é tributável.")
        : "";

    /// <summary>
    /// Saves the computed month after a chain of refusals: writing disabled, consolidated per-CPF,
    /// nothing computed, consolidated with two or more declarants, empty month, and an existing
    /// record. After saving, it links the record to a declaration when possible, recalculates later
    /// saved months and refreshes the pending list.
    /// </summary>
    public Apuracao Gravar()
    {
        ExigirEscrita();
        // With blocks showing, this always throws before Atual is checked.
        if (EhPorCpf)
            RecusarNoConsolidadoPorCpf(Ano, Mes, null);
        var m = Atual ?? throw new InvalidOperationException("Nada apurado.");
        RecusarNoConsolidadoPorCpf(m.Ano, m.Mes, m.PessoaId);
        if (m.PessoaId is null && new EspelhoDirpfService(_conn).Declarantes(m.Ano).Count >= 2)
            throw new InvalidOperationException("Há mais de um contribuinte: a apuração é de UMA pessoa (cada declarante tem a sua conta e a sua corretora). Escolha a pessoa no recorte e apure de novo — nada foi gravado.");
        if (m.SemOperacoes)
            throw new InvalidOperationException(m.RazaoDoVazio + " — não há retrato a gravar (um zero gravado trancaria a competência).");
        // COALESCE maps a null person to 0 on both sides, the same rule the repository filters
        // use, so a consolidated record is found as well.
        if (_conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM apuracao WHERE motor='rv' AND competencia_ano=@ano AND competencia_mes=@mes AND COALESCE(pessoa_id,0)=COALESCE(@pessoaId,0)",
                new { ano = m.Ano, mes = m.Mes, pessoaId = m.PessoaId }) > 0)
            throw new InvalidOperationException("Este mês JÁ tem apuração gravada nesta dimensão — nada foi sobrescrito (o gravado é o retrato do que o BRABELIX calculou naquele dia, não um rascunho). " +
                $"Use «Recomputar gravada» para atualizar o retrato de {m.Mes:D2}/{m.Ano}.");

        var declaracoes = _declaracoes.DoAno(m.Ano);
        // Links only when the year has exactly one declaration and, for a person, that person is
        // among its members. The consolidated view links whenever there is exactly one
        // declaration.
        var declaracao = declaracoes.Count == 1 ? declaracoes[0] : null;
        var foraDaDeclaracao = declaracao is not null && m.PessoaId is { } pid
            && new DeclaracaoMembroRepository(_conn).Da(declaracao.Id).All(x => x.PessoaId != pid);
        long? declaracaoId = declaracao is null || foraDaDeclaracao ? null : declaracao.Id;
        // Stores the saldo that SaldoParaGuardar decides the user typed, together with the label
        // string the service records with the computation.
        var gravada = _svc.Gravar(m with { SaldoInformado = SaldoParaGuardar(m) }, "2025.1-builtin", declaracaoId);

        var quem = m.PessoaId is null ? "de todos os contribuintes (consolidado)"
            : "de " + (Pessoas.FirstOrDefault(x => x.Id == m.PessoaId)?.Nome ?? "pessoa #" + m.PessoaId);
        // The message follows the declaration count: none, one that excludes the person, one that
        // was linked, or several that are left for the user to choose.
        ResultadoGravar = declaracoes.Count switch
        {
            0 => $"Apuração {m.Mes:D2}/{m.Ano} ({quem}) gravada sem ligar à declaração — ainda não há declaração de {m.Ano}; " +
                 "crie-a em Declarações e use «Ligar as apurações do ano».",
            1 when foraDaDeclaracao => $"Apuração {m.Mes:D2}/{m.Ano} ({quem}) gravada sem ligar à declaração — essa pessoa não é MEMBRO " +
                 $"da declaração de {m.Ano}; crie a declaração DELA para ligar.",
            1 => $"Apuração {m.Mes:D2}/{m.Ano} ({quem}) gravada e LIGADA à declaração de {m.Ano}{DeQuemEADeclaracao(declaracao!.Id)}.",
            _ => $"Apuração {m.Mes:D2}/{m.Ano} ({quem}) gravada sem ligar à declaração — há {declaracoes.Count} declarações de {m.Ano} " +
                 "e o BRABELIX não escolhe por ninguém; ligue em IRPF › Declarações.",
        };
        // Runs after the save, so later saved months are recalculated from the new one. The
        // message is kept for the batch and appended here.
        _vozDosSeguintes = RefazerOsSeguintes(m);
        ResultadoGravar += _vozDosSeguintes;
        OnPropertyChanged(nameof(ResultadoGravar));
        MemoriaAberta = false;
        RecalcularPendentes();
        return gravada;
    }

    /// <summary>
    /// Names the member with the "declarante" role. Returns empty when there is none or the name is
    /// blank.
    /// </summary>
    private string DeQuemEADeclaracao(long declaracaoId)
    {
        var declarante = new DeclaracaoMembroRepository(_conn).Da(declaracaoId)
            .FirstOrDefault(x => x.PapelNaDeclaracao == "declarante");
        var nome = declarante is null ? null : _pessoas.Obter(declarante.PessoaId)?.Nome;
        return string.IsNullOrWhiteSpace(nome) ? "" : " de «" + nome + "»";
    }

    /// <summary>
    /// The setter raises nothing, so every place that writes it raises the notification itself.
    /// </summary>
    public string? ResultadoGravar { get; private set; }

    /// <summary>
    /// A UNIQUE constraint failure from the database gets the same wording as the explicit
    /// duplicate check. Any other error is shown with its message.
    /// </summary>
    public RelayCommand GravarCommand => _cmdGravarCommand ??= new RelayCommand(() =>
    {
        try
        {
            Gravar();
        }
        catch (SqliteException e) when (e.Message.Contains("UNIQUE constraint failed"))
        {
            ResultadoGravar = "Este mês JÁ tem apuração gravada nesta dimensão — nada foi sobrescrito (o gravado é o retrato do que o BRABELIX calculou naquele dia, não um rascunho).";
            OnPropertyChanged(nameof(ResultadoGravar));
        }
        catch (Exception e)
        {
            ResultadoGravar = "Não foi possível gravar: " + e.Message;
            OnPropertyChanged(nameof(ResultadoGravar));
        }
    });

    /// <summary>"aaaa-mm" em "mm/aaaa"; o resto volta como veio.</summary>
    private static string CompetenciaFmt(string yyyyMm)
    {
        // Converts only a seven-character value with a dash at index 4. Null or any other shape is
        // returned unchanged.
        if (yyyyMm == null || yyyyMm.Length != 7 || yyyyMm[4] != '-') return yyyyMm;
        return yyyyMm.Substring(5, 2) + "/" + yyyyMm.Substring(0, 4);
    }

    /// <summary>
    /// When Barrado gives a reason, it is shown and nothing runs. On success, the prepared DARF
    /// becomes DarfParaPagar. On failure, DarfParaPagar keeps its previous value and the message is
    /// shown.
    /// </summary>
    public RelayCommand GerarDarfCommand => _cmdGerarDarfCommand ??= ComandoDeUmClique.Criar(() =>
    {
        if (Barrado(out var motivo))
        {
            ResultadoGravar = motivo;
            OnPropertyChanged(nameof(ResultadoGravar));
            return;
        }
        try
        {
            var darf = GerarDarf();
            ResultadoGravar = FraseDoDarf(darf);
            DarfParaPagar = darf;
        }
        catch (SqliteException e) when (e.Message.Contains("UNIQUE constraint failed"))
        {
            ResultadoGravar = "Já existe DARF deste (código, competência, recorte) — a base recusou o duplicado; nada foi preparado em dobro.";
        }
        catch (Exception e)
        {
            ResultadoGravar = e.Message;
        }
        OnPropertyChanged(nameof(ResultadoGravar));
    }, null);

    /// <summary>
    /// Rewrites the single saved record of the computed month with the current computation. It then
    /// syncs the DARF with the previous amount due and recalculates later saved months. It refuses
    /// an empty month, a month with no saved record, and a month with more than one.
    /// </summary>
    public Apuracao Recomputar()
    {
        ExigirEscrita();
        if (EhPorCpf)
            RecusarNoConsolidadoPorCpf(Ano, Mes, null);
        var m = Atual ?? throw new InvalidOperationException("Nada apurado — apure o mês antes de recomputar.");
        if (m.SemOperacoes)
            throw new InvalidOperationException(m.RazaoDoVazio + " — não há retrato novo a gravar (recomputar para ZERO apagaria o número verdadeiro).");

        var repositorio = new ApuracaoRepository(_conn);
        // Same matching as GravadaNoMes: rv engine, month, and person with null taken as 0.
        var doMes = repositorio.DoAno(m.Ano)
            .Where(a => a.Motor == "rv" && a.CompetenciaMes == m.Mes && a.PessoaId.GetValueOrDefault() == m.PessoaId.GetValueOrDefault())
            .ToList();
        var quem = m.PessoaId is null ? "de todos os contribuintes (consolidado)"
            : "de " + (Pessoas.FirstOrDefault(x => x.Id == m.PessoaId)?.Nome ?? "pessoa #" + m.PessoaId);
        if (doMes.Count == 0)
            throw new InvalidOperationException($"O mês {m.Mes:D2}/{m.Ano} ({quem}) não tem apuração GRAVADA — recompute reescreve um " +
                "retrato existente; para o primeiro, use Gravar.");
        if (doMes.Count > 1)
            throw new InvalidOperationException($"Há {doMes.Count} apurações reescrevíveis de {m.Mes:D2}/{m.Ano} ({quem}) — o BRABELIX não " +
                "escolhe qual. Hoje NÃO existe porta para desligar/excluir apuração gravada; o conserto é fatia nomeada na FILA.");

        var gravada = doMes[0];
        // Read before the record is overwritten, so the message can compare the old values with
        // the new ones.
        var compensadoAntes = PrejuizoCompensadoDe(gravada.ComputadoJson);
        var devidoAntes = DevidoDe(gravada.ComputadoJson);
        repositorio.Recompute(gravada.Id, _svc.ComputadoJson(m with { SaldoInformado = SaldoParaGuardar(m) }, "2025.1-builtin"));
        var sobreODarf = SincronizarDarf(m, devidoAntes);

        // Pieces are added only when they apply: a note that the declared value was left alone, a
        // changed compensated loss, a changed DARF, the DARF sync text and the later-month
        // recalculation text.
        ResultadoGravar = string.Concat(
            $"Apuração {m.Mes:D2}/{m.Ano} ({quem}) RECALCULADA — o valor gravado foi " +
            $"reescrito pelo cálculo desta versão (prejuízo compensado: {N(m.PrejuizoCompensado)})",
            gravada.DeclaradoJson is null ? "." : "; o DECLARADO ficou intocado.",
            compensadoAntes is { } compensado && compensado != m.PrejuizoCompensado
                ? " O gravado anterior compensava " + N(compensado) + " de prejuízo — o arrasto vem do campo «prejuízo acumulado» da tela: confira-o antes de confiar neste número."
                : "",
            devidoAntes is { } devido && Math.Round(devido, 2, MidpointRounding.AwayFromZero) != m.DarfDevido
                ? $" O DARF gravado era {N(Math.Round(devido, 2, MidpointRounding.AwayFromZero))} e passou a {N(m.DarfDevido)}."
                : "",
            sobreODarf,
            RefazerOsSeguintes(m));
        // Cleared because the saved record now matches what is on screen.
        DiferencaDaGravada = "";
        OnPropertyChanged(nameof(ResultadoGravar));
        return gravada;
    }

    /// <summary>
    /// Reads "prejuizo_compensado". A missing key or unreadable JSON gives null, which skips the
    /// comparison text.
    /// </summary>
    private static decimal? PrejuizoCompensadoDe(string computadoJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(computadoJson);
            return doc.RootElement.TryGetProperty("prejuizo_compensado", out var campo) ? campo.GetDecimal() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Passes the previous amount due, so the generator can compare it with the new one for this
    /// month and person.
    /// </summary>
    private string SincronizarDarf(ApuracaoMes m, decimal? devidoAnterior)
        => _gerador.Sincronizar(M13Codigo.rv_6015, m.Ano, m.Mes, m.DarfDevido, m.PessoaId, null, devidoAnterior);

    /// <summary>
    /// Reads "imposto_a_pagar" as the previously saved DARF amount. A missing key or bad JSON gives
    /// null.
    /// </summary>
    private static decimal? DevidoDe(string computadoJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(computadoJson);
            return doc.RootElement.TryGetProperty("imposto_a_pagar", out var campo) ? campo.GetDecimal() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A SqliteException whose message contains "R-IMU-1" gets the delivered-declaration
    /// explanation. Any other failure is shown with its message.
    /// </summary>
    public RelayCommand RecomputarCommand => _cmdRecomputarCommand ??= new RelayCommand(() =>
    {
        try
        {
            Recomputar();
        }
        catch (SqliteException e) when (e.Message.Contains("R-IMU-1"))
        {
            ResultadoGravar = "Esta apuração está LIGADA a uma declaração ENTREGUE — o retrato que foi à Receita não se reescreve (R-IMU-1); retificadora é outra declaração.";
            OnPropertyChanged(nameof(ResultadoGravar));
        }
        catch (Exception e)
        {
            ResultadoGravar = "Não foi possível recomputar: " + e.Message;
            OnPropertyChanged(nameof(ResultadoGravar));
        }
    });

    /// <summary>
    /// Deletes saved records only for a month that is now empty. Refusals come back as messages
    /// rather than exceptions: a month with operations, no saved record, or any declared record.
    /// The DARF for the month is removed as well, and later saved months are listed so the user can
    /// recompute them.
    /// </summary>
    public string ApagarGravada()
    {
        ExigirEscrita();
        var m = Atual ?? throw new InvalidOperationException("Nada apurado — apure o mês antes de apagar a gravada.");
        var quem = m.PessoaId is null ? "de todos os contribuintes (consolidado)"
            : "de " + (Pessoas.FirstOrDefault(x => x.Id == m.PessoaId)?.Nome ?? "pessoa #" + m.PessoaId);
        if (!m.SemOperacoes)
            return $"O mês {m.Mes:D2}/{m.Ano} ({quem}) TEM operações — este gesto só apaga o retrato de um mês que ficou VAZIO. " +
                   "Para reescrever o número com o cálculo desta versão, use «Recomputar gravada». Nada foi apagado.";

        var repositorio = new ApuracaoRepository(_conn);
        var daPessoa = repositorio.DoAno(m.Ano)
            .Where(a => a.Motor == "rv" && a.PessoaId.GetValueOrDefault() == m.PessoaId.GetValueOrDefault())
            .ToList();
        var doMes = daPessoa.Where(a => a.CompetenciaMes == m.Mes).ToList();
        if (doMes.Count == 0)
            return $"O mês {m.Mes:D2}/{m.Ano} ({quem}) não tem apuração GRAVADA — nada a apagar.";
        // One declared record blocks the whole deletion, even if other records of the month are
        // not declared.
        if (doMes.Any(a => a.DeclaradoJson is not null))
            return $"A apuração de {m.Mes:D2}/{m.Ano} ({quem}) está DECLARADA — o retrato que foi à Receita não se apaga por aqui. Nada foi apagado.";

        // Every matching record of the month is deleted, not just the first.
        foreach (var apuracao in doMes)
            repositorio.Excluir(apuracao.Id);
        var sobreODarf = _gerador.Apagar(M13Codigo.rv_6015, m.Ano, m.Mes, m.PessoaId, null);
        // Later months of the same person and year are deduplicated, for example "04/..." once
        // even if it has two records.
        var seguintes = daPessoa.Where(a => a.CompetenciaMes > m.Mes)
            .Select(a => $"{a.CompetenciaMes:D2}/{m.Ano}").Distinct().ToList();
        var avisoDosSeguintes = seguintes.Count == 0 ? ""
            : " Há apuração gravada de " + string.Join(", ", seguintes) + " desta pessoa: o IRRF e o prejuízo passam de um mês para o outro — apure cada um deles e use «Recomputar gravada» para o retrato acompanhar.";
        return $"Apuração {m.Mes:D2}/{m.Ano} ({quem}) apagada — o mês ficou sem operações e o retrato gravado não tinha mais fato por trás."
            + sobreODarf + avisoDosSeguintes;
    }

    /// <summary>
    /// Runs RecalcularPendentes afterwards, because a deleted month may now count as pending.
    /// </summary>
    public RelayCommand ApagarGravadaCommand => _cmdApagarGravadaCommand ??= new RelayCommand(() =>
    {
        try
        {
            ResultadoGravar = ApagarGravada();
        }
        catch (Exception e)
        {
            ResultadoGravar = "Não foi possível apagar: " + e.Message;
        }
        OnPropertyChanged(nameof(ResultadoGravar));
        RecalcularPendentes();
    });

    private string AvisoDaPendencia()
    {
        // Warns only when some sales were left out for lack of a purchase, since the DARF may then
        // be too small.
        if (Atual is not { VendasForaDaApuracao: > 0 } a) return "";
        return " Atenção: " + Plural.De(a.VendasForaDaApuracao, "venda do mês ficou", "vendas do mês ficaram")
            + " fora da apuração porque falta a compra; o DARF pode estar menor que o devido. Registre a compra (ou a posição de abertura) em Operações e apure de novo antes de pagar.";
    }

    /// <summary>
    /// Checks the saved record of the month. With no record, it asks the user to save it. With a
    /// record that has no declaration link, it explains how to link one. With a linked record, it
    /// returns empty.
    /// </summary>
    private string AvisoDeNaoLigada()
    {
        if (Atual is not { } m) return "";
        var gravada = new ApuracaoRepository(_conn).DoAno(m.Ano)
            .FirstOrDefault(a => a.Motor == "rv" && a.CompetenciaMes == m.Mes && a.PessoaId.GetValueOrDefault() == m.PessoaId.GetValueOrDefault());
        if (gravada is null)
            return " A apuração deste mês ainda não foi gravada: grave-a para ela ir ao espelho da declaração.";
        if (gravada.DeclaracaoId.HasValue) return "";
        return $" A apuração de {m.Mes:D2}/{m.Ano} não está ligada a uma declaração: crie a de {m.Ano} em IRPF › Declarações e use «Ligar as apurações do ano» — " +
               "senão ela não chega à ficha de Renda Variável.";
    }

    /// <summary>
    /// Prepares the DARF from the computed month after the same refusals as Gravar. A consolidated
    /// request is also refused when more than one owner with a non-null id sold in the month.
    /// </summary>
    public Darf GerarDarf()
    {
        ExigirEscrita();
        if (EhPorCpf)
            RecusarNoConsolidadoPorCpf(Ano, Mes, null);
        var a = Atual ?? throw new InvalidOperationException("Nada apurado.");
        RecusarNoConsolidadoPorCpf(a.Ano, a.Mes, a.PessoaId);
        if (a.PessoaId is null && _conn.ExecuteScalar<long>(
                "SELECT count(DISTINCT c.pessoa_id) FROM operacao o JOIN conta c ON c.id = o.conta_id WHERE o.tipo='venda' AND substr(o.data,1,7)=@mes AND c.pessoa_id IS NOT NULL",
                new { mes = $"{a.Ano:D4}-{a.Mes:D2}" }) > 1)
            throw new InvalidOperationException($"Em {a.Mes:D2}/{a.Ano} houve vendas de mais de uma pessoa, e o DARF é por CPF. " +
                "Escolha a pessoa no campo acima, apure de novo e prepare o DARF de cada uma.");
        // Passes the tax and the retained IRRF alongside the amount due, together with the month
        // and person.
        return _gerador.Gerar(M13Codigo.rv_6015, a.Ano, a.Mes, a.DarfDevido, a.PessoaId, a.Imposto, a.IrrfRetido, null);
    }

    /// <summary>
    /// The competence is shown as mm/aaaa, and the unsaved-or-unlinked and missing-purchase
    /// warnings are appended.
    /// </summary>
    private string FraseDoDarf(Darf d)
        => $"DARF {d.Codigo} de {CompetenciaFmt(d.Competencia)} preparado: {N(d.Valor)} (vence {DataDoDominio.ParaTela(d.Vencimento)})."
           + AvisoDeNaoLigada() + AvisoDaPendencia();

    public IReadOnlyList<MesDeRvPendente> MesesPendentes => _pendentes;

    public bool TemMesesPendentes => _pendentes.Count > 0;

    public string MesesPendentesTxt => _pendentes.Count == 0 ? ""
        : Plural.De(_pendentes.Count, "mês com venda e sem apuração gravada", "meses com venda e sem apuração gravada")
          + ": " + MesesDeRvPendentes.PorExtenso(_pendentes) + ".";

    /// <summary>
    /// The button label names the month when only one is pending, and the count otherwise.
    /// </summary>
    public string RotuloDoLote => _pendentes.Count == 1
        ? "Apurar e gravar " + _pendentes[0].Competencia
        : $"Apurar e gravar os {_pendentes.Count} meses pendentes";

    /// <summary>
    /// Lists the pending months for the year in _ano and the current person, bounded by today. A
    /// database error leaves the list empty. Its four display properties are raised because they
    /// read the field.
    /// </summary>
    private void RecalcularPendentes()
    {
        try { _pendentes = MesesDeRvPendentes.DoRecorte(_conn, _ano, PessoaDoRecorte, _hojeIso); }
        catch (SqliteException) { _pendentes = Array.Empty<MesDeRvPendente>(); }
        foreach (var p in new[] { nameof(MesesPendentes), nameof(TemMesesPendentes), nameof(MesesPendentesTxt), nameof(RotuloDoLote) })
            OnPropertyChanged(p);
    }

    /// <summary>O índice da pessoa na lista do campo Contribuinte (0 = consolidado).</summary>
    private int IndiceDaPessoa(long? pessoaId)
    {
        // A null id or an id not in Pessoas maps to 0, the consolidated view.
        if (pessoaId is not { } p) return 0;
        var achada = Pessoas.Select((x, i) => (Pessoa: x, Indice: i)).FirstOrDefault(t => t.Pessoa.Id == p);
        return achada.Pessoa is null ? 0 : achada.Indice + 1;
    }

    /// <summary>
    /// Computes and saves the months in person, year and month order, so each fill reads the month
    /// saved just before it. The loop stops at the first failure, and earlier saves are kept. The
    /// screen ends on the last month processed.
    /// </summary>
    public ResultadoDoLote ApurarEGravarEmLote(IEnumerable<MesDeRvPendente> meses)
    {
        ExigirEscrita();
        var gravados = new List<string>();
        string? parada = null;
        var comDarf = new List<string>();
        var vozDosSeguintes = "";
        // Em ordem de pessoa e de competência: o prejuízo e o IRRF de cada mês seguem para o seguinte.
        var ordem = meses.OrderBy(m => m.PessoaId.GetValueOrDefault()).ThenBy(m => m.Ano).ThenBy(m => m.Mes).ToList();
        foreach (var pendente in ordem)
        {
            PessoaEscolhida = IndiceDaPessoa(pendente.PessoaId);
            Ano = pendente.Ano;
            Mes = pendente.Mes;
            // Called explicitly as well, because the setters refill only on a change and two
            // months in a row may share the person or year.
            PreencherDaUltimaGravada();
            Apurar(Ano, Mes, PrejuizoAcumulado, PessoaDoRecorte);
            try
            {
                Gravar();
                vozDosSeguintes += _vozDosSeguintes;
                gravados.Add(pendente.Competencia + " (DARF devido " + DarfDevidoFmt + ")");
                // Lists only months whose DARF is due and not below the minimum.
                if (Atual is { } a && a.DarfDevido > 0 && !FichaDeApuracao.AbaixoDoMinimo(a.DarfDevido))
                    comDarf.Add(pendente.Competencia);
            }
            catch (Exception e)
            {
                parada = pendente.Competencia + ": " + e.Message;
                break;
            }
        }

        var texto = gravados.Count == 0 ? "Nenhum mês foi gravado."
            : "Gravadas, em ordem: " + string.Join(", ", gravados) + ". O prejuízo e o IRRF de cada mês seguiram para o seguinte.";
        if (parada is not null)
            texto += " Parou em " + parada + " Os meses seguintes ficaram para depois: corrija este e use o botão de novo.";
        if (comDarf.Count > 0)
            texto += " Com DARF a pagar: " + string.Join(", ", comDarf) + ". Abra cada um e use «Gravar e preparar o DARF».";
        // An empty input replaces the whole text, so "Nenhum mês foi gravado." never appears for
        // it.
        if (ordem.Count == 0)
            texto = "Não há mês pendente neste recorte.";
        texto += vozDosSeguintes;
        ResultadoGravar = texto;
        OnPropertyChanged(nameof(ResultadoGravar));
        RecalcularPendentes();
        return new ResultadoDoLote(gravados, parada, texto);
    }

    /// <summary>
    /// Passes the current pending snapshot. Errors raised before the loop, such as the write check,
    /// are shown here.
    /// </summary>
    public RelayCommand ApurarEGravarPendentesCommand => _cmdApurarEGravarPendentes ??= new RelayCommand(() =>
    {
        try
        {
            ApurarEGravarEmLote(_pendentes);
        }
        catch (Exception e)
        {
            ResultadoGravar = "Não foi possível gravar os meses pendentes: " + e.Message;
            OnPropertyChanged(nameof(ResultadoGravar));
        }
    });

    /// <summary>Abre a tela na competência (e na pessoa) pedida pela tela anterior e apura.</summary>
    public ApuracaoRvViewModel AbrirSobre(ItemSelecionado sobre)
    {
        // Returns this for chaining. A missing request leaves the screen unchanged.
        var pedido = RotaComCompetencia.LerPedido(sobre);
        if (pedido is null) return this;
        if (pedido.TemPessoa)
        {
            // An explicit request overrides the constructor's single-owner suggestion, so the
            // suggestion and its stamp are cleared.
            PessoaEscolhida = IndiceDaPessoa(pedido.PessoaId);
            SugestaoDePessoa = "";
            OnPropertyChanged(nameof(SugestaoDePessoa));
            OnPropertyChanged(nameof(TemSugestaoDePessoa));
        }
        Ano = pedido.Ano;
        Mes = pedido.Mes;
        // Reuses the previous-month notice to tell the user the competence came from the previous
        // screen.
        AberturaNoAnterior = $"Aberta em {pedido.Mes:D2}/{pedido.Ano}, a competência pedida pela tela anterior.";
        _carimboDoMes = $"aberta em {pedido.Mes:D2}/{pedido.Ano}, a competência pedida";
        OnPropertyChanged(nameof(AberturaNoAnterior));
        OnPropertyChanged(nameof(TemAberturaNoAnterior));
        NotificarCarimbo();
        // Computes at once, with the saldos that the Ano and Mes setters just filled.
        Apurar(Ano, Mes, PrejuizoAcumulado, PessoaDoRecorte);
        return this;
    }

    public Darf? DarfParaPagar
    {
        get => _darfParaPagar;
        private set { if (SetProperty(ref _darfParaPagar, value)) OnPropertyChanged(nameof(TemDarfParaPagar)); }
    }

    public bool TemDarfParaPagar => DarfParaPagar is not null;

    /// <summary>
    /// Hands GravarEPrepararDarf the saved state read at click time, along with delegates to save,
    /// to prepare the DARF, to phrase it and to find an existing one. Atual is captured before the
    /// save. The outcome sets both the message and DarfParaPagar.
    /// </summary>
    public RelayCommand GravarEPrepararDarfCommand => _cmdGravarEPrepararDarf ??= ComandoDeUmClique.Criar(() =>
    {
        if (Barrado(out var motivo))
        {
            ResultadoGravar = motivo;
            OnPropertyChanged(nameof(ResultadoGravar));
            return;
        }
        var m = Atual;
        var desfecho = GravarEPrepararDarf.Executar(TemGravadaNoMes,
            () => { Gravar(); return ResultadoGravar ?? ""; },
            GerarDarf,
            FraseDoDarf,
            () => m is null ? null : _gerador.DoRecorte(M13Codigo.rv_6015, m.Ano, m.Mes, m.PessoaId));
        ResultadoGravar = desfecho.Texto;
        OnPropertyChanged(nameof(ResultadoGravar));
        DarfParaPagar = desfecho.Darf;
    }, null);

    /// <summary>
    /// Does nothing without a prepared DARF. Otherwise it navigates to that DARF's route and
    /// reports any failure.
    /// </summary>
    public RelayCommand PagarEsteDarfCommand => _cmdPagarEsteDarf ??= new RelayCommand(() =>
    {
        if (DarfParaPagar is not { } darf) return;
        var erro = Navegar is null ? "Esta tela não tem navegador." : Navegar(RotaComCompetencia.DoDarf(darf));
        if (erro is not null)
        {
            ResultadoGravar = "A tela de DARFs não abriu: " + erro;
            OnPropertyChanged(nameof(ResultadoGravar));
        }
    });

    public bool MemoriaAberta { get => _memoriaAberta; set => SetProperty(ref _memoriaAberta, value); }

    public bool MaisAcoesAbertas { get => _maisAcoesAbertas; set => SetProperty(ref _maisAcoesAbertas, value); }

    /// <summary>
    /// Null shows as a dash. For example, 1234.5 shows as "1.234,50" in pt-BR.
    /// </summary>
    private static string N(decimal? v) => v.HasValue ? v.Value.ToString("N2", Br) : "—";

    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// The monthly stock-sales exemption threshold used by the thermometer properties.
    /// </summary>
    private const decimal LimiteDaIsencao = 20000m;

    /// <summary>
    /// Returned by the batch: the saved entries, the first failure if any, and the full message.
    /// </summary>
    public sealed record ResultadoDoLote(IReadOnlyList<string> Gravados, string? Parada, string Texto);
}
