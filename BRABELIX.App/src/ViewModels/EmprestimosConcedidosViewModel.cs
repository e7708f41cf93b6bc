/*
 * Lists the active loans granted, each with what is left to receive and what has already come back
 * as of the fixed day given at construction, and for the selected loan shows its linked repayments
 * and the unlinked entries that could be linked to it. The selection in _escolhido drives both
 * detail lists: Recarregar rebuilds everything, reselects a loan and reloads its details, and each
 * write command ends by calling it. The write commands (register, link, unlink, correct, delete)
 * first call ExigirEscrita, and they report blocks, validation failures and results through
 * Resultado. The three row classes only wrap data and format it for the pt-BR culture.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Empréstimo concedido, na tela.</summary>
public sealed class EmprestimoConcedidoNaListaVM
{
    /// <summary>
    /// "N2" under pt-BR groups thousands with dots and uses a decimal comma with two places: 1234.5
    /// becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Recebido, saldo and the repayment count are computed by Recarregar for its reference day and
    /// stored as given; the row does not recompute them.
    /// </summary>
    public EmprestimoConcedidoNaListaVM(EmprestimoConcedido e, string credor,
        decimal recebido, decimal saldo, int recebimentos)
    {
        E = e;
        Credor = credor;
        Recebido = recebido;
        Saldo = saldo;
        QuantosRecebimentos = recebimentos;
    }

    public EmprestimoConcedido E { get; }
    public long Id => E.Id;
    public string Devedor => E.Devedor;
    /// <summary>Quem emprestou o dinheiro.</summary>
    public string Credor { get; }
    public decimal Recebido { get; }
    public decimal Saldo { get; }
    public int QuantosRecebimentos { get; }

    /// <summary>
    /// Built from the entity's opening amount and opening day, so it stays the same as repayments
    /// come in.
    /// </summary>
    public string AberturaFmt =>
        "R$ " + E.SaldoInicial.ToString("N2", Br)
        + " em " + DataDoDominio.ParaTela(E.SaldoEm);

    /// <summary>«R$ 60,00».</summary>
    public string RecebidoFmt => "R$ " + Recebido.ToString("N2", Br);
    public string SaldoFmt => "R$ " + Saldo.ToString("N2", Br);
    public string RecebimentosFmt =>
        Plural.De(QuantosRecebimentos, "recebimento", "recebimentos");

    /// <summary>
    /// Joins devedor, credor, the pending saldo and the repayment count text into one sentence, so
    /// the row is described without reading its columns.
    /// </summary>
    public string NomeAcessivel =>
        $"Empréstimo a {Devedor}, o crédito é de {Credor}, a receber {SaldoFmt}, {RecebimentosFmt}";
}

/// <summary>
/// Um recebimento de um empréstimo, na outra direção: ele já aconteceu.
/// </summary>
public sealed class RecebimentoDoEmprestimoVM
{
    private static readonly CultureInfo Br = new("pt-BR");

    public RecebimentoDoEmprestimoVM(EmprestimoConcedidoService.RecebimentoDetalhado r) => R = r;
    public EmprestimoConcedidoService.RecebimentoDetalhado R { get; }

    /// <summary>
    /// A value of ten or more characters is cut to its first ten before formatting; a shorter value
    /// is passed through whole.
    /// </summary>
    public string DataFmt =>
        DataDoDominio.ParaTela(R.Data.Length >= 10 ? R.Data[..10] : R.Data);
    public string ValorFmt => R.Valor.ToString("N2", Br);
    /// <summary>
    /// The holder is added in parentheses only when it is present: "Conta (Holder)" or just
    /// "Conta".
    /// </summary>
    public string ContaFmt =>
        string.IsNullOrEmpty(R.TitularDaConta) ? R.Conta : $"{R.Conta} ({R.TitularDaConta})";
    public string Descricao => R.Descricao ?? "";
    /// <summary>
    /// PelaAgenda decides both this label and LigadoAMao, so the two always agree.
    /// </summary>
    public string ComoFmt => R.PelaAgenda ? "pela Agenda" : "ligado à mão";
    /// <summary>Só o que foi ligado à mão se pode desfazer aqui; a Agenda responde por si.</summary>
    public bool LigadoAMao => !R.PelaAgenda;

    public string NomeAcessivel =>
        $"{DataFmt}, {ValorFmt}, na conta {ContaFmt}, {ComoFmt}";
}

/// <summary>Entrada sem ligação que pode ser a devolução de um empréstimo.</summary>
public sealed class CandidatoARecebimentoVM
{
    private static readonly CultureInfo Br = new("pt-BR");

    public CandidatoARecebimentoVM(EmprestimoConcedidoService.CandidatoARecebimento c) => C = c;
    public EmprestimoConcedidoService.CandidatoARecebimento C { get; }

    /// <summary>
    /// Same date handling as in RecebimentoDoEmprestimoVM: anything past the first ten characters
    /// is dropped.
    /// </summary>
    public string DataFmt =>
        DataDoDominio.ParaTela(C.Data.Length >= 10 ? C.Data[..10] : C.Data);
    public string ValorFmt => C.Valor.ToString("N2", Br);
    public string ContaFmt =>
        string.IsNullOrEmpty(C.TitularDaConta) ? C.Conta : $"{C.Conta} ({C.TitularDaConta})";
    public string Descricao => C.Descricao ?? "";

    /// <summary>
    /// Unlike the repayment row, the description takes the place of the how-linked text, because a
    /// candidate has no link yet.
    /// </summary>
    public string NomeAcessivel =>
        $"{DataFmt}, {ValorFmt}, na conta {ContaFmt}, {Descricao}";
}

/// <summary>
/// Screen state for loans granted; all reads and writes go through the one shared connection, and
/// every saldo and recebido is computed for _hojeIso.
/// </summary>
public sealed class EmprestimosConcedidosViewModel : ViewModelBase
{
    private readonly SqliteConnection _c;
    /// <summary>
    /// Reference day for RecebidoAte and SaldoEm and the default day of a new form; it does not
    /// change for the life of the view model.
    /// </summary>
    private readonly string _hojeIso;

    public EmprestimosConcedidosViewModel(SqliteConnection c, string hojeIso)
    {
        _c = c;
        _hojeIso = hojeIso;
        LigarCommand = new RelayCommand(Ligar);
        DesfazerLigacaoCommand = new RelayCommand(DesfazerLigacao);
        RegistrarNovoCommand = new RelayCommand(RegistrarNovo);
        // The form is built before the first load; it does not depend on the list.
        _formularioNovo = NovoFormulario();
        // Must run before the next line: before loading, Emprestimos is empty and Vazio would
        // always be true, so the form would open even on a database that already has loans.
        Recarregar();
        // Set on the field, without a change notice, because no view is bound yet during
        // construction.
        _formularioAberto = Vazio;
    }

    /// <summary>
    /// Replaced by a fresh form after each successful registration, so the typed fields never carry
    /// over.
    /// </summary>
    private FormularioDoEmprestimoConcedidoVM? _formularioNovo;
    /// <summary>
    /// O formulário mora aqui e não na tela: a tela o desenha, o teste o preenche
    /// e manda registrar, e a conta é uma só.
    /// </summary>
    public FormularioDoEmprestimoConcedidoVM? FormularioNovo => _formularioNovo;

    /// <summary>Titular ativo: o credor por omissão é quem está usando.</summary>
    private FormularioDoEmprestimoConcedidoVM NovoFormulario() => new(
        _c,
        _c.ExecuteScalar<long?>("SELECT id FROM pessoa WHERE papel='titular' AND estado_ciclo='ativa' ORDER BY id LIMIT 1"),
        true,
        _hojeIso,
        null);

    private bool _formularioAberto;
    /// <summary>
    /// Começa fechado quando já há empréstimos na lista, para a lista não ser
    /// empurrada para baixo. Num banco vazio, a tela abre para registrar o primeiro.
    /// </summary>
    public bool FormularioAberto
    {
        get => _formularioAberto;
        set => SetProperty(ref _formularioAberto, value);
    }

    public RelayCommand RegistrarNovoCommand { get; }

    /// <summary>
    /// Key of the request last warned about as a duplicate, in the form "DEVEDOR|value|day"; null
    /// when no warning is pending.
    /// </summary>
    private string? _creditoIgualConfirmado;

    /// <summary>
    /// Order: write check, form validation, duplicate guard, then registration; each step that
    /// fails sets Resultado and stops before anything is written.
    /// </summary>
    private void RegistrarNovo()
    {
        try { ExigirEscrita(); }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; return; }
        // A non-null message means the form is invalid and pedido should not be used; a null
        // message means pedido is filled.
        var mensagem = FormularioNovo!.Ler(0m, out var pedido);
        if (mensagem is not null) { Resultado = mensagem; return; }

        // O segundo aperto do mesmo pedido grava.
        var chave = $"{pedido!.Devedor.Trim().ToUpperInvariant()}|{pedido.Valor.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{pedido.DataIso}";
        // A duplicate is an active loan with the same devedor (trimmed, case ignored), the same
        // opening amount and the same day. The first click on such a request stores its key and
        // stops; a second click with the identical key skips the check and registers. If the
        // devedor, the value or the day is changed between clicks, the key differs and the warning
        // is shown again.
        if (_creditoIgualConfirmado != chave
            && new EmprestimoConcedidoService(_c).Ativos()
                .Any(e => string.Equals(e.Devedor.Trim(), pedido.Devedor.Trim(), StringComparison.OrdinalIgnoreCase)
                    && e.SaldoInicial == pedido.Valor
                    && e.SaldoEm == pedido.DataIso))
        {
            _creditoIgualConfirmado = chave;
            Resultado = $"Já existe um empréstimo igual a {pedido.Devedor}: mesmo valor, mesmo dia. "
                + "Se é outro, clique de novo para registrar. Nada foi gravado.";
            return;
        }
        // Cleared once the request goes through, so a later identical request is warned about
        // again instead of passing on the old confirmation.
        _creditoIgualConfirmado = null;

        try
        {
            // The day and account come from the same validated request; leading spaces in the
            // returned text are trimmed for display.
            var resultado = new EmprestimoDoLancamento(_c).Registrar(
                pedido, pedido!.DataIso, pedido.ContaId, null);
            // Na tela os campos voltam vazios — não sobra nada para repetir sem ver.
            _formularioNovo = NovoFormulario();
            OnPropertyChanged(nameof(FormularioNovo));
            FormularioAberto = false;
            // Reloaded so the new loan appears with its saldo and is counted in the totals;
            // Resultado is set last, since Recarregar does not touch it.
            Recarregar();
            Resultado = resultado.TrimStart();
        }
        catch (InvalidOperationException ex) { Resultado = ex.Message; }
    }

    /// <summary>
    /// Rebuilt by Recarregar, CarregarDoEscolhido and CarregarCandidatos by clearing and adding, so
    /// bound views see item changes and never get a new collection.
    /// </summary>
    public ObservableCollection<EmprestimoConcedidoNaListaVM> Emprestimos { get; } = new();
    public ObservableCollection<RecebimentoDoEmprestimoVM> Recebimentos { get; } = new();
    public ObservableCollection<CandidatoARecebimentoVM> Candidatos { get; } = new();

    /// <summary>
    /// Has no change notice of its own; Recarregar raises it by name after rebuilding the list.
    /// </summary>
    public bool Vazio => Emprestimos.Count == 0;
    public bool TemEmprestimos => !Vazio;
    public string MensagemVazio =>
        "Nenhum empréstimo concedido registrado. O crédito a receber nasce da declaração "
        + "importada (Arquivo › Importar arquivo…), do grupo 05, código 01 de Bens e Direitos, "
        + "da saída do dinheiro no Extrato («É um empréstimo que fiz a alguém») "
        + "ou do formulário abaixo.";
    /// <summary>
    /// A plain number with no grouping, whatever the current culture.
    /// </summary>
    public string QuantosFmt => Emprestimos.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>O que falta receber e o que já voltou, somados sobre a lista de hoje.</summary>
    private (decimal saldo, decimal recebido) TotaisDaLista =>
        EmprestimoConcedidoService.Totais(Emprestimos.Select(e => (e.Saldo, e.Recebido)));

    /// <summary>
    /// Each read recomputes the totals over the current list; there is no cached value to keep in
    /// sync.
    /// </summary>
    public string SaldoTotalFmt =>
        "R$ " + TotaisDaLista.saldo.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    public string RecebidoTotalFmt =>
        "R$ " + TotaisDaLista.recebido.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    private EmprestimoConcedidoNaListaVM? _escolhido;
    /// <summary>
    /// Null is ignored, so a view cannot clear the selection by deselecting; only Recarregar and
    /// the delete command set the field directly. Picking the same loan again does not reload its
    /// details.
    /// </summary>
    public EmprestimoConcedidoNaListaVM? Escolhido
    {
        get => _escolhido;
        set
        {
            if (value is null || Equals(_escolhido, value)) return;
            _escolhido = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TemEscolhido));
            OnPropertyChanged(nameof(TituloDoEscolhido));
            CarregarDoEscolhido();
        }
    }

    public bool TemEscolhido => _escolhido is not null;
    public string TituloDoEscolhido =>
        _escolhido is null ? "" : $"Empréstimo a {_escolhido.Devedor} · o crédito é de {_escolhido.Credor}";

    /// <summary>
    /// Filter for the candidate list, passed to CandidatosARecebimento.
    /// </summary>
    private bool _soDaCategoria = true;
    /// <summary>Começa marcada: o mais provável é a devolução cair numa categoria feita para isso.</summary>
    public bool SoDaCategoria
    {
        get => _soDaCategoria;
        // Candidates are reloaded only when the value really changes; the repayment list does not
        // depend on this filter.
        set { if (SetProperty(ref _soDaCategoria, value)) CarregarCandidatos(); }
    }

    public CandidatoARecebimentoVM? CandidatoEscolhido
    {
        get => _candidato;
        set => SetProperty(ref _candidato, value);
    }
    private CandidatoARecebimentoVM? _candidato;

    public RecebimentoDoEmprestimoVM? RecebimentoEscolhido
    {
        get => _recebimento;
        set => SetProperty(ref _recebimento, value);
    }
    private RecebimentoDoEmprestimoVM? _recebimento;

    public bool TemRecebimentos => Recebimentos.Count > 0;
    /// <summary>
    /// False when no loan is selected, so the "no repayments" text is not shown with an empty
    /// screen.
    /// </summary>
    public bool SemRecebimentos => TemEscolhido && Recebimentos.Count == 0;
    public bool TemCandidatos => Candidatos.Count > 0;
    /// <summary>Diz a verdade quando não há escolha nenhuma: «nenhum item» seria mentira.</summary>
    public bool SemCandidatos => TemEscolhido && Candidatos.Count == 0;

    /// <summary>
    /// The empty-list text changes with the filter: with the filter on it suggests clearing the
    /// box; with it off there is nothing wider to show.
    /// </summary>
    public string FraseSemCandidatos => SoDaCategoria
        ? "Nenhuma entrada solta na categoria «devolução do empréstimo recebida». Desmarque a caixa acima para ver todas as entradas sem ligação."
        : "Nenhuma entrada sem ligação depois do saldo de abertura deste empréstimo.";

    private string? _resultado;
    public string? Resultado
    {
        get => _resultado;
        // Only the commands of this class set the result text.
        private set => SetProperty(ref _resultado, value);
    }

    public RelayCommand LigarCommand { get; }
    public RelayCommand DesfazerLigacaoCommand { get; }

    /// <summary>
    /// Keeps the selected loan across reloads by Id, since the row objects are all rebuilt.
    /// </summary>
    private void Recarregar()
    {
        // Captured before the list is cleared; afterwards the old row no longer belongs to
        // Emprestimos.
        var antes = _escolhido?.Id;
        var svc = new EmprestimoConcedidoService(_c);
        // De quem veio o dinheiro: o credor de cada empréstimo.
        var empresas = new EmprestimoDoLancamento(_c);

        Emprestimos.Clear();
        foreach (var e in svc.Ativos())
        {
            var recebimentos = svc.Recebimentos(e.Id);
            var recebido = svc.RecebidoAte(e, _hojeIso);
            // When SaldoEm yields no value for the day, the opening amount is shown as the full
            // saldo.
            var saldo = svc.SaldoEm(e, _hojeIso) ?? e.SaldoInicial;
            Emprestimos.Add(new EmprestimoConcedidoNaListaVM(
                e, empresas.CredorDe(e), recebido, saldo, recebimentos.Count));
        }

        // The previous loan is reselected if it is still active; otherwise the first loan is, and
        // the selection becomes null when the list is empty.
        _escolhido = Emprestimos.FirstOrDefault(e => e.Id == antes) ?? Emprestimos.FirstOrDefault();
        // The field was set directly, bypassing the Escolhido setter, so every property that
        // depends on the list or the selection is announced here by name.
        foreach (var p in new[] { nameof(Vazio), nameof(TemEmprestimos), nameof(QuantosFmt),
            nameof(SaldoTotalFmt), nameof(RecebidoTotalFmt),
            nameof(Escolhido), nameof(TemEscolhido), nameof(TituloDoEscolhido) }) OnPropertyChanged(p);

        // Any reload closes an open correction, so its fields cannot be saved against a loan that
        // may have changed.
        EmCorrecao = false;
        // Reloaded even when the same loan stays selected, because its links or amounts may have
        // changed.
        CarregarDoEscolhido();
    }

    /// <summary>
    /// Fills the repayments of the selected loan, then the candidates; with no selection both lists
    /// end up empty.
    /// </summary>
    private void CarregarDoEscolhido()
    {
        Recebimentos.Clear();
        if (_escolhido is { } e)
            foreach (var r in new EmprestimoConcedidoService(_c).RecebimentosDetalhados(e.Id))
                Recebimentos.Add(new RecebimentoDoEmprestimoVM(r));
        // Cleared so that undoing a link cannot act on a row from the previous load.
        RecebimentoEscolhido = null;
        OnPropertyChanged(nameof(TemRecebimentos));
        OnPropertyChanged(nameof(SemRecebimentos));
        CarregarCandidatos();
    }

    private void CarregarCandidatos()
    {
        Candidatos.Clear();
        if (_escolhido is { } e)
            foreach (var c in new EmprestimoConcedidoService(_c)
                .CandidatosARecebimento(e.E, SoDaCategoria, 200))
                Candidatos.Add(new CandidatoARecebimentoVM(c));
        // Cleared for the same reason as the repayment selection: a stale candidate must not be
        // linked.
        CandidatoEscolhido = null;
        foreach (var p in new[] { nameof(TemCandidatos), nameof(SemCandidatos), nameof(FraseSemCandidatos) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Links the chosen unlinked entry to the selected loan as a repayment.
    /// </summary>
    private void Ligar()
    {
        try { ExigirEscrita(); }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; return; }

        var e = _escolhido;
        if (e is null) { Resultado = "Escolha o empréstimo na lista de cima."; return; }
        var c = CandidatoEscolhido;
        if (c is null)
        {
            Resultado = "Escolha, na lista das entradas sem ligação, a que é a devolução deste empréstimo. Nada foi ligado.";
            return;
        }
        try
        {
            var resultado = new EmprestimoDoLancamento(_c).Ligar(c!.C.LancamentoId, e.Id);
            // c was read before the reload, so its date, value and account still format correctly
            // after the lists are rebuilt.
            Recarregar();
            // The service's own text is appended right after the confirmation, with no separator
            // added here.
            Resultado = $"Ligado: {c.DataFmt}, {c.ValorFmt}, na conta {c.ContaFmt}." + resultado;
        }
        catch (InvalidOperationException ex) { Resultado = ex.Message + " Nada foi ligado."; }
    }

    /// <summary>
    /// Undoes a manual link only; repayments that came from the Agenda are refused before anything
    /// is written.
    /// </summary>
    private void DesfazerLigacao()
    {
        try { ExigirEscrita(); }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; return; }

        var r = RecebimentoEscolhido;
        if (r is null)
        {
            Resultado = "Escolha, na lista dos recebimentos, o que foi ligado à mão. Nada mudou.";
            return;
        }
        if (!r.LigadoAMao)
        {
            // Desligar aqui apagaria a baixa do recebimento previsto, e o dinheiro
            // reapareceria na Agenda como se nunca tivesse entrado. A baixa se desfaz lá.
            Resultado = "Este recebimento veio pela Agenda (o recebimento esperado foi baixado): desfaça a baixa na Agenda. Nada mudou.";
            return;
        }
        var resultado = new EmprestimoDoLancamento(_c).Desligar(r.R.LancamentoId);
        Recarregar();
        // r was captured before the reload cleared the list, so its fields are still usable here.
        Resultado = $"Desfeita: {r.DataFmt}, {r.ValorFmt}." + resultado;
    }

    // =========================================================================
    // Correção do cabeçalho: devedor, valor do crédito, dia do crédito
    // =========================================================================
    // Os recebimentos (as «Ligações») são fatos à parte: corrigir o cabeçalho não
    // mexe neles. Só o saldo a receber, o Espelho e a Agenda seguem o cabeçalho.

    private bool _emCorrecao;
    /// <summary>Aberta pelo botão «Corrigir empréstimo…»: os campos vêm preenchidos.</summary>
    public bool EmCorrecao
    {
        get => _emCorrecao;
        // Opened by AbrirCorrecaoCommand and closed by the cancel command or by any Recarregar.
        private set => SetProperty(ref _emCorrecao, value);
    }

    private string _corrigirDevedor = "";
    public string CorrigirDevedor
    {
        get => _corrigirDevedor;
        // Null from a binding becomes an empty string, so the save step always has text to parse.
        set => SetProperty(ref _corrigirDevedor, value ?? "");
    }

    private string _corrigirValor = "";
    public string CorrigirValor
    {
        get => _corrigirValor;
        set => SetProperty(ref _corrigirValor, value ?? "");
    }

    private string _corrigirDia = "";
    public string CorrigirDia
    {
        get => _corrigirDia;
        set => SetProperty(ref _corrigirDia, value ?? "");
    }

    private RelayCommand? _cmdAbrirCorrecao;
    /// <summary>
    /// Created on first access and then reused; the fields are filled from the selected row, with
    /// the amount in the same pt-BR N2 form the list uses.
    /// </summary>
    public RelayCommand AbrirCorrecaoCommand => _cmdAbrirCorrecao ??= new RelayCommand(() =>
    {
        // With no loan selected the command does nothing and the correction stays closed.
        if (_escolhido is not { } e) return;
        CorrigirDevedor = e.Devedor;
        CorrigirValor = e.E.SaldoInicial.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        CorrigirDia = DataDoDominio.ParaTela(e.E.SaldoEm);
        EmCorrecao = true;
    });

    private RelayCommand? _cmdCancelarCorrecao;
    public RelayCommand CancelarCorrecaoCommand => _cmdCancelarCorrecao ??= new RelayCommand(
        () => EmCorrecao = false);

    private RelayCommand? _cmdGravarCorrecao;
    /// <summary>
    /// Validates the amount and the day before any write; only then does it call Corrigir, count
    /// what was left in the Agenda and reload.
    /// </summary>
    public RelayCommand GravarCorrecaoCommand => _cmdGravarCorrecao ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; return; }
        if (_escolhido is not { } e) return;

        // A parse may succeed and still give zero or less: "0,00" is rejected here, using the
        // fallback text when the parser gives no message.
        var valor = DinheiroDigitado.Ler(_corrigirValor, false);
        if (!valor.EhOk || valor.Valor <= 0)
        {
            Resultado = (valor.Mensagem ?? "Informe o valor emprestado (maior que zero).")
                + " Nada foi gravado.";
            return;
        }
        // A null result means the text is not a real calendar day, and nothing is written.
        var dia = DataDoDominio.LerParaIso(_corrigirDia);
        if (dia is null)
        {
            Resultado = $"A data «{_corrigirDia}» não existe no calendário (dd/mm/aaaa). "
                + "Nada foi gravado.";
            return;
        }

        try
        {
            new EmprestimoConcedidoService(_c).Corrigir(e.Id, _corrigirDevedor, valor.Valor, dia);
            // Os recebimentos esperados na Agenda ficam onde estão: uma correção de
            // cabeçalho não pode baixar nem mover nada por conta própria.
            var ficaramParaTras = _c.ExecuteScalar<long>(
                "SELECT count(*) FROM previsto WHERE grupo=@g AND baixado_lancamento_id IS NULL",
                new { g = $"empc-{e.Id}" });
            // Reloaded before the message, so the list already shows the corrected saldo when the
            // text appears.
            Recarregar();
            Resultado = "Empréstimo corrigido: o saldo a receber e o Espelho "
                + "(Bens e Direitos, grupo 05, código 01) seguem a correção."
                + (ficaramParaTras > 0
                    ? " Os recebimentos esperados na Agenda ficaram com o valor de antes: "
                      + "corrija-os lá, se mudou."
                    : "");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
        {
            Resultado = MensagemDeErroDaBase.SemParametro(ex);
        }
    });

    // ------------------------------------------------------------------
    // Excluir por inteiro.
    // ------------------------------------------------------------------
    private RelayCommand? _cmdExcluir;
    /// <summary>
    /// Apaga o empréstimo escolhido na lista e tudo que dele depende:
    /// o saldo a receber some da conta, o Espelho deixa de declará-lo, e os
    /// recebimentos esperados vinculados saem da Agenda.
    /// </summary>
    public RelayCommand ExcluirEscolhidoCommand => _cmdExcluir ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; return; }

        if (_escolhido is not { } e) return;

        try
        {
            // The service returns the devedor's name, which is used in the message because the row
            // is gone after the reload.
            var devedor = new EmprestimoConcedidoService(_c).Excluir(e.Id);
            // Cleared so Recarregar starts with no previous choice and selects the first remaining
            // loan, or none when the list is now empty.
            _escolhido = null;
            Recarregar();
            Resultado =
                $"O empréstimo a {devedor} foi excluído: saiu do saldo a receber, do Espelho e da Agenda.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            // Only the two exception kinds in the filter are turned into a message; any other
            // exception is not caught here.
            Resultado = MensagemDeErroDaBase.Para(ex, "gravação");
        }
    });

}
