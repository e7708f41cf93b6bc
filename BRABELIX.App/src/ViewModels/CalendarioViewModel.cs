/*
 * Drives a calendar screen with a month grid of days and a twelve-month year view, each showing
 * projected balances and scheduled items (compromissos), plus a side panel for one chosen day
 * where an item can be settled (baixa). Recarregar rebuilds the grid from PrevisaoService, or from
 * SaldoEmContaService when a person cut (recorte) is active and no single account is chosen.
 * CarregarDoDia fills the panel lists. Settling goes through ExecutarBaixa, which may stop with a
 * question about linking to a statement entry. The ids in _linhaDoRetorno and _baixaEmConfirmacao
 * decide which panel row shows the result or the inline value form, and MarcarAsLinhas copies them
 * onto the rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Data.Infra;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed class CalendarioViewModel : ViewModelBase
{
    /// <summary>
    /// Used for every money string, so values show in the pt-BR N2 style, e.g. 1234.5 becomes
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new CultureInfo("pt-BR");
    private readonly BRABELIX.Data.Services.PrevisaoService _previsao;
    private readonly BaixaDePrevistoService _baixa;
    private readonly ContaRepository _contas;
    private readonly LancamentoRepository _lanc;
    /// <summary>
    /// Today's date as yyyy-MM-dd; the value "0001-01-01" means no date was given, which hides the
    /// overdue notice and makes settling use the machine's date.
    /// </summary>
    private readonly string _hojeIso;
    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;
    private static readonly string[] NomesDeMes =
    [
        "janeiro", "fevereiro", "março", "abril", "maio", "junho",
        "julho", "agosto", "setembro", "outubro", "novembro", "dezembro",
    ];

    /// <summary>
    /// Ids of the active accounts loaded in the constructor; NoRecorte uses it to drop items of
    /// inactive accounts when no account is chosen.
    /// </summary>
    private readonly HashSet<long> _ativas;
    private string? _diaSelecionado;
    /// <summary>
    /// Id of the panel row that should show the last result inline instead of in the footer.
    /// </summary>
    private long? _linhaDoRetorno;
    private RelayCommand? _cmdAnteriorCommand;
    private RelayCommand? _cmdSeguinteCommand;
    private RelayCommand? _cmdAlternarVisaoCommand;
    private RelayCommand<int?>? _cmdAbrirMesCommand;
    private RelayCommand<string?>? _cmdAbrirDiaCommand;
    private RelayCommand? _cmdFecharDiaCommand;
    private RelayCommand<long?>? _cmdBaixarCommand;
    /// <summary>
    /// Id of the item whose inline value-confirmation form is open; null when no form is open.
    /// </summary>
    private long? _baixaEmConfirmacao;
    /// <summary>
    /// Value typed for a settlement still in progress, kept so that BaixarSemExtrato can reuse it
    /// after the service asked about a statement match.
    /// </summary>
    private (long previstoId, decimal valor)? _valorDaBaixaPendente;
    private RelayCommand<long?>? _cmdAbrirBaixa;
    private RelayCommand? _cmdConfirmarBaixa;
    private RelayCommand? _cmdCancelarBaixa;
    private PerguntaDaLigacaoVM? _perguntaDaLigacao;
    private string? _recorte;
    private SaldoEmContaService? _emConta;
    private RelayCommand<long?>? _cmdAbrirCartao;
    private RelayCommand<long?>? _cmdPagarODarf;
    private string _baixaValor = "";
    private string _baixaTitulo = "";
    /// <summary>
    /// Accounts that belong to the current recorte; only read when _recorte is set.
    /// </summary>
    private IReadOnlySet<long> _contasDaPessoa = new HashSet<long>();

    public IReadOnlyList<string> DiasDaSemana { get; } = ["dom", "seg", "ter", "qua", "qui", "sex", "sáb"];
    public ObservableCollection<DiaDoCalendario> Dias { get; } = new();
    public ObservableCollection<MesDoAno> Meses { get; } = new();
    public ObservableCollection<PrevistoLinhaVM> DoDia { get; } = new();
    public ObservableCollection<LancadoDoDiaVM> LancadosDoDia { get; } = new();
    public ObservableCollection<FaturaDoDiaVM> FaturasDoDia { get; } = new();

    private bool _emAgenda;
    /// <summary>
    /// When the calendar sits inside the Agenda screen, its own header is hidden.
    /// </summary>
    public bool EmAgenda { get => _emAgenda; set { if (SetProperty(ref _emAgenda, value)) OnPropertyChanged(nameof(MostraCabecalhoProprio)); } }
    public bool MostraCabecalhoProprio => !_emAgenda;

    private bool _visaoAnual;

    /// <summary>
    /// The accounts and labels must be built before Recarregar runs, because the filters in
    /// Recarregar read Contas and _ativas.
    /// </summary>
    public CalendarioViewModel(SqliteConnection conn, int ano, int mes, string? hojeIso = null)
    {
        _conn = conn;
        _previsao = new BRABELIX.Data.Services.PrevisaoService(conn);
        _baixa = new BaixaDePrevistoService(conn);
        _contas = new ContaRepository(conn); _lanc = new LancamentoRepository(conn);
        _hojeIso = hojeIso ?? "0001-01-01";
        Ano = ano;
        Mes = mes;

        Contas = _contas.Listar().Where(c => c.Ativa).ToList();
        _ativas = Contas.Select(c => c.Id).ToHashSet();
        // Label 0 means all accounts, so label i maps to Contas[i - 1]; ContaDoFiltro relies on
        // this offset.
        RotulosDeConta = ["Todas as contas", .. Contas.Select(c => c.Nome)];
        Recarregar();
    }

    public int Ano { get; private set; }
    public int Mes { get; private set; }

    public string TituloMes => $"{NomesDeMes[Mes - 1]} de {Ano}";
    public string TituloAno => $"{Ano}";
    public bool VisaoAnual { get => _visaoAnual; set { if (SetProperty(ref _visaoAnual, value)) { OnPropertyChanged(nameof(VisaoMensal)); Recarregar(); } } }
    public bool VisaoMensal => !_visaoAnual;
    public string TituloDoPeriodo => VisaoAnual ? TituloAno : TituloMes;
    public string IdDoTituloDoPeriodo => VisaoAnual ? "cal-titulo-ano" : "cal-titulo";
    public string PeriodoDasSetas => VisaoAnual ? "o ano" : "o mês";
    public IReadOnlyList<Conta> Contas { get; private set; }
    public IReadOnlyList<string> RotulosDeConta { get; private set; }
    private int _contaEscolhida;
    /// <summary>
    /// A new choice rebuilds both the grid and the open day panel, so both follow the same filter.
    /// </summary>
    public int ContaEscolhida { get => _contaEscolhida; set { if (SetProperty(ref _contaEscolhida, value)) { Recarregar(); CarregarDoDia(); } } }

    /// <summary>
    /// Any index outside 1..Contas.Count, including the default 0, means no account filter.
    /// </summary>
    private long? ContaDoFiltro => _contaEscolhida < 1 || _contaEscolhida > Contas.Count ? null : Contas[_contaEscolhida - 1].Id;

    /// <summary>
    /// With an account chosen, only its items pass. Without one, an item passes when it has no
    /// account or an active one, and also belongs to the recorte when one is set.
    /// </summary>
    private bool NoRecorte(Previsto p) => ContaDoFiltro is long c
        ? p.ContaId == c
        : (p.ContaId is not long sem || _ativas.Contains(sem)) && NaPessoa(p);

    public bool TemLancadosNoDia => _diaSelecionado != null && LancadosDoDia.Count > 0;
    public string? DiaSelecionado { get => _diaSelecionado; private set { SetProperty(ref _diaSelecionado, value); foreach (var n in new[] {nameof(TituloDoDia), nameof(TemDiaAberto), nameof(SemDiaAberto), nameof(DiaSemCompromisso), nameof(TemLancadosNoDia)}) OnPropertyChanged(n); } }
    public bool TemDiaAberto => _diaSelecionado is not null;
    public bool SemDiaAberto => _diaSelecionado is null;
    /// <summary>
    /// A future selected day that holds a card instalment among its entries still counts as having
    /// commitments, even when DoDia and FaturasDoDia are empty.
    /// </summary>
    public bool DiaSemCompromisso => _diaSelecionado is not null && DoDia.Count == 0 && FaturasDoDia.Count == 0 && !LancadosDoDia.Any(l => l.EhParcela && string.CompareOrdinal(_diaSelecionado, _hojeIso) > 0);
    /// <summary>
    /// If the stored day can't be parsed, the raw string is shown as the title.
    /// </summary>
    public string TituloDoDia => _diaSelecionado is null ? "" : DateTime.TryParse(_diaSelecionado, out var d) ? $"Compromissos de {d:dd/MM/yyyy}" : _diaSelecionado;

    public bool SemCompromissos => Quantos == 0 && Dias.All(d => !d.TemCompromisso);
    public string MensagemVazio => VisaoAnual ? $"Nenhum compromisso em {Ano}; o saldo projetado de cada mês segue o que vem de antes." : $"Nenhum compromisso em {TituloMes}; o saldo projetado de cada dia segue o que vem de antes.";

    public string VencidosFmt
    {
        get
        {
            // The notice is skipped when today is unknown or an account is chosen, since
            // VencidosDoRecorte counts across the whole cut and ignores the account filter.
            if (_hojeIso == "0001-01-01" || ContaDoFiltro is not null) return "";
            var n = VencidosDoRecorte();
            return n switch
            {
                0 => "",
                1 => "O compromisso vencido e ainda não baixado já conta como pago: por isso o número de hoje difere do saldo real.",
                _ => $"Os {n} compromissos vencidos e ainda não baixados já contam como pagos: por isso o número de hoje difere do saldo real.",
            };
        }
    }

    public bool TemVencidos => VencidosFmt.Length > 0;
    public int Quantos { get; private set; }
    public string? Aviso { get; private set; }
    public string? Resultado { get; private set; }
    public bool TemResultado => !string.IsNullOrEmpty(Resultado);
    public string? ResultadoNoPe => ResultadoNaLinha ? null : Resultado;
    public PerguntaDaLigacaoVM? PerguntaNoPe => ResultadoNaLinha ? null : PerguntaDaLigacao;
    public bool TemPerguntaNoPe => PerguntaNoPe is not null;
    /// <summary>
    /// True only while the row named by _linhaDoRetorno is still listed in DoDia; then the footer
    /// copies of the result and the question are hidden so they appear only once.
    /// </summary>
    public bool ResultadoNaLinha
    {
        get
        {
            return _linhaDoRetorno is { } id && DoDia.Any(l => l.Id == id);
        }
    }

    /// <summary>
    /// Rows are records, so a changed flag needs a copy made with `with`, placed back at the same
    /// index. A row is only replaced when its flags differ, which avoids needless collection-change
    /// events. Pointing the row at this view model lets it reach the settle and result bindings.
    /// </summary>
    private void MarcarAsLinhas()
    {
        for (var i = 0; i < DoDia.Count; i++)
        {
            var l = DoDia[i];
            var emBaixa = _baixaEmConfirmacao is { } bid && l.Id == bid;
            var tem = _linhaDoRetorno is { } lid && l.Id == lid;
            if (l.EmBaixaNoCalendario != emBaixa || l.TemRetornoNoCalendario != tem)
                DoDia[i] = l with { BaixaNoCalendario = emBaixa ? this : null, RetornoNoCalendario = tem ? this : null };
        }
        // The footer properties depend on whether the return row is in the list, so they are
        // raised after each pass.
        foreach (var n in new[] { nameof(ResultadoNaLinha), nameof(ResultadoNoPe), nameof(PerguntaNoPe), nameof(TemPerguntaNoPe) }) OnPropertyChanged(n);
    }

    public RelayCommand AnteriorCommand =>
        _cmdAnteriorCommand ??= new RelayCommand(() => Andar(-1));
    public RelayCommand SeguinteCommand =>
        _cmdSeguinteCommand ??= new RelayCommand(() => Andar(1));

    public RelayCommand AlternarVisaoCommand =>
        _cmdAlternarVisaoCommand ??= new RelayCommand(() => VisaoAnual = !VisaoAnual);

    /// <summary>
    /// In the month view the step goes through DateTime from day 1, so month 12 plus one becomes
    /// month 1 of the next year. Leaving the period also closes the day panel and any open
    /// confirmation before the reload.
    /// </summary>
    private void Andar(int passo)
    {
        if (VisaoAnual) Ano += passo;
        else
        {
            var d = new DateTime(Ano, Mes, 1).AddMonths(passo);
            Ano = d.Year;
            Mes = d.Month;
        }
        DoDia.Clear();
        LancadosDoDia.Clear();
        DiaSelecionado = null;
        _linhaDoRetorno = null;
        BaixaEmConfirmacao = null;
        Recarregar();
        foreach (var n in new[] { nameof(Ano), nameof(Mes), nameof(TituloMes), nameof(TituloAno) }) OnPropertyChanged(n);
    }

    public RelayCommand<int?> AbrirMesCommand =>
        _cmdAbrirMesCommand ??= new RelayCommand<int?>(numero =>
        {
            // Clicar num MÊS do ano abre aquele mês.
            if (numero is not int m || m is < 1 or > 12) return;
            // Mes must be set first: switching VisaoAnual to false is what runs Recarregar through
            // its setter.
            Mes = m;
            VisaoAnual = false;
            foreach (var n in new[] { nameof(Mes), nameof(TituloMes) }) OnPropertyChanged(n);
        });

    public RelayCommand<string?> AbrirDiaCommand =>
        _cmdAbrirDiaCommand ??= new RelayCommand<string?>(dataIso =>
        {
            if (string.IsNullOrWhiteSpace(dataIso)) return;
            // Opening another day drops the previous inline result and any open value form before
            // the new day's rows are built.
            _linhaDoRetorno = null;
            BaixaEmConfirmacao = null;
            DiaSelecionado = dataIso;
            CarregarDoDia();
            NotificarResultado();
        });

    public RelayCommand FecharDiaCommand =>
        _cmdFecharDiaCommand ??= new RelayCommand(() => { DoDia.Clear(); LancadosDoDia.Clear(); DiaSelecionado = null; _linhaDoRetorno = null; BaixaEmConfirmacao = null; MarcarAsLinhas(); });

    public RelayCommand<long?> BaixarCommand =>
        _cmdBaixarCommand ??= new RelayCommand<long?>(id =>
        {
            if (id is not long previstoId) return;
            ExecutarBaixa(previstoId, null);
        });

    /// <summary>
    /// A null valorPago keeps the item's own value. The value is stored before the call so that, if
    /// the service throws PagamentoTalvezNoExtratoException, BaixarSemExtrato can still settle with
    /// it; on success it is cleared at once.
    /// </summary>
    private void ExecutarBaixa(long previstoId, decimal? valorPago)
    {
        _valorDaBaixaPendente = valorPago is decimal v ? (previstoId, v) : null;
        _linhaDoRetorno = previstoId;
        try
        {
            ExigirEscrita();
            // The settlement date is today's date as given, or the machine's date when none was
            // given; the third argument is false here and true in BaixarSemExtrato.
            var l = _baixa.Baixar(previstoId, _hojeIso != "0001-01-01" ? _hojeIso : DateTime.Today.ToString("yyyy-MM-dd"), false, valorPago, null);
            _valorDaBaixaPendente = null;
            // A non-null LigouAoExtrato means the service reused an entry already in the statement
            // instead of writing a new one, so the message says so.
            Resultado = _baixa.LigouAoExtrato is not null
                ? $"Baixado com o lançamento que já estava no extrato ({DataDoDominio.ParaTela(l.Data)}): nada novo foi gravado, e a despesa não conta duas vezes."
                : $"Baixado — virou o lançamento real #{l.Id} (agora ele conta no saldo).";
            PerguntaDaLigacao = null;
            Recarregar();
            CarregarDoDia();
        }
        catch (PagamentoTalvezNoExtratoException talvez)
        {
            // The question needs a date: the row's own date is preferred, then the open day, then
            // an empty string when neither is known.
            var p = DoDia.FirstOrDefault(f => f.Id == talvez.PrevistoId);
            var d = (p?.P.Data) ?? DiaSelecionado ?? "";
            // The question carries three actions: link to one of the candidates, settle without
            // linking, or cancel; cancelling only clears the question and writes nothing.
            PerguntaDaLigacao = new PerguntaDaLigacaoVM(talvez.PrevistoId, p?.Descricao ?? "", d, talvez.Candidatos, LigarAoExtrato, BaixarSemExtrato, () =>
            {
                PerguntaDaLigacao = null;
                Resultado = "Nada foi gravado: o compromisso segue em aberto.";
                NotificarResultado();
            });
            Resultado = talvez.Message;
        }
        catch (Exception ex) { Resultado = ex.Message; }
        // Runs on every path, so the message and row marks update after success and after failure
        // alike.
        NotificarResultado();
    }

    public long? BaixaEmConfirmacao
    {
        get => _baixaEmConfirmacao;
        // Opening or closing the form also changes which row carries the form, so the rows are
        // marked again.
        private set { if (SetProperty(ref _baixaEmConfirmacao, value)) { MarcarAsLinhas(); OnPropertyChanged("ConfirmandoBaixa"); OnPropertyChanged(nameof(BaixaTitulo)); } }
    }

    public string BaixaValor { get => _baixaValor; set => SetProperty(ref _baixaValor, value ?? ""); }

    public string BaixaTitulo => _baixaEmConfirmacao is not null ? _baixaTitulo : "";

    private Previsto? CompromissoDoDia(long previstoId)
        => DoDia.FirstOrDefault(f => f.Id == previstoId)?.P;

    /// <summary>
    /// Counts links in provento_compromisso; if the query fails, for instance when that table is
    /// absent, the item is treated as not a dividend one.
    /// </summary>
    private bool EhDeProvento(long previstoId)
    {
        try
        {
            return _conn.ExecuteScalar<long>("SELECT count(*) FROM provento_compromisso WHERE previsto_id=@previstoId", new { previstoId }) > 0;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>
    /// Items that are not in the panel, are already settled, come from an instalment or from a
    /// dividend skip the value form and go straight to BaixarCommand. Others open the inline form,
    /// filled with the absolute value, e.g. -350 is shown as "350,00".
    /// </summary>
    public RelayCommand<long?> AbrirBaixaCommand =>
        _cmdAbrirBaixa ??= new RelayCommand<long?>(id =>
        {
            if (id is not long previstoId) return;
            var f = CompromissoDoDia(previstoId);
            if (f is null || f.Baixado || f.ParcelaId is not null || EhDeProvento(previstoId))
            {
                BaixarCommand.Execute(previstoId);
                return;
            }
            _linhaDoRetorno = previstoId;
            PerguntaDaLigacao = null;
            var valor = Math.Abs(f.Valor);
            // The form always shows a positive number; ConfirmarBaixaCommand puts the item's sign
            // back.
            BaixaValor = valor.ToString("N2", Br);
            _baixaTitulo = $"Baixar «{(f.Descricao ?? "compromisso").Trim()}» de {DataDoDominio.ParaTela(f.Data)}: confira o valor pago";
            BaixaEmConfirmacao = previstoId;
            OnPropertyChanged(nameof(BaixaTitulo));
            Resultado = null;
            NotificarResultado();
        });

    public RelayCommand ConfirmarBaixaCommand =>
        _cmdConfirmarBaixa ??= new RelayCommand(() =>
        {
            // The typed value must be positive; the sign comes from the item, so for an item of
            // -150 a typed 120 becomes -120.
            if (BaixaEmConfirmacao is not long previstoId) return;
            var f = CompromissoDoDia(previstoId);
            if (f is null) { BaixaEmConfirmacao = null; Resultado = "Compromisso inexistente."; NotificarResultado(); return; }
            var valor = DinheiroDigitado.Ler(BaixaValor, false);
            if (!valor.EhOk || valor.Valor <= 0m) { Resultado = (valor.Mensagem ?? "Valor inválido.") + " (Digite o valor pago, positivo: o lado do compromisso não muda.) Nada foi gravado."; NotificarResultado(); return; }
            var com = f.Valor < 0m ? -valor.Valor : valor.Valor;
            BaixaEmConfirmacao = null;
            // When the typed value matches the item, null is passed so the service keeps the
            // original value.
            ExecutarBaixa(previstoId, com == f.Valor ? null : com);
            // The note about the changed value is added only after a plain success: nothing
            // pending, no open question, a different value, and a message starting with "Baixado".
            // E.g. item 150, paid 120: the note says the item now holds 120,00.
            if (_valorDaBaixaPendente is null && !TemPerguntaDaLigacao && com != f.Valor
                && Resultado is { } r && r.StartsWith("Baixado", StringComparison.Ordinal))
            {
                Resultado = r + $" O compromisso era de {Math.Abs(f.Valor).ToString("N2", Br)}; ele ficou com o pago, {valor.Valor.ToString("N2", Br)}.";
                NotificarResultado();
            }
        });

    public RelayCommand CancelarBaixaCommand =>
        _cmdCancelarBaixa ??= new RelayCommand(() =>
        {
            BaixaEmConfirmacao = null;
            Resultado = "Nada foi gravado: o compromisso segue em aberto.";
            NotificarResultado();
        });

    public PerguntaDaLigacaoVM? PerguntaDaLigacao
    {
        get => _perguntaDaLigacao;
        // The footer question properties depend on this value, so they are raised together.
        private set { if (SetProperty(ref _perguntaDaLigacao, value)) { OnPropertyChanged(nameof(TemPerguntaDaLigacao)); OnPropertyChanged(nameof(PerguntaNoPe)); OnPropertyChanged(nameof(TemPerguntaNoPe)); } }
    }
    public bool TemPerguntaDaLigacao => _perguntaDaLigacao is not null;

    /// <summary>
    /// Called from the question when the user picks a statement entry; the item is tied to that
    /// entry and nothing new is recorded.
    /// </summary>
    private void LigarAoExtrato(long previstoId, long lancamentoId)
    {
        _linhaDoRetorno = previstoId;
        try
        {
            ExigirEscrita();
            var l = _baixa.LigarAoExtrato(previstoId, lancamentoId);
            PerguntaDaLigacao = null;
            Resultado = $"Ligado ao pagamento do extrato de {DataDoDominio.ParaTela(l.Data)} ({l.Valor.ToString("N2", Br)}): " +
                        "o compromisso ficou com o valor pago e nada novo foi gravado, então ele não conta duas vezes.";
            Recarregar();
            CarregarDoDia();
        }
        catch (Exception ex) { Resultado = ex.Message; }
        NotificarResultado();
    }

    /// <summary>
    /// Called from the question to settle anyway. The pending typed value is reused only when it
    /// belongs to this same item; otherwise the item's own value is used.
    /// </summary>
    private void BaixarSemExtrato(long previstoId)
    {
        _linhaDoRetorno = previstoId;
        try
        {
            ExigirEscrita();
            var l = _baixa.Baixar(previstoId, _hojeIso != "0001-01-01" ? _hojeIso : DateTime.Today.ToString("yyyy-MM-dd"), true, _valorDaBaixaPendente is var px && px?.previstoId == previstoId ? px?.valor : null, null);
            _valorDaBaixaPendente = null;
            PerguntaDaLigacao = null;
            Resultado = $"Baixado — virou o lançamento real #{l.Id} (agora ele conta no saldo).";
            Recarregar();
            CarregarDoDia();
        }
        catch (Exception ex) { Resultado = ex.Message; }
        NotificarResultado();
    }

    /// <summary>
    /// Also refreshes the row marks, since the inline result depends on _linhaDoRetorno.
    /// </summary>
    private void NotificarResultado() { OnPropertyChanged(nameof(Resultado)); OnPropertyChanged(nameof(TemResultado)); MarcarAsLinhas(); }

    /// <summary>
    /// Builds the panel: open items of the day after the filters, plus reminders, each marked for
    /// DARF, form and inline result. Then come the card bills and the day's entries. An entry that
    /// is already the settlement of a listed item is left out so it isn't shown twice.
    /// </summary>
    private void CarregarDoDia()
    {
        DoDia.Clear();
        LancadosDoDia.Clear();
        if (_diaSelecionado is null) { OnPropertyChanged(nameof(TemLancadosNoDia)); return; }
        var emAberto = _previsao.NoPeriodo(_diaSelecionado, _diaSelecionado).Where(NoRecorte).ToList();
        var dasFaturas = CompromissosDeDarf();
        foreach (var p in emAberto.Concat(LembretesEntre(_diaSelecionado, _diaSelecionado)))
            DoDia.Add(new PrevistoLinhaVM(p, _hojeIso) { BaixaNoCalendario = _baixaEmConfirmacao == p.Id ? this : null, EhDeDarf = dasFaturas.Contains(p.Id), RetornoNoCalendario = _linhaDoRetorno == p.Id ? this : null });
        CarregarFaturasDoDia();
        var jaNaGrade = emAberto.Where(p => p.BaixadoLancamentoId is not null).Select(p => p.BaixadoLancamentoId!.Value).ToHashSet();
        try
        {
            foreach (var l in _previsao.LancamentosNoDia(_diaSelecionado, ContaDoFiltro))
                if (!jaNaGrade.Contains(l.Id))
                    LancadosDoDia.Add(new LancadoDoDiaVM(l));
        }
        catch (SqliteException) { LancadosDoDia.Clear(); }
        OnPropertyChanged(nameof(DiaSemCompromisso));
        OnPropertyChanged(nameof(TemLancadosNoDia));
        MarcarAsLinhas();
    }

    /// <summary>
    /// Ordinal compare works because both sides are yyyy-MM-dd; today counts as "previsto", earlier
    /// open items as "vencido". With no date given ("0001-01-01") no open item is ever "vencido".
    /// </summary>
    private string SituacaoDe(Previsto p) => !p.Baixado
        ? (string.CompareOrdinal(p.Data, _hojeIso) >= 0 ? "previsto" : "vencido")
        : "realizado";

    /// <summary>
    /// tortos is the number of items whose date isn't a valid yyyy-MM-dd; zero gives no warning.
    /// </summary>
    private static string? AvisoDe(int tortos) => tortos == 0
        ? null
        : Plural.De(tortos, "compromisso", "compromissos") + " com data impossível: o VALOR deles está no saldo projetado (entra na abertura), mas eles não têm dia na grade — corrija-os na Agenda.";

    /// <summary>
    /// Rebuilds Dias or Meses for the current view. Items whose date fails exact parsing are left
    /// off the grid, but their count goes into Aviso. The properties that depend on the result are
    /// raised at the end.
    /// </summary>
    public void Recarregar()
    {
        OnPropertyChanged(nameof(TituloDoPeriodo));
        OnPropertyChanged(nameof(IdDoTituloDoPeriodo));
        OnPropertyChanged(nameof(PeriodoDasSetas));
        Dias.Clear();
        Meses.Clear();

        var conta = ContaDoFiltro;
        if (VisaoAnual)
        {
            // The balance of each month is the projection on its last day; a month whose last day
            // is missing from the projection shows 0.
            var projecao = Projecao($"{Ano:0000}-01-01", $"{Ano:0000}-12-31", conta);
            var todosDoAno = _previsao.NoAno(Ano).Where(NoRecorte).ToList();
            var noAno = todosDoAno.Where(p => DateTime.TryParseExact(p.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)).ToList();
            Aviso = AvisoDe(todosDoAno.Count - noAno.Count);
            Quantos = noAno.Count;
            for (var m = 1; m <= 12; m++)
            {
                // Month is read from characters 5-6 of the date, which is safe here because only
                // dates that parsed are kept.
                var doMes = noAno.Where(p => p.Data.Substring(5, 2) == m.ToString("00")).ToList();
                var fim = $"{Ano:0000}-{m:00}-{DateTime.DaysInMonth(Ano, m):00}";
                var saldo = projecao.TryGetValue(fim, out var s) ? s : 0m;
                // On the last day of a month that is also today, today's slack (folga) is added,
                // as in the month grid.
                if (fim == _hojeIso) saldo += FolgaDeHoje(conta);
                Meses.Add(new MesDoAno(m, NomesDeMes[m - 1], doMes.Count, saldo.ToString("N2", Br), saldo < 0m, doMes.Any(p => SituacaoDe(p) == "vencido")));
            }
        }
        else
        {
            var inicio = new DateTime(Ano, Mes, 1);
            // DayOfWeek counts Sunday as 0, so the grid starts on the Sunday on or before day 1
            // and, below, ends on the Saturday on or after the last day. E.g. a month starting on
            // a Wednesday (3) begins the grid 3 days earlier.
            var inicioG = inicio.AddDays(-(int)inicio.DayOfWeek);
            var fimDoMes = new DateTime(Ano, Mes, DateTime.DaysInMonth(Ano, Mes));
            var fimG = fimDoMes.AddDays(6 - (int)fimDoMes.DayOfWeek);       // sábado
            var projecao2 = Projecao(inicioG.ToString("yyyy-MM-dd"), fimG.ToString("yyyy-MM-dd"), conta);

            var faturas = FaturasNaGrade(inicioG.ToString("yyyy-MM-dd"), fimG.ToString("yyyy-MM-dd"), conta);
            // Items for the whole grid range and for the month itself are merged and deduplicated
            // by id, so an item in both lists appears once.
            var naGrade = _previsao.NoPeriodo(inicioG.ToString("yyyy-MM-dd"), fimG.ToString("yyyy-MM-dd"))
                .Concat(_previsao.NoMes(Ano, Mes)).DistinctBy(p => p.Id).Where(NoRecorte).ToList();
            var doMesValidos = naGrade.Where(p => DateTime.TryParseExact(p.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)).ToList();
            Aviso = AvisoDe(naGrade.Count - doMesValidos.Count);
            // Only items in the shown month are counted, not the days from the months before and
            // after that fill the grid.
            Quantos = doMesValidos.Count(p => p.Data.Substring(5, 2) == Mes.ToString("00") && p.Data.Substring(0, 4) == Ano.ToString("0000"));

            var porData = doMesValidos.GroupBy(p => p.Data).ToDictionary(g => g.Key, g => g.ToList());

            // Card instalments from today on, kept when they fall inside the grid and belong to
            // the chosen account, or to the cut when no account is chosen.
            var parcelasProximas = _lanc.ParcelasFuturas(_hojeIso, null);
            var dasParcelas = parcelasProximas
                .Where(l => string.CompareOrdinal(l.Data, inicioG.ToString("yyyy-MM-dd")) >= 0 && string.CompareOrdinal(l.Data, fimG.ToString("yyyy-MM-dd")) <= 0
                            && (ContaDoFiltro is long ck ? l.ContaId == ck : ContaDaPessoa(l.ContaId)))
                .GroupBy(l => l.Data).ToDictionary(g => g.Key, g => g.ToList());
            // Maps entry ids to the day where the grid already shows them, as instalments or as
            // settlements of items, and is passed to the entries summary per day.
            var dataDoLancDaGrade = new Dictionary<long, string>();
            foreach (var l in dasParcelas.Values.SelectMany(x => x)) dataDoLancDaGrade[l.Id] = l.Data;
            foreach (var p in doMesValidos)
                if (p.BaixadoLancamentoId is long blid)
                    dataDoLancDaGrade[blid] = p.Data;
            var lancados = Lancados(inicioG.ToString("yyyy-MM-dd"), fimG.ToString("yyyy-MM-dd"), conta, dataDoLancDaGrade);
            var folga = FolgaDeHoje(conta);
            var lembretes = LembretesEntre(inicioG.ToString("yyyy-MM-dd"), fimG.ToString("yyyy-MM-dd")).GroupBy(p => p.Data).ToDictionary(g => g.Key, g => g.ToList());
            // Previous day's projection before folga; the first day has no previous value and is
            // always flagged.
            decimal? anterior = null;
            for (var d = inicioG; d <= fimG; d = d.AddDays(1))
            {
                var iso = d.ToString("yyyy-MM-dd");
                var doDia = porData.TryGetValue(iso, out var l) ? l : [];
                var projetado = projecao2.TryGetValue(iso, out var v) ? v : 0m;
                // A day is flagged when it has instalments, a bill, is today, is the month's last
                // day, holds items, or its projection changed from the day before.
                var avisa = dasParcelas.ContainsKey(iso) || faturas.ContainsKey(iso) || iso == _hojeIso
                            || (d.Month == Mes && d.Year == Ano && d.Day == DateTime.DaysInMonth(Ano, Mes));
                if (anterior is not decimal a || projetado != a || doDia.Count > 0) avisa = true;
                // Stored before folga is added, so the slack of today does not make tomorrow look
                // changed on its own.
                anterior = projetado;
                if (iso == _hojeIso) projetado += folga;
                // The entries strip is shown only when the day's entries add up to something other
                // than zero.
                var conf = lancados.TryGetValue(iso, out var lg) && lg.Total != 0m ? new[] { new FaixaDoDia($"{BRABELIX.App.Services.Plural.De(lg.Quantos, "lançamento", "lançamentos")}", lg.Total.ToString("N2", Br), "lancado", lg.Total > 0m) } : [];
                Dias.Add(new DiaDoCalendario(
                    iso, d.Day, d.Month == Mes && d.Year == Ano, iso == _hojeIso, projetado.ToString("N2", Br), projetado < 0m,
                    [.. doDia.Select(p => new FaixaDoDia(p.Descricao ?? p.Tipo, p.Valor == 0m ? "—" : p.Valor.ToString("N2", Br), SituacaoDe(p), p.Valor > 0m)),
                     .. (dasParcelas.TryGetValue(iso, out var l2) ? l2 : []).Select(p => new FaixaDoDia((p.Descricao ?? "parcela") + " (parcela do cartão)", p.Valor.ToString("N2", Br), "parcela", p.Valor > 0m)),
                     .. conf,
                     .. (faturas.TryGetValue(iso, out var fl) ? fl : []),
                     .. (lembretes.TryGetValue(iso, out var ls) ? ls.Select(x => new FaixaDoDia(x.Descricao ?? "lembrete", "", "lembrete", false)) : [])],
                    true, avisa));
            }
        }
        foreach (var n in new[] { nameof(SemCompromissos), nameof(MensagemVazio), nameof(Quantos), nameof(Aviso), nameof(VencidosFmt), nameof(TemVencidos) }) OnPropertyChanged(n);
    }

    public string? Recorte => _recorte;

    /// <summary>
    /// Setting a cut creates the cut service once and narrows the account list to the cut's
    /// accounts. The choice is reset through the field, not the setter, so the grid reloads once,
    /// followed by the panel.
    /// </summary>
    public void DefinirRecorte(string? recorte)
    {
        _recorte = recorte;
        if (recorte is not null)
        {
            _emConta ??= new SaldoEmContaService(_conn, ConciliacaoDoOpenFinance.EhPagamentoDeFatura);
            _contasDaPessoa = _emConta.ContasDoRecorte(recorte);
        }
        Contas = _contas.Listar().Where(c => c.Ativa && (recorte is null || _contasDaPessoa.Contains(c.Id))).ToList();
        RotulosDeConta = ["Todas as contas", .. Contas.Select(c => c.Nome)];
        _contaEscolhida = 0;
        foreach (var n in new[] { nameof(Contas), nameof(RotulosDeConta), nameof(ContaEscolhida) }) OnPropertyChanged(n);
        Recarregar();
        CarregarDoDia();
    }

    /// <summary>
    /// When _recorte is set, _emConta was created in DefinirRecorte, which is why the null check is
    /// skipped here and in the helpers below.
    /// </summary>
    private bool NaPessoa(Previsto p) => _recorte is null || _emConta!.CompromissoNoRecorte(p, _contasDaPessoa, _recorte);
    private bool ContaDaPessoa(long contaId) => _recorte is null || _contasDaPessoa.Contains(contaId);

    /// <summary>
    /// With a chosen account or no cut, the plain per-account projection is used; only a cut with
    /// all its accounts goes through SaldoEmContaService.
    /// </summary>
    private IReadOnlyDictionary<string, decimal> Projecao(string deIso, string ateIso, long? conta)
        => conta is not null || _recorte is null
            ? _previsao.ProjecaoDiaria(deIso, ateIso, conta)
            : _emConta!.ProjecaoDiaria(_recorte, _hojeIso, deIso, ateIso);

    private decimal FolgaDeHoje(long? conta)
        => conta is not null || _recorte is null
            ? _previsao.FolgaDeHoje(_hojeIso, conta)
            : _emConta!.FolgaDeHoje(_recorte, _hojeIso);

    private IReadOnlyDictionary<string, LancadosDoDia> Lancados(string deIso, string ateIso, long? conta, IReadOnlyDictionary<long, string> jaNaGrade)
        => conta is not null || _recorte is null
            ? _previsao.LancadosPorDia(deIso, ateIso, conta, jaNaGrade)
            : _emConta!.LancadosPorDia(_recorte, deIso, ateIso, jaNaGrade);

    /// <summary>
    /// Counts overdue open items across everything, or across the cut, with no account filter.
    /// </summary>
    private int VencidosDoRecorte()
        => _recorte is null ? _previsao.VencidosEmAberto(_hojeIso) : _emConta!.VencidosEmAberto(_recorte, _hojeIso);

    /// <summary>
    /// Card bills appear only in the cut view with no account chosen; only bills marked
    /// EntraNaProjecao and due within the grid range are kept, and those due before today are
    /// styled "vencido".
    /// </summary>
    private Dictionary<string, List<FaixaDoDia>> FaturasNaGrade(string deIso, string ateIso, long? conta)
    {
        var nada = new Dictionary<string, List<FaixaDoDia>>(StringComparer.Ordinal);
        if (conta is not null || _recorte is null) return nada;
        foreach (var f in _emConta!.Faturas(_recorte, _hojeIso))
        {
            if (!f.EntraNaProjecao || string.CompareOrdinal(f.VencimentoIso, deIso) < 0
                || string.CompareOrdinal(f.VencimentoIso, ateIso) > 0) continue;
            if (!nada.TryGetValue(f.VencimentoIso, out var lista)) nada[f.VencimentoIso] = lista = [];
            lista.Add(new FaixaDoDia($"Fatura do cartão «{f.Cartao}»", f.Valor.ToString("N2", Br),
                                     string.CompareOrdinal(f.VencimentoIso, _hojeIso) < 0 ? "vencido" : "fatura", false));
        }
        return nada;
    }

    public Func<string, string?>? Navegar { get; set; }

    public bool TemFaturasNoDia => FaturasDoDia.Count > 0;
    /// <summary>
    /// Uses the same rules as FaturasNaGrade, but for the open day only; the flag property is
    /// raised on every path.
    /// </summary>
    private void CarregarFaturasDoDia()
    {
        FaturasDoDia.Clear();
        if (_diaSelecionado is not { } dia || _recorte is null || ContaDoFiltro is not null) { OnPropertyChanged(nameof(TemFaturasNoDia)); return; }
        foreach (var f in _emConta!.Faturas(_recorte, _hojeIso))
            if (f.EntraNaProjecao && f.VencimentoIso == dia)
                FaturasDoDia.Add(new FaturaDoDiaVM(f.CartaoId, f.Cartao, f.Valor.ToString("N2", Br), string.CompareOrdinal(dia, _hojeIso) < 0));
        OnPropertyChanged(nameof(TemFaturasNoDia));
    }

    public RelayCommand<long?> AbrirCartaoCommand =>
        _cmdAbrirCartao ??= new RelayCommand<long?>(id => { if (id is long cid) Navegar?.Invoke("conta:" + cid); });
    public RelayCommand<long?> PagarODarfCommand =>
        _cmdPagarODarf ??= new RelayCommand<long?>(_ => Navegar?.Invoke("tela.darf"));

    // Compromissos ligados a uma DARF.
    private IReadOnlySet<long> CompromissosDeDarf()
    {
        // Reads every previsto tied to a DARF, not only the day's; if the query fails, no row is
        // marked.
        try { return _conn.Query<long>("SELECT id FROM previsto WHERE darf_id IS NOT NULL").ToHashSet(); }
        catch (SqliteException) { return new HashSet<long>(); }
    }

    // Lembretes: os de tipo 'agenda' em aberto. Só exibição.
    private IReadOnlyList<Previsto> LembretesEntre(string deIso, string ateIso)
    {
        try
        {
            // Loads the whole previsto list and filters it in memory, keeping open 'agenda' items
            // in the range that pass the filters, ordered by date and then id.
            return new PrevistoRepository(_conn).Listar()
                .Where(p => p.Tipo == "agenda" && !p.Baixado
                            && string.CompareOrdinal(p.Data, deIso) >= 0 && string.CompareOrdinal(p.Data, ateIso) <= 0)
                .Where(NoRecorte).OrderBy(p => p.Data, StringComparer.Ordinal).ThenBy(p => p.Id).ToList();
        }
        catch (SqliteException) { return Array.Empty<Previsto>(); }
    }
}
