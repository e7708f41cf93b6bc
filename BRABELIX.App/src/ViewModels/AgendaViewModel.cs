using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// The Agenda (tela.agenda, and tela.calendario in its calendar mode): the commitments to pay and
/// to receive, month by month, with what each row allows — settle it (baixa, with the amount
/// confirmed and the question «is this payment already in the statement?»), correct it, delete it,
/// skip an occurrence, cancel its series, pay its DARF or receive its dividend — plus the recurring
/// outflows the history suggests and the subscriptions.
/// <para>A row in edition or in settlement points back at this view model
/// (<see cref="PrevistoLinhaVM.Editor"/>, <see cref="PrevistoLinhaVM.EditorDaBaixa"/>), so the row's
/// editor binds the fields below.</para>
/// </summary>
public sealed class AgendaViewModel : ViewModelBase
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>How far ahead the list reaches, in months (the horizon the recurrences are generated for).</summary>
    public const int MesesAFrente = RecorrenciaService.HorizonteMeses;

    /// <summary>How far back the settled commitments stay on the list, in days.</summary>
    public const int DiasDosBaixados = 31;

    private static readonly string[] NomesDeMes =
    [
        "janeiro", "fevereiro", "março", "abril", "maio", "junho",
        "julho", "agosto", "setembro", "outubro", "novembro", "dezembro",
    ];

    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;
    private readonly PrevisaoService _previsao;
    private readonly BaixaDePrevistoService _baixa;
    private readonly PrevistoRepository _previstos;
    private readonly RecorrenciaService _recorrencias;
    private string _modo;
    private CalendarioViewModel? _calendario;
    private int _contaEscolhida;
    private bool _ocupado;
    private string? _resultado;
    private long? _baixaEmConfirmacao;
    private long? _linhaDaResposta;
    private long? _ocorrenciaEmEdicao;
    private (long previstoId, decimal valor)? _valorDaBaixaPendente;
    private PerguntaDaLigacaoVM? _perguntaDaLigacao;
    private string _baixaValor = "";
    private string _baixaTitulo = "";
    private string _edicaoValor = "";
    private string _edicaoData = "";
    private string _edicaoDescricao = "";

    public AgendaViewModel(SqliteConnection conn, string hojeIso, string modo = "lista")
    {
        _conn = conn;
        _hojeIso = string.IsNullOrWhiteSpace(hojeIso) ? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : hojeIso;
        _modo = modo == "calendario" ? "calendario" : "lista";
        _previsao = new PrevisaoService(conn);
        _baixa = new BaixaDePrevistoService(conn);
        _previstos = new PrevistoRepository(conn);
        _recorrencias = new RecorrenciaService(conn);
        Contas = new ContaRepository(conn).Listar().Where(c => c.Ativa).ToList();
        RotulosDeConta = ["Todas as contas", .. Contas.Select(c => c.Nome)];
        Recarregar();
    }

    /// <summary>Opens a route of the app (the DARFs, the dividends that arrived); returns the problem, or null.</summary>
    public Func<string, string?>? Navegar { get; set; }

    public string HojeIso => _hojeIso;

    // ---- Modo: lista ou calendário ---------------------------------------------------------

    /// <summary>«lista» or «calendario».</summary>
    public string Modo => _modo;
    public bool EmLista => _modo == "lista";
    public bool EmCalendario => _modo == "calendario";

    /// <summary>
    /// The calendar of the same commitments, inside the Agenda. It keeps its own header: that is
    /// where its month and year selector stands, and the Agenda has no other.
    /// </summary>
    public CalendarioViewModel Calendario
    {
        get
        {
            if (_calendario is null)
            {
                var hoje = DateTime.TryParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var h) ? h : DateTime.Today;
                _calendario = new CalendarioViewModel(_conn, hoje.Year, hoje.Month, _hojeIso) { Navegar = Navegar };
            }
            return _calendario;
        }
    }

    public RelayCommand MostrarListaCommand => _cmdLista ??= new RelayCommand(() => TrocarModo("lista"));
    private RelayCommand? _cmdLista;
    public RelayCommand MostrarCalendarioCommand => _cmdCalendario ??= new RelayCommand(() => TrocarModo("calendario"));
    private RelayCommand? _cmdCalendario;

    private void TrocarModo(string modo)
    {
        if (_modo == modo) return;
        _modo = modo;
        if (EmLista) Recarregar();
        else Calendario.Recarregar();
        foreach (var n in new[] { nameof(Modo), nameof(EmLista), nameof(EmCalendario), nameof(Calendario) }) OnPropertyChanged(n);
    }

    // ---- Filtro de conta -------------------------------------------------------------------

    public IReadOnlyList<Conta> Contas { get; }
    public IReadOnlyList<string> RotulosDeConta { get; }

    /// <summary>Index into <see cref="RotulosDeConta"/>: 0 is «Todas as contas».</summary>
    public int ContaEscolhida
    {
        get => _contaEscolhida;
        set { if (SetProperty(ref _contaEscolhida, value)) { OnPropertyChanged(nameof(ContaDaAgenda)); Recarregar(); } }
    }

    private long? ContaDoFiltro => _contaEscolhida < 1 || _contaEscolhida > Contas.Count ? null : Contas[_contaEscolhida - 1].Id;

    /// <summary>The name of the account the Agenda is filtered to; empty for all accounts.</summary>
    public string ContaDaAgenda => ContaDoFiltro is long id ? Contas.First(c => c.Id == id).Nome : "";

    // ---- Estado ------------------------------------------------------------------------------

    /// <summary>An action is running; the buttons that write wait.</summary>
    public bool Ocupado
    {
        get => _ocupado;
        private set { if (SetProperty(ref _ocupado, value)) { OnPropertyChanged(nameof(NaoOcupado)); OnPropertyChanged(nameof(Livre)); OnPropertyChanged(nameof(IsAlteravel)); } }
    }
    public bool NaoOcupado => !_ocupado;
    public bool Livre => !_ocupado;

    /// <summary>The Agenda can change the base now: nothing is running and the licence lets it write.</summary>
    public bool IsAlteravel => !_ocupado && PodeEscreverAgora;

    public string? Resultado
    {
        get => _resultado;
        private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); }
    }
    public bool TemResultado => !string.IsNullOrEmpty(_resultado);

    // ---- A lista -----------------------------------------------------------------------------

    public ObservableCollection<PrevistoLinhaVM> Itens { get; } = new();
    public bool SemItens => Itens.Count == 0;
    public int Quantos => Itens.Count(i => !i.Baixado);
    public string QuantosFmt => Plural.De(Quantos, "compromisso em aberto", "compromissos em aberto");
    public string MensagemVazio => ContaDoFiltro is null
        ? "Nenhum compromisso: o que vence (contas, parcelas, assinaturas, DARFs) aparece aqui, mês a mês."
        : $"Nenhum compromisso na conta «{ContaDaAgenda}».";

    /// <summary>Open commitments whose date is past and that still count as paid in the projected balance.</summary>
    public int Vencidos => Itens.Count(i => !i.Baixado && i.VencimentoTxt == "vencido");
    public string VencidosFmt => Vencidos == 0 ? ""
        : Plural.De(Vencidos, "compromisso vencido e ainda não baixado", "compromissos vencidos e ainda não baixados")
          + ": já conta" + (Vencidos == 1 ? "" : "m") + " como pago" + (Vencidos == 1 ? "" : "s") + " no saldo projetado. Baixe quando o dinheiro sair.";
    public bool TemVencidos => Vencidos > 0;

    /// <summary>
    /// Rereads the list: the open commitments up to <see cref="MesesAFrente"/> months ahead (the
    /// overdue ones included, however old), the ones settled in the last <see cref="DiasDosBaixados"/>
    /// days and the open reminders, by date, with the month's title before the first row of each month.
    /// </summary>
    public void Recarregar()
    {
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ate = hoje.AddMonths(MesesAFrente).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var baixadosDesde = hoje.AddDays(-DiasDosBaixados).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        IReadOnlyList<Previsto> todos;
        try { todos = _previstos.Listar(); }
        catch (SqliteException) { todos = Array.Empty<Previsto>(); }
        var conta = ContaDoFiltro;
        var daLista = todos
            .Where(p => conta is null || p.ContaId == conta)
            .Where(p => string.CompareOrdinal(p.Data, ate) <= 0)
            .Where(p => !p.Baixado || string.CompareOrdinal(p.Data, baixadosDesde) >= 0)
            .OrderBy(p => p.Data, StringComparer.Ordinal).ThenBy(p => p.Id)
            .ToList();
        var darfs = CompromissosDeDarf();
        var anunciados = new ProventosAnunciados(_conn);
        var proventos = anunciados.PrevistosDeProvento();
        var tipos = anunciados.TiposSugeridos();
        Itens.Clear();
        string? mesAnterior = null;
        foreach (var p in daLista)
        {
            var mes = p.Data.Length >= 7 ? p.Data[..7] : p.Data;
            Itens.Add(Linha(p, mes != mesAnterior ? TituloDoMes(p.Data) : null, darfs.Contains(p.Id),
                proventos.ContainsKey(p.Id), tipos.TryGetValue(p.Id, out var t) ? t : null));
            mesAnterior = mes;
        }
        RecarregarSugestoes();
        RecarregarAssinaturas();
        foreach (var n in new[] { nameof(SemItens), nameof(Quantos), nameof(QuantosFmt), nameof(MensagemVazio),
                     nameof(Vencidos), nameof(VencidosFmt), nameof(TemVencidos), nameof(IsAlteravel) })
            OnPropertyChanged(n);
    }

    private PrevistoLinhaVM Linha(Previsto p, string? cabecalho, bool ehDarf, bool ehProvento, string? tipoSugerido)
        => new(p, _hojeIso)
        {
            CabecalhoDoMes = cabecalho,
            EhDeDarf = ehDarf,
            EhProvento = ehProvento,
            TipoSugerido = tipoSugerido,
            Editor = _ocorrenciaEmEdicao == p.Id ? this : null,
            EditorDaBaixa = _baixaEmConfirmacao == p.Id ? this : null,
        };

    private static string TituloDoMes(string dataIso)
        => dataIso.Length >= 7 && int.TryParse(dataIso.AsSpan(5, 2), out var m) && m is >= 1 and <= 12
            ? $"{NomesDeMes[m - 1]} de {dataIso[..4]}"
            : dataIso;

    /// <summary>Replaces the rows whose editor marks changed, so each row redraws alone.</summary>
    private void MarcarAsLinhas()
    {
        for (var i = 0; i < Itens.Count; i++)
        {
            var l = Itens[i];
            var editor = _ocorrenciaEmEdicao == l.Id ? this : null;
            var baixa = _baixaEmConfirmacao == l.Id ? this : null;
            if (!ReferenceEquals(l.Editor, editor) || !ReferenceEquals(l.EditorDaBaixa, baixa))
                Itens[i] = l with { Editor = editor, EditorDaBaixa = baixa };
        }
    }

    private PrevistoLinhaVM? LinhaDe(long previstoId) => Itens.FirstOrDefault(l => l.Id == previstoId);

    /// <summary>The row whose settlement waits for the amount to be confirmed; null when none.</summary>
    public PrevistoLinhaVM? BaixaEmConfirmacao => _baixaEmConfirmacao is long id ? LinhaDe(id) : null;

    /// <summary>The row under which the last action's result (or the link question) shows; null when none.</summary>
    public PrevistoLinhaVM? LinhaDaResposta => _linhaDaResposta is long id ? LinhaDe(id) : null;

    /// <summary>The row whose occurrence is being corrected; null when none.</summary>
    public PrevistoLinhaVM? OcorrenciaEmEdicao => _ocorrenciaEmEdicao is long id ? LinhaDe(id) : null;

    private void Responder(long? previstoId, string? resultado)
    {
        _linhaDaResposta = previstoId;
        Resultado = resultado;
        MarcarAsLinhas();
        OnPropertyChanged(nameof(LinhaDaResposta));
    }

    // ---- Baixa ------------------------------------------------------------------------------

    public string BaixaValor { get => _baixaValor; set => SetProperty(ref _baixaValor, value ?? ""); }
    public string BaixaTitulo => _baixaEmConfirmacao is not null ? _baixaTitulo : "";

    /// <summary>Settles the commitment at once, for its own amount (the row's «Baixar» when no amount is asked).</summary>
    public RelayCommand<long?> BaixarCommand => _cmdBaixar ??= new RelayCommand<long?>(id =>
    {
        if (id is long previstoId) ExecutarBaixa(previstoId, null);
    });
    private RelayCommand<long?>? _cmdBaixar;

    /// <summary>
    /// Opens the amount confirmation of a settlement. An instalment, a dividend, a settled row or an
    /// unknown id skip it and settle directly (the service reports what is wrong).
    /// </summary>
    public RelayCommand<long?> AbrirBaixaCommand => _cmdAbrirBaixa ??= new RelayCommand<long?>(id =>
    {
        if (id is not long previstoId) return;
        var l = LinhaDe(previstoId);
        if (l is null || l.Baixado || l.P.ParcelaId is not null || l.EhProvento)
        {
            ExecutarBaixa(previstoId, null);
            return;
        }
        _ocorrenciaEmEdicao = null;
        PerguntaDaLigacao = null;
        BaixaValor = Math.Abs(l.P.Valor).ToString("N2", Br);
        _baixaTitulo = $"Baixar «{(l.P.Descricao ?? "compromisso").Trim()}» de {DataDoDominio.ParaTela(l.P.Data)}: confira o valor pago";
        _baixaEmConfirmacao = previstoId;
        Responder(previstoId, null);
        foreach (var n in new[] { nameof(BaixaEmConfirmacao), nameof(BaixaTitulo), nameof(OcorrenciaEmEdicao) }) OnPropertyChanged(n);
    });
    private RelayCommand<long?>? _cmdAbrirBaixa;

    /// <summary>
    /// Settles with the typed amount (always positive; the commitment's side does not change).
    /// An unchanged amount settles for the commitment's own.
    /// </summary>
    public RelayCommand ConfirmarBaixaCommand => _cmdConfirmarBaixa ??= new RelayCommand(() =>
    {
        if (_baixaEmConfirmacao is not long previstoId) return;
        var l = LinhaDe(previstoId);
        if (l is null) { FecharBaixa(); Responder(null, "Compromisso inexistente."); return; }
        var lido = DinheiroDigitado.Ler(BaixaValor, false);
        if (!lido.EhOk || lido.Valor <= 0m)
        {
            Responder(previstoId, (lido.Mensagem ?? "Valor inválido.") + " (Digite o valor pago, positivo: o lado do compromisso não muda.) Nada foi gravado.");
            return;
        }
        var com = l.P.Valor < 0m ? -lido.Valor : lido.Valor;
        FecharBaixa();
        ExecutarBaixa(previstoId, com == l.P.Valor ? null : com);
        if (_valorDaBaixaPendente is null && !TemPerguntaDaLigacao && com != l.P.Valor
            && Resultado is { } r && r.StartsWith("Baixado", StringComparison.Ordinal))
            Responder(previstoId, r + $" O compromisso era de {Math.Abs(l.P.Valor).ToString("N2", Br)}; ele ficou com o pago, {lido.Valor.ToString("N2", Br)}.");
    });
    private RelayCommand? _cmdConfirmarBaixa;

    public RelayCommand CancelarBaixaCommand => _cmdCancelarBaixa ??= new RelayCommand(() =>
    {
        var id = _baixaEmConfirmacao;
        FecharBaixa();
        Responder(id, "Nada foi gravado: o compromisso segue em aberto.");
    });
    private RelayCommand? _cmdCancelarBaixa;

    private void FecharBaixa()
    {
        _baixaEmConfirmacao = null;
        MarcarAsLinhas();
        OnPropertyChanged(nameof(BaixaEmConfirmacao));
        OnPropertyChanged(nameof(BaixaTitulo));
    }

    /// <summary>
    /// Settles a commitment: the service first looks for the payment in the statement; when it may be
    /// there, the link question opens (link to a line, or register the payment) and nothing is written yet.
    /// </summary>
    private void ExecutarBaixa(long previstoId, decimal? valorPago)
    {
        _valorDaBaixaPendente = valorPago is decimal v ? (previstoId, v) : null;
        if (Barrado(out var motivo)) { Responder(previstoId, motivo); return; }
        Ocupado = true;
        try
        {
            var l = _baixa.Baixar(previstoId, _hojeIso, false, valorPago, null);
            _valorDaBaixaPendente = null;
            PerguntaDaLigacao = null;
            var texto = _baixa.LigouAoExtrato is not null
                ? $"Baixado com o lançamento que já estava no extrato ({DataDoDominio.ParaTela(l.Data)}): nada novo foi gravado, e a despesa não conta duas vezes."
                : $"Baixado — virou o lançamento real #{l.Id} (agora ele conta no saldo).";
            Recarregar();
            Responder(previstoId, texto);
        }
        catch (PagamentoTalvezNoExtratoException talvez)
        {
            var p = LinhaDe(talvez.PrevistoId);
            PerguntaDaLigacao = new PerguntaDaLigacaoVM(talvez.PrevistoId, p?.Descricao ?? "", p?.P.Data ?? "", talvez.Candidatos,
                LigarAoExtrato, BaixarSemExtrato, () =>
                {
                    PerguntaDaLigacao = null;
                    Responder(talvez.PrevistoId, "Nada foi gravado: o compromisso segue em aberto.");
                });
            Responder(talvez.PrevistoId, talvez.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
        {
            Responder(previstoId, ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message);
        }
        finally { Ocupado = false; }
    }

    /// <summary>The question «is this payment already in the statement?» of the last settlement; null when none.</summary>
    public PerguntaDaLigacaoVM? PerguntaDaLigacao
    {
        get => _perguntaDaLigacao;
        private set { if (SetProperty(ref _perguntaDaLigacao, value)) OnPropertyChanged(nameof(TemPerguntaDaLigacao)); }
    }
    public bool TemPerguntaDaLigacao => _perguntaDaLigacao is not null;

    private void LigarAoExtrato(long previstoId, long lancamentoId)
    {
        if (Barrado(out var motivo)) { Responder(previstoId, motivo); return; }
        try
        {
            var l = _baixa.LigarAoExtrato(previstoId, lancamentoId);
            PerguntaDaLigacao = null;
            Recarregar();
            Responder(previstoId, $"Ligado ao pagamento do extrato de {DataDoDominio.ParaTela(l.Data)} ({l.Valor.ToString("N2", Br)}): "
                + "o compromisso ficou com o valor pago e nada novo foi gravado, então ele não conta duas vezes.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
        {
            Responder(previstoId, ex.Message);
        }
    }

    private void BaixarSemExtrato(long previstoId)
    {
        if (Barrado(out var motivo)) { Responder(previstoId, motivo); return; }
        try
        {
            var valor = _valorDaBaixaPendente is { } px && px.previstoId == previstoId ? px.valor : (decimal?)null;
            var l = _baixa.Baixar(previstoId, _hojeIso, true, valor, null);
            _valorDaBaixaPendente = null;
            PerguntaDaLigacao = null;
            Recarregar();
            Responder(previstoId, $"Baixado — virou o lançamento real #{l.Id} (agora ele conta no saldo).");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
        {
            Responder(previstoId, ex.Message);
        }
    }

    // ---- Edição de uma ocorrência -------------------------------------------------------------

    public string EdicaoValor { get => _edicaoValor; set => SetProperty(ref _edicaoValor, value ?? ""); }
    public string EdicaoData { get => _edicaoData; set => SetProperty(ref _edicaoData, value ?? ""); }
    public string EdicaoDescricao { get => _edicaoDescricao; set => SetProperty(ref _edicaoDescricao, value ?? ""); }

    /// <summary>Opens the correction of one occurrence (value, date, description) under its row.</summary>
    public RelayCommand<long?> EditarCommand => _cmdEditar ??= new RelayCommand<long?>(id =>
    {
        if (id is not long previstoId || LinhaDe(previstoId) is not { PodeEditar: true } l) return;
        _baixaEmConfirmacao = null;
        EdicaoValor = Math.Abs(l.P.Valor).ToString("N2", Br);
        EdicaoData = DataDoDominio.ParaTela(l.P.Data) ?? l.P.Data;
        EdicaoDescricao = l.P.Descricao ?? "";
        _ocorrenciaEmEdicao = previstoId;
        Responder(previstoId, null);
        foreach (var n in new[] { nameof(OcorrenciaEmEdicao), nameof(BaixaEmConfirmacao), nameof(BaixaTitulo) }) OnPropertyChanged(n);
    });
    private RelayCommand<long?>? _cmdEditar;

    /// <summary>
    /// Saves the correction of the occurrence. The amount is typed positive and keeps the
    /// commitment's side; an unreadable amount or date is refused and nothing is written.
    /// </summary>
    public RelayCommand SalvarEdicaoCommand => _cmdSalvarEdicao ??= new RelayCommand(() =>
    {
        if (_ocorrenciaEmEdicao is not long previstoId || LinhaDe(previstoId) is not { } l) return;
        var lido = DinheiroDigitado.Ler(EdicaoValor, false);
        if (!lido.EhOk || lido.Valor <= 0m)
        {
            Responder(previstoId, (lido.Mensagem ?? "Valor inválido.") + " (Digite o valor, positivo: o lado do compromisso não muda.) Nada foi gravado.");
            return;
        }
        if (DataDoDominio.LerParaIso(EdicaoData) is not { } dataIso)
        {
            Responder(previstoId, (DataDoDominio.RecusaDigitada(EdicaoData, "data") ?? "Digite a data do compromisso (dd/mm/aaaa).") + " Nada foi gravado.");
            return;
        }
        if (Barrado(out var motivo)) { Responder(previstoId, motivo); return; }
        var valor = l.P.Valor < 0m ? -lido.Valor : lido.Valor;
        var descricao = string.IsNullOrWhiteSpace(EdicaoDescricao) ? null : EdicaoDescricao.Trim();
        try
        {
            BRABELIX.Data.Infra.Atomico.Executar(_conn, "corrigir_compromisso", () =>
            {
                _previstos.AtualizarValor(previstoId, valor, descricao);
                _previstos.AtualizarDataEDescricao(previstoId, dataIso, descricao);
            });
            _ocorrenciaEmEdicao = null;
            Recarregar();
            Responder(previstoId, "Compromisso corrigido: " + DataDoDominio.ParaTela(dataIso) + " · " + valor.ToString("N2", Br) + ".");
            OnPropertyChanged(nameof(OcorrenciaEmEdicao));
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            Responder(previstoId, ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message);
        }
    });
    private RelayCommand? _cmdSalvarEdicao;

    public RelayCommand CancelarEdicaoCommand => _cmdCancelarEdicao ??= new RelayCommand(() =>
    {
        var id = _ocorrenciaEmEdicao;
        _ocorrenciaEmEdicao = null;
        Responder(id, null);
        OnPropertyChanged(nameof(OcorrenciaEmEdicao));
    });
    private RelayCommand? _cmdCancelarEdicao;

    // ---- Excluir, pular, cancelar a série -------------------------------------------------------

    /// <summary>Deletes an open commitment that stands alone (not of a series, an instalment, a DARF or a dividend).</summary>
    public RelayCommand<long?> ExcluirCommand => _cmdExcluir ??= new RelayCommand<long?>(id =>
    {
        if (id is not long previstoId || LinhaDe(previstoId) is not { PodeExcluir: true }) return;
        if (Barrado(out var motivo)) { Responder(previstoId, motivo); return; }
        try
        {
            var saiu = _previstos.ExcluirAberto(previstoId);
            Recarregar();
            Responder(null, saiu ? "Compromisso excluído: ele saiu da lista e do saldo projetado." : "O compromisso já não estava em aberto: nada mudou.");
        }
        catch (SqliteException ex) { Responder(previstoId, MensagemDeErroDaBase.Para(ex, "gravação")); }
    });
    private RelayCommand<long?>? _cmdExcluir;

    /// <summary>Skips one occurrence of a recurring series: it leaves the list and the engine does not generate it again.</summary>
    public RelayCommand<long?> PularCommand => _cmdPular ??= new RelayCommand<long?>(id =>
    {
        if (id is not long previstoId || LinhaDe(previstoId) is not { PodePular: true } l || l.Grupo is not { } grupo) return;
        if (Barrado(out var motivo)) { Responder(previstoId, motivo); return; }
        try
        {
            BRABELIX.Data.Infra.Atomico.Executar(_conn, "pular_ocorrencia", () =>
            {
                _recorrencias.MarcarPulada(grupo, l.P.Data);
                _previstos.ExcluirAberto(previstoId);
            });
            Recarregar();
            Responder(null, $"A ocorrência de {DataDoDominio.ParaTela(l.P.Data)} foi pulada; a série segue nas outras datas.");
        }
        catch (SqliteException ex) { Responder(previstoId, MensagemDeErroDaBase.Para(ex, "gravação")); }
    });
    private RelayCommand<long?>? _cmdPular;

    /// <summary>Cancels a whole series: the open occurrences leave; the settled ones stay, since that money did go.</summary>
    public RelayCommand<string?> CancelarSerieCommand => _cmdCancelarSerie ??= new RelayCommand<string?>(CancelarSerie);
    private RelayCommand<string?>? _cmdCancelarSerie;

    /// <summary>The same cancellation, from a subscription's row («Cancelar a série»).</summary>
    public RelayCommand<string?> PararDeRepetirCommand => _cmdParar ??= new RelayCommand<string?>(CancelarSerie);
    private RelayCommand<string?>? _cmdParar;

    private void CancelarSerie(string? grupo)
    {
        if (string.IsNullOrWhiteSpace(grupo)) return;
        if (Barrado(out var motivo)) { Responder(null, motivo); return; }
        try
        {
            var (canceladas, mantidas) = _recorrencias.CancelarSerie(grupo);
            Recarregar();
            Responder(null, "Série cancelada: " + Plural.De(canceladas, "ocorrência em aberto saiu", "ocorrências em aberto saíram")
                + (mantidas > 0 ? "; " + Plural.De(mantidas, "já baixada fica", "já baixadas ficam") + " marcada" + (mantidas == 1 ? "" : "s") + "." : "."));
        }
        catch (InvalidOperationException ex) { Responder(null, ex.Message); }
        catch (SqliteException ex) { Responder(null, MensagemDeErroDaBase.Para(ex, "gravação")); }
    }

    // ---- DARF e provento ------------------------------------------------------------------------

    /// <summary>A DARF is paid on its own screen, which asks the account, the fine and the interest.</summary>
    public RelayCommand<long?> PagarODarfCommand => _cmdPagarDarf ??= new RelayCommand<long?>(_ =>
    {
        if (Navegar?.Invoke("tela.darf") is { } problema) Responder(null, problema);
    });
    private RelayCommand<long?>? _cmdPagarDarf;

    /// <summary>
    /// Receives an announced dividend: the commitment is settled (the money enters the account) and
    /// the dividend is then registered on its asset in «Proventos que chegaram», which reads the
    /// entry just written.
    /// </summary>
    public RelayCommand<long?> ReceberProventoCommand => _cmdReceber ??= new RelayCommand<long?>(id =>
    {
        if (id is not long previstoId || LinhaDe(previstoId) is not { PodeReceberProvento: true }) return;
        ExecutarBaixa(previstoId, null);
        if (Resultado is { } r && r.StartsWith("Baixado", StringComparison.Ordinal))
            Responder(previstoId, r + " Registre o provento no ativo em «Proventos que chegaram».");
    });
    private RelayCommand<long?>? _cmdReceber;

    // ---- Sugestões de recorrentes ---------------------------------------------------------------

    /// <summary>Outflows the history shows every month that have no series yet.</summary>
    public ObservableCollection<RecorrenteSugeridoVM> Sugestoes { get; } = new();
    public bool TemSugestoes => Sugestoes.Count > 0;

    private IReadOnlyList<RecorrenteSugerido> _sugeridos = Array.Empty<RecorrenteSugerido>();

    private void RecarregarSugestoes()
    {
        try { _sugeridos = new RecorrentesDoHistorico(_conn).Sugestoes(_hojeIso); }
        catch (Exception ex) when (ex is SqliteException or ArgumentException) { _sugeridos = Array.Empty<RecorrenteSugerido>(); }
        Sugestoes.Clear();
        foreach (var s in _sugeridos.Where(s => ContaDoFiltro is not long c || s.ContaId == c))
            Sugestoes.Add(new RecorrenteSugeridoVM(s));
        OnPropertyChanged(nameof(TemSugestoes));
    }

    /// <summary>Creates the monthly series of a suggestion, on its typical day, with the chosen end.</summary>
    public RelayCommand<RecorrenteSugeridoVM?> CriarRecorrenteCommand => _cmdCriarRec ??= new RelayCommand<RecorrenteSugeridoVM?>(s =>
    {
        if (s is null) return;
        Resultado = CriarSerieDa(s);
    });
    private RelayCommand<RecorrenteSugeridoVM?>? _cmdCriarRec;

    /// <summary>Dismisses a suggestion for good: that outflow is not recurring and the suggestion does not come back.</summary>
    public RelayCommand<RecorrenteSugeridoVM?> DescartarSugestaoCommand => _cmdDescartar ??= new RelayCommand<RecorrenteSugeridoVM?>(s =>
    {
        if (s is null) return;
        if (Barrado(out var motivo)) { Resultado = motivo; return; }
        try
        {
            new RecorrentesDoHistorico(_conn).Descartar(s.Chave);
            Sugestoes.Remove(s);
            OnPropertyChanged(nameof(TemSugestoes));
            RecarregarAssinaturas();
            Resultado = $"Sugestão descartada: «{s.Descricao}» não volta.";
        }
        catch (SqliteException ex) { Resultado = MensagemDeErroDaBase.Para(ex, "gravação"); }
    });
    private RelayCommand<RecorrenteSugeridoVM?>? _cmdDescartar;

    private string CriarSerieDa(RecorrenteSugeridoVM s)
    {
        var total = s.TotalEscolhido(out var recusa);
        if (recusa is not null) return recusa;
        if (Barrado(out var motivo)) return motivo;
        Ocupado = true;
        try
        {
            var grupo = _recorrencias.CriarSerieDoDiaTipico(s.S.ContaId, s.S.Proxima, s.S.DiaTipico, -Math.Abs(s.S.ValorMedio),
                total, s.S.Descricao, s.S.CategoriaId, _hojeIso);
            Recarregar();
            return $"Compromisso mensal criado: «{s.Descricao}», {s.RepeticaoFmt}. Ele já está na lista e no saldo projetado (série {grupo}).";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException or SqliteException)
        {
            return ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message;
        }
        finally { Ocupado = false; }
    }

    // ---- Assinaturas ----------------------------------------------------------------------------

    /// <summary>The subscriptions: the registered series of subscription categories, then the ones only detected.</summary>
    public ObservableCollection<AssinaturaVM> Assinaturas { get; } = new();
    public bool TemAssinaturas => Assinaturas.Count > 0;
    public string TotalDasAssinaturasFmt { get; private set; } = "";

    private void RecarregarAssinaturas()
    {
        Assinaturas.Clear();
        try
        {
            IReadOnlySet<long>? contas = ContaDoFiltro is long c ? new HashSet<long> { c } : null;
            var lidas = AssinaturasDaAgenda.Ler(_conn, contas, _sugeridos);
            var porChave = Sugestoes.ToDictionary(s => s.Chave, StringComparer.Ordinal);
            foreach (var a in lidas.Itens)
                Assinaturas.Add(new AssinaturaVM(a, a.Chave is { } k && porChave.TryGetValue(k, out var s) ? s : null));
            TotalDasAssinaturasFmt = lidas.Itens.Count == 0 ? ""
                : $"R$ {lidas.TotalPorMes.ToString("N2", Br)} por mês · R$ {lidas.TotalPorAno.ToString("N2", Br)} por ano";
        }
        catch (SqliteException) { TotalDasAssinaturasFmt = ""; }
        OnPropertyChanged(nameof(TemAssinaturas));
        OnPropertyChanged(nameof(TotalDasAssinaturasFmt));
    }

    /// <summary>Turns a detected subscription (seen only in the statement) into a series, with its suggestion's end.</summary>
    public RelayCommand<AssinaturaVM?> TornarAssinaturaCommand => _cmdTornar ??= new RelayCommand<AssinaturaVM?>(a =>
    {
        if (a?.Sugestao is not { } s) return;
        Resultado = CriarSerieDa(s);
    });
    private RelayCommand<AssinaturaVM?>? _cmdTornar;

    // ---- Apoio ------------------------------------------------------------------------------------

    /// <summary>The commitments tied to a DARF; none when the base has no such column.</summary>
    private IReadOnlySet<long> CompromissosDeDarf()
    {
        try { return _conn.Query<long>("SELECT id FROM previsto WHERE darf_id IS NOT NULL").ToHashSet(); }
        catch (SqliteException) { return new HashSet<long>(); }
    }
}
