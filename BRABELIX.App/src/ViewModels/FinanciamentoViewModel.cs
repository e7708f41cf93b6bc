/*
 * Drives the loan screen in two modes. Without a database connection it only simulates a SAC or
 * PRICE schedule: GerarCommand validates the typed amount, rate and term, and Gerar fills Parcelas
 * and the Tronco grid from AmortizacaoService. With a connection it also lists active loans, asset
 * financings and closed contracts through RecarregarEmprestimos, and it creates new loans.
 * Quitting, registering a payment, deleting and extra amortization are each confirmed by a second
 * press of the same command with the same id. The first press stores the id in that command's
 * pending field, clears the other pending fields, fills the shared payment form and rebuilds the
 * rows so the question appears on the matching row. The second press, usually routed through
 * ConfirmarEmprestimoCommand, does the write.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Each of the four two-step commands clears the other commands' pending ids when it asks its own
/// question. So at most one contract row carries a question at a time, and _perguntaPendente holds
/// that question's text.
/// </summary>
public sealed class FinanciamentoViewModel : ViewModelBase
{
    /// <summary>
    /// Every amount shown on this screen is formatted with this culture, so 1234.5 formatted with
    /// "N2" reads "1.234,50".
    /// </summary>
    private static readonly CultureInfo BrF = new("pt-BR");
    /// <summary>O teto da taxa aceita, em % ao mês: acima disso o número é tomado como erro de digitação.</summary>
    public const decimal TetoDaTaxaMensal = 100m;

    /// <summary>O maior prazo que esta tela aceita, em meses: 600 meses são 50 anos.</summary>
    public const int TetoDoPrazoEmMeses = 600;

    /// <summary>
    /// Null means simulation mode. Every command that writes checks this and answers with a message
    /// instead of touching the database.
    /// </summary>
    private readonly SqliteConnection? _conn;
    /// <summary>
    /// Passed to HojeDaTela.De when the payment form is prefilled with today's date.
    /// </summary>
    private readonly string? _hojeIso;
    /// <summary>
    /// RecarregarEmprestimos attaches this text to the row whose id matches a pending field. It is
    /// cleared when the question is confirmed, cancelled or fails.
    /// </summary>
    private string? _perguntaPendente;

    /// <summary>
    /// Filled once in the constructor and never reloaded. PagamentoContaEscolhida and
    /// ContaPagadoraEscolhida are indexes into this list, so they stay valid for the life of the
    /// screen.
    /// </summary>
    public IReadOnlyList<BRABELIX.Data.Domain.Conta> ContasAtivas { get; } = Array.Empty<BRABELIX.Data.Domain.Conta>();
    /// <summary>
    /// Same order as ContasAtivas, so a picker index maps straight to an account.
    /// </summary>
    public IReadOnlyList<string> RotulosDeContaPagadora { get; } = Array.Empty<string>();
    public bool TemPersistencia => _conn != null;
    /// <summary>
    /// -1 means no payer account chosen. ContratarCommand rejects any index outside ContasAtivas.
    /// </summary>
    private int _contaPagadoraEscolhida = -1;
    public int ContaPagadoraEscolhida { get => _contaPagadoraEscolhida; set => SetProperty(ref _contaPagadoraEscolhida, value); }
    /// <summary>
    /// Read only by ContratarCommand. The start date is typed as dd/mm/aaaa and converted with
    /// DataDoDominio.LerParaIso.
    /// </summary>
    private string _empDescricao = "", _empDataInicio = "";
    public ObservableCollection<EmprestimoLinhaVM> Emprestimos { get; } = new();
    /// <summary>
    /// Holds ready-made display strings, not contract objects, built at the end of
    /// RecarregarEmprestimos.
    /// </summary>
    public ObservableCollection<string> EmprestimosEncerrados { get; } = new();
    public string EmpDescricao { get => _empDescricao; set => SetProperty(ref _empDescricao, value); }
    public string EmpDataInicio { get => _empDataInicio; set => SetProperty(ref _empDataInicio, value); }
    public bool TemEmprestimos => Emprestimos.Count > 0;
    /// <summary>
    /// These computed flags are not observable by themselves, so RecarregarEmprestimos raises their
    /// change notifications by hand after rebuilding the lists.
    /// </summary>
    public bool Vazio => !TemEmprestimos && !TemFinanciamentosDeBens && !TemEncerrados;
    public bool TemEncerrados => EmprestimosEncerrados.Count > 0;
    /// <summary>
    /// The heading changes when neither kind of active contract exists, so the closed list then
    /// reads as the only content.
    /// </summary>
    public string TituloDosEncerrados =>
        TemEmprestimos || TemFinanciamentosDeBens ? "Contratos encerrados" : "Nenhum contrato ativo. Os encerrados:";
    public string MensagemVazio => "Nenhum contrato ainda. Simule acima com o valor, a taxa e o prazo; ao gravar, o empréstimo aparece aqui com o saldo devedor e as parcelas em aberto.";

    /// <summary>Abre a tela sobre o que a pessoa clicou: um empréstimo vira a linha dele destacada,
    /// com mensagem na barra dizendo o saldo devedor e as parcelas em aberto.</summary>
    public FinanciamentoViewModel Sobre(ItemSelecionado? sobre)
    {
        // Only items of type "contrato" are handled. Anything else returns the view model
        // unchanged, so the caller can chain on it either way.
        if (sobre is null || sobre.Tipo != "contrato") return this;
        // Set before the reload so that the rebuilt row gets Destacado = true.
        _contratoDestacado = sobre.Id;
        RecarregarEmprestimos();
        // Only Emprestimos (contracts without an asset) is searched. An asset financing therefore
        // gets the "not among the active loans" message.
        var linha = Emprestimos.FirstOrDefault(e => e.Id == sobre.Id);
        Resultado = linha is null
            ? $"«{sobre.Rotulo}»: o contrato não está entre os empréstimos ativos."
            : $"«{linha.Descricao}»: saldo devedor {linha.SaldoFmt} · " +
              $"{Plural.De(linha.ParcelasAbertas, "parcela", "parcelas")} em aberto.";
        return this;
    }

    /// <summary>
    /// Compared against every loan row on each reload. It stays set until another Sobre call
    /// replaces it.
    /// </summary>
    private long? _contratoDestacado;
    public bool TemFinanciamentosDeBens => FinanciamentosDeBens.Count > 0;
    /// <summary>Abrir as parcelas de um financiamento no bem que o comprou (cabe à shell).</summary>
    public Action<long, string>? AbrirBem { get; set; }
    private RelayCommand<long>? _cmdAbrirBem;
    /// <summary>
    /// Finds the financing by asset id. If the shell has not wired AbrirBem, the command explains
    /// where the installments live instead of navigating.
    /// </summary>
    public RelayCommand<long> AbrirBemCommand => _cmdAbrirBem ??= new RelayCommand<long>(bemId =>
    {
        // When two financings share one asset, the first one found provides the description and
        // asset name.
        var f = FinanciamentosDeBens.FirstOrDefault(x => x.BemId == bemId);
        if (f is null) return;
        if (AbrirBem is null) Resultado = $"As parcelas de «{f.Descricao}» ficam em Investimentos › Bens, no bem «{f.Bem}».";
        else AbrirBem(bemId, f.Bem);
    });

    /// <summary>Os financiamentos de bens (bem_id não nulo) que já estavam na base. Sem persistência (modo
    /// simulação), a lista fica vazia.</summary>
    public ObservableCollection<FinanciamentoDeBemLinhaVM> FinanciamentosDeBens { get; } = new();

    /// <summary>
    /// Rebuilds the three lists from the database in this order: asset financings, loans without an
    /// asset, closed loans. Every command calls it after each step, so the pending question and the
    /// form show up on, or disappear from, the right row.
    /// </summary>
    public void RecarregarEmprestimos()
    {
        Emprestimos.Clear();
        FinanciamentosDeBens.Clear();
        // Simulation mode: the lists stay empty, but the notifications are still raised so bound
        // views refresh.
        if (_conn is null) { OnPropertyChanged(nameof(TemEmprestimos)); OnPropertyChanged(nameof(TemFinanciamentosDeBens)); OnPropertyChanged(nameof(Vazio)); return; }
        var quit = new QuitacaoDeContratoService(_conn);
        var bemRepo = new BemRepository(_conn);
        // Asset financings only pick up the deletion question. Payments for them are handled on
        // the asset's screen.
        foreach (var c in new ContratoFinanciamentoRepository(_conn).Ativos().Where(c => c.BemId is not null))
        {
            var r = quit.Olhar(c);
            // A missing asset record is shown as "(bem)" instead of failing the whole list.
            var bem = bemRepo.Obter(c.BemId!.Value);
            var aviso = _excluirEmprestimoPendente == c.Id ? _perguntaPendente : null;
            FinanciamentosDeBens.Add(new FinanciamentoDeBemLinhaVM(c.Id, c.BemId!.Value, c.Descricao,
                bem?.Descricao.Trim() ?? "(bem)", r.Saldo.ToString("N2", BrF), r.Abertas, aviso));
        }
        OnPropertyChanged(nameof(TemFinanciamentosDeBens));
        // Active contracts are queried a second time, keeping only those without an asset. These
        // become the interactive loan rows.
        foreach (var c in new ContratoFinanciamentoRepository(_conn).Ativos().Where(c => c.BemId is null))
        {
            var r = quit.Olhar(c);
            // A row gets the question text only if its id matches one of the four pending fields.
            var pendente = _quitarEmprestimoPendente == c.Id || _excluirEmprestimoPendente == c.Id
                || _registrarPendente == c.Id || _amortizarPendente == c.Id ? _perguntaPendente : null;
            // A confirmação-por-reenvio: o mesmo comando que perguntou executa quando a pessoa confirmar.
            var comando =
                pendente is null ? null :
                _amortizarPendente == c.Id ? "amortizar" :
                _registrarPendente == c.Id ? (_ligarPendente is null ? "registrar" : null) :
                _quitarEmprestimoPendente == c.Id ? (r.Saldo > 0 ? "quitar" : null) : null;
            // The last branch only applies to the quit question, since exclusion, amortization and
            // registration are matched first.
            var botao =
                pendente is null ? null :
                _excluirEmprestimoPendente == c.Id ? "Sim, excluir contrato" :
                _amortizarPendente == c.Id ? "Registrar a amortização extra" :
                _registrarPendente == c.Id ? (_ligarPendente is null ? "Registrar o pagamento" : "Sim, ligar à linha do extrato") :
                "Sim, quitar";
            // O formulário da linha: pagamento sem parcela (contrato do Open Finance) e a amortização
            // extra são ocasionais — aparecem dentro da linha, pedindo só o que falta, como dentro do bem.
            var semCron = r.SemCronograma;
            // Worked out only for rows without a schedule. Rows with a schedule always get false
            // here.
            var saldoDeAbertura = semCron && FinanciamentoService.SaldoInformadoEhAbertura(c, []);
            // The reported-balance date is shown only when SaldoInformadoVale accepts it. Its
            // first ten characters are passed to DataDoDominio.ParaTela.
            var linha = new EmprestimoLinhaVM(c.Id, c.Descricao, r.Saldo.ToString("N2", BrF), r.Abertas,
                FinanciamentoService.SaldoInformadoVale(c, null) ? DataDoDominio.ParaTela(c.SaldoInformadoEm![..10]) : null, pendente, botao)
            { Destacado = _contratoDestacado == c.Id, SemCronograma = semCron, SaldoDeAbertura = saldoDeAbertura, Pagamentos = r.Pagamentos,
                TotalPagoFmt = r.TotalPago.ToString("N2", BrF), Formulario = comando, Tela = this,
                Parcelas = ParcelasDaLinha(c.Id, semCron) };
            Emprestimos.Add(linha);
        }
        // Cleared here, after the active lists, so the closed list is rebuilt on every reload as
        // well.
        EmprestimosEncerrados.Clear();
        // Newest closing first. A contract without EncerradoEm sorts as "" and lands at the end.
        foreach (var c in new ContratoFinanciamentoRepository(_conn).Todos()
                     .Where(c => !c.Ativa && c.BemId is null).OrderByDescending(c => c.EncerradoEm ?? ""))
        {
            string totalNota;
            // A closed contract that Olhar cannot read with one of these two exception types just
            // loses its total. Other exception types still propagate.
            try { var rr = quit.Olhar(c); totalNota = rr.TotalPago.ToString("N2", BrF); }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException) { totalNota = ""; }
            // An entry reads like "«Consignado»: encerrado em dd/mm/aaaa · total pago 1.234,56". A
            // blank or "0,00" total leaves the total part out.
            EmprestimosEncerrados.Add("«" + c.Descricao + "»: encerrado em " +
                (c.EncerradoEm is { Length: >= 10 } d ? DataDoDominio.ParaTela(d[..10]) : "data não informada") +
                (totalNota.Length > 0 && totalNota != "0,00" ? " · total pago " + totalNota : ""));
        }
        OnPropertyChanged(nameof(TemEncerrados));
        OnPropertyChanged(nameof(TituloDosEncerrados));
        OnPropertyChanged(nameof(TemEmprestimos));
        OnPropertyChanged(nameof(Vazio));
    }

    /// <summary>
    /// Holds the id of the contract whose quit question is open. RecarregarEmprestimos and
    /// ConfirmarEmprestimoCommand both read it.
    /// </summary>
    private long? _quitarEmprestimoPendente;
    private RelayCommand<long>? _cmdQuitarEmprestimoCommand;
    /// <summary>Quitar o empréstimo inteiro: o pagamento de hoje reduz o saldo devedor e o contrato é
    /// encerrado. Campos editáveis da pergunta: data, valor, conta, observação.
    /// Se o contrato não tem saldo devedor, o valor do pagamento não é pedido e continua em branco.</summary>
    public RelayCommand<long> QuitarEmprestimoCommand => _cmdQuitarEmprestimoCommand ??= new RelayCommand<long>(id =>
    {
        try
        {
            // Any exception from here on lands in the catch, which drops the pending question and
            // reloads.
            ExigirEscrita();
            if (_conn is null) { Resultado = "Sem base aberta — esta tela está em modo simulação."; return; }
            var c = new ContratoFinanciamentoRepository(_conn).Obter(id);
            // A contract that vanished or was closed elsewhere is reported, and the reload removes
            // its stale row.
            if (c is null || !c.Ativa) { Resultado = "Este empréstimo não está mais ativo."; RecarregarEmprestimos(); return; }
            var quit = new QuitacaoDeContratoService(_conn);
            // A press for a different id, or with no question open, always starts a new question
            // rather than confirming.
            if (_quitarEmprestimoPendente != id)
            {
                _quitarEmprestimoPendente = id; _excluirEmprestimoPendente = null; _registrarPendente = default;
                _ligarPendente = null; _amortizarPendente = default;
                // The current balance is suggested as the payment value. A zero balance leaves the
                // value field blank.
                PreencherFormulario(c, quit.Olhar(c).Saldo);
                Resultado = quit.Aviso(c, true);
                _perguntaPendente = Resultado;
                RecarregarEmprestimos();
                return;
            }
            // The balance is read again at confirmation. It decides whether a value is needed at
            // all.
            var saldo = quit.Olhar(c).Saldo;
            decimal? valor = null; long? contaId = null;
            var data = DataDoDominio.LerParaIso(PagamentoData);
            // Validation failures return without clearing the pending id, so the user can fix the
            // field and confirm again.
            if (data is null) { Resultado = $"Informe a data do pagamento (dd/mm/aaaa) — «{PagamentoData}» não serve. Nada foi gravado."; return; }
            // With a zero balance, valor and contaId stay null and Quitar gets no payment. The
            // account is optional here: an index outside the list leaves contaId null, unlike in
            // registration and amortization.
            if (saldo > 0)
            {
                var valLido = DinheiroDigitado.Ler(PagamentoValor);
                if (!valLido.EhOk || valLido.Valor <= 0m)
                {
                    Resultado = $"{valLido.Mensagem ?? $"Informe o valor pago (maior que zero) — «{PagamentoValor}» não serve."} Nada foi gravado."; return;
                }
                valor = valLido.Valor;
                if (PagamentoContaEscolhida >= 0 && PagamentoContaEscolhida < ContasAtivas.Count)
                    contaId = ContasAtivas[PagamentoContaEscolhida].Id;
            }
            // Cleared before the write. If Quitar throws, the catch clears them again and reloads.
            _quitarEmprestimoPendente = null; _perguntaPendente = null;
            Resultado = quit.Quitar(c, data, valor, contaId, string.IsNullOrWhiteSpace(PagamentoObservacao) ? null : PagamentoObservacao);
            RecarregarEmprestimos();
        }
        catch (Exception ex) { _quitarEmprestimoPendente = null; _perguntaPendente = null; Resultado = "Não deu para quitar: " + ex.Message; RecarregarEmprestimos(); }
    });

    /// <summary>
    /// These four form fields are shared by the quit, register and amortize questions.
    /// PreencherFormulario resets them whenever one of those questions opens.
    /// </summary>
    public string PagamentoData { get => _pagamentoData; set => SetProperty(ref _pagamentoData, value); }
    public string PagamentoValor { get => _pagamentoValor; set => SetProperty(ref _pagamentoValor, value); }
    public string PagamentoObservacao { get => _pagamentoObservacao; set => SetProperty(ref _pagamentoObservacao, value); }
    /// <summary>Índice em ContasAtivas da conta de onde o pagamento saiu. -1 = escolha obrigatória.</summary>
    public int PagamentoContaEscolhida { get => _pagamentoContaEscolhida; set => SetProperty(ref _pagamentoContaEscolhida, value); }
    private string _pagamentoData = "", _pagamentoValor = "", _pagamentoObservacao = ""; private int _pagamentoContaEscolhida = -1;

    /// <summary>O que o BRABELIX vai fazer com o valor que passar do saldo devedor — a pergunta inteira na
    /// tela, não só na hora do clique. Sem cronograma não há juros calculado: o BRABELIX
    /// não inventa taxa nem parcela.</summary>
    public string RegraDoPagamento =>
        "Este empréstimo não tem parcelas nem taxa no BRABELIX, e o BRABELIX não inventa juros: cada pagamento " +
        "reduz o saldo devedor pelo valor inteiro. Só o que passar do saldo fica como juros e encargos do " +
        "período. Para a declaração, o que conta é o saldo devedor em 31/12.";

    /// <summary>
    /// Prefills the shared form. Date is today as dd/MM/yyyy, value comes from valorSugerido,
    /// observation is blank, and the account is the one the service suggests. Callers have already
    /// checked that _conn is not null.
    /// </summary>
    private void PreencherFormulario(ContratoFinanciamento contrato, decimal? valorSugerido)
    {
        PagamentoData = HojeDaTela.De(_hojeIso).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // A null suggestion compares false with 0, so it also leaves the field blank. A suggestion
        // of 1500.5 becomes "1.500,50".
        PagamentoValor = valorSugerido > 0 ? valorSugerido.Value.ToString("N2", BrF) : "";
        PagamentoObservacao = "";
        var sugerida = new QuitacaoDeContratoService(_conn!).ContaSugerida(contrato);
        // Finds the suggested account's index in ContasAtivas. If the account is not active,
        // DefaultIfEmpty makes the index -1, meaning no selection.
        PagamentoContaEscolhida = sugerida is null ? -1
            : ContasAtivas.Select((c, i) => (c, i)).Where(x => x.c.Id == sugerida).Select(x => x.i).DefaultIfEmpty(-1).First();
    }

    /// <summary>
    /// Registration can take up to three presses: the question, then possibly a statement-link
    /// offer, then the write.
    /// </summary>
    private long? _registrarPendente;
    /// <summary>
    /// The statement entry last offered for linking. On the next press its Id is compared with what
    /// the searches return, to tell whether the user already saw that offer.
    /// </summary>
    private QuitacaoDeContratoService.LinhaDoExtrato? _ligarPendente;
    private RelayCommand<long>? _cmdRegistrarPagamentoCommand;
    /// <summary>Registrar o pagamento de uma parcela SEM débito automático (contratos do Open Finance):
    /// a própria pessoa confere o pagamento no extrato e diz de qual conta saiu. O pagamento reduz o
    /// saldo devedor pelo valor inteiro.
    /// O formulário aparece dentro da linha do contrato, como dentro da linha do bem: pede data,
    /// valor e conta onde falta, e puxa o que já está.</summary>
    public RelayCommand<long> RegistrarPagamentoCommand => _cmdRegistrarPagamentoCommand ??= new RelayCommand<long>(id =>
    {
        try
        {
            ExigirEscrita();
            if (_conn is null) { Resultado = "Sem base aberta — esta tela está em modo simulação."; return; }
            var c = new ContratoFinanciamentoRepository(_conn).Obter(id);
            if (c is null || !c.Ativa) { Resultado = "Este empréstimo não está mais ativo."; RecarregarEmprestimos(); return; }
            var quit = new QuitacaoDeContratoService(_conn);
            if (_registrarPendente != id)
            {
                // Puxa do extrato as saídas que parecem pagamentos deste empréstimo e sugere a mais antiga;
                // o usuário confere e registra uma a uma.
                _registrarPendente = id; _quitarEmprestimoPendente = null; _excluirEmprestimoPendente = null;
                _ligarPendente = null; _amortizarPendente = null;
                PreencherFormulario(c, null);
                // One snapshot of the contract gives both the balance for the message and the
                // choice between the two explanations.
                var retrato = quit.Olhar(c);
                Resultado = "Registrar um pagamento de «" + c.Descricao + "» (saldo devedor " + retrato.Saldo.ToString("N2", BrF) + "). " +
                    (retrato.SemCronograma ? RegraDoPagamento : "O valor paga a parcela em aberto mais antiga, pelo compromisso dela na agenda.");
                // Only the oldest probable entry is used. It fills the form only when its account
                // is among the active accounts; otherwise the PreencherFormulario defaults stay.
                var provaveis = quit.PagamentosProvaveisNoExtrato(c);
                if (provaveis.Count > 0)
                {
                    // FirstOrDefault on a tuple yields a default tuple with a null account, which
                    // the next check catches.
                    var contaProvavel = ContasAtivas.Select((cc, i) => (cc, i)).FirstOrDefault(x => x.cc.Id == provaveis[0].ContaId);
                    if (contaProvavel.cc is not null)
                    {
                        var prov = provaveis[0];
                        PagamentoData = DataDoDominio.ParaTela(prov.Data);
                        PagamentoValor = prov.Valor.ToString("N2", BrF);
                        PagamentoContaEscolhida = contaProvavel.i;
                        Resultado += $" O extrato já tem {Plural.De(provaveis.Count, "saída que parece pagamento deste empréstimo", "saídas que parecem pagamentos deste empréstimo")} " +
                                     $"(a primeira: {prov.Rotulo}). Ela já está no formulário, com o valor do extrato: confira e registre, uma de cada vez, da mais antiga para a mais nova.";
                    }
                }
                _perguntaPendente = Resultado;
                RecarregarEmprestimos();
                return;
            }
            // From here on, the same checks run on every confirming press. A failed check keeps
            // the question open.
            var data = DataDoDominio.LerParaIso(PagamentoData);
            if (data is null) { Resultado = $"Informe a data do pagamento (dd/mm/aaaa) — «{PagamentoData}» não serve. Nada foi gravado."; return; }
            var valLido = DinheiroDigitado.Ler(PagamentoValor);
            if (!valLido.EhOk || valLido.Valor <= 0m)
            {
                Resultado = $"{valLido.Mensagem ?? $"Informe o valor pago (maior que zero) — «{PagamentoValor}» não serve."} Nada foi gravado."; return;
            }
            // The account is required because both statement searches and the write are scoped to
            // it.
            if (PagamentoContaEscolhida < 0 || PagamentoContaEscolhida >= ContasAtivas.Count)
            { Resultado = "Escolha a conta de onde o pagamento saiu. Nada foi gravado."; return; }
            var conta = ContasAtivas[PagamentoContaEscolhida];
            // Example: the first confirmation finds entry 42 and stores it, then asks. The second
            // confirmation finds 42 again, sees the matching Id and goes on to record. A different
            // entry found after the date or value is edited triggers a new question.
            var movExato = quit.PagamentoNoExtrato(conta.Id, data, valLido.Valor);
            if (movExato is not null && _ligarPendente?.Id != movExato.Id)
            {
                // Há uma saída com o mesmo valor perto da data informada: confere que é o pagamento e o
                // registro a liga ao extrato, sem criar segundo lançamento.
                _ligarPendente = movExato;
                Resultado = $"O extrato da conta «{conta.Nome}» já tem uma saída de {valLido.Valor.ToString("N2", BrF)} " +
                            $"perto dessa data ({movExato.Rotulo}). Se ela é este pagamento, o BRABELIX liga o pagamento a ela, " +
                            $"sem criar outro lançamento, e usa a data do extrato. Se é outro pagamento, cancele e confira a data e o valor.";
                _perguntaPendente = Resultado;
                RecarregarEmprestimos();
                return;
            }
            // The near match is only looked for when no exact match exists.
            var movParecida = movExato is null ? quit.PagamentoParecidoNoExtrato(conta.Id, data, valLido.Valor) : null;
            if (movParecida is not null && _ligarPendente?.Id != movParecida.Id)
            {
                // Sem a saída de mesmo valor na data digitada, mas há uma parecida no extrato DESTA conta:
                // oferta a correção, nunca a corrige sozinha.
                _ligarPendente = movParecida;
                // The form's value is overwritten with the entry's value. On the next press either
                // search returning that same entry skips the question.
                PagamentoValor = movParecida.Valor.ToString("N2", BrF);
                Resultado = $"O extrato da conta «{conta.Nome}» tem uma saída de {movParecida.Valor.ToString("N2", BrF)} " +
                            $"perto dessa data ({movParecida.Rotulo}), e o valor digitado foi {valLido.Valor.ToString("N2", BrF)}. " +
                            $"Se ela é este pagamento, confirme: o BRABELIX registra o valor do extrato, ligado a ela, sem criar outro lançamento. " +
                            $"Se é outro pagamento, cancele e confira a data e o valor.";
                _perguntaPendente = Resultado;
                RecarregarEmprestimos();
                return;
            }
            // All registration state is cleared before writing, so a failure below cannot leave
            // the question half-confirmed.
            _registrarPendente = null; _ligarPendente = null; _perguntaPendente = null;
            // Com cronograma, o pagamento é o da parcela em aberto mais antiga: o compromisso dela na agenda
            // passa para a conta escolhida e é baixado como na Agenda (a saída que o extrato já tem se liga a ele).
            if (!quit.Olhar(c).SemCronograma)
            {
                // The oldest unpaid installment numbered 1 or higher is chosen. With none left,
                // the exception goes to the catch and is reported.
                var parcela = new ParcelaRepository(_conn).DoContrato(id).Where(p => !p.Pago && p.Numero >= 1).MinBy(p => p.Numero)
                    ?? throw new InvalidOperationException("não há parcela em aberto.");
                var prevista = new PrevistoRepository(_conn).DaParcela(parcela.Id)
                    ?? throw new InvalidOperationException($"a parcela {parcela.Numero} não tem compromisso na agenda.");
                // Moves the agenda commitment to the chosen account, but only while it has not
                // been settled yet.
                _conn.Execute("UPDATE previsto SET conta_id=@conta WHERE id=@id AND baixado_lancamento_id IS NULL", new { conta = conta.Id, id = prevista.Id });
                // The value is negated, so a payment of 850,00 reaches the settlement as -850.
                new BaixaDePrevistoService(_conn).Baixar(prevista.Id, data, false, -valLido.Valor);
                quit.AnotarObservacao(parcela.Id, PagamentoObservacao);
                RecarregarEmprestimos();
                // The balance in the message comes from a fresh Olhar after the write, not from
                // the snapshot taken when the question was asked.
                Resultado = $"Parcela {parcela.Numero} de «{c.Descricao}» paga em {DataDoDominio.ParaTela(data)} com {valLido.Valor.ToString("N2", BrF)} " +
                            $"na conta «{conta.Nome}». Saldo devedor agora: {quit.Olhar(c).Saldo.ToString("N2", BrF)}.";
                return;
            }
            // Contracts without a schedule have no installment to settle, so the service records
            // the payment against the balance directly.
            Resultado = quit.RegistrarPagamento(c, data, valLido.Valor, conta.Id,
                string.IsNullOrWhiteSpace(PagamentoObservacao) ? null : PagamentoObservacao);
            RecarregarEmprestimos();
        }
        catch (Exception ex) { _registrarPendente = null; _ligarPendente = null; _perguntaPendente = null; Resultado = "Não deu para registrar o pagamento: " + ex.Message; RecarregarEmprestimos(); }
    });

    /// <summary>
    /// Holds the id of the contract whose deletion question is open. Asset financing rows read it
    /// too.
    /// </summary>
    private long? _excluirEmprestimoPendente;
    private RelayCommand<long>? _cmdExcluirEmprestimoCommand;
    public RelayCommand<long> ExcluirEmprestimoCommand => _cmdExcluirEmprestimoCommand ??= new RelayCommand<long>(id =>
    {
        try
        {
            ExigirEscrita();
            if (_conn is null) { Resultado = "Sem base aberta — esta tela está em modo simulação."; return; }
            var c = new ContratoFinanciamentoRepository(_conn).Obter(id);
            // Only a missing contract is refused. A closed contract can still be deleted, unlike
            // in the quit and amortize commands.
            if (c is null) { Resultado = "Este empréstimo não existe mais."; RecarregarEmprestimos(); return; }
            if (_excluirEmprestimoPendente != id)
            {
                _excluirEmprestimoPendente = id; _quitarEmprestimoPendente = null; _amortizarPendente = null;
                _registrarPendente = null; _ligarPendente = null;
                // Both counts come from the same list of installments. Any paid installment blocks
                // deletion at the question step, and the pending id is dropped, so pressing again
                // asks again instead of deleting.
                var parcelas = new ParcelaRepository(_conn).DoContrato(id).Count;
                var pagas = new ParcelaRepository(_conn).DoContrato(id).Count(p => p.Pago);
                if (pagas > 0)
                {
                    _excluirEmprestimoPendente = null;
                    Resultado = $"«{c.Descricao}» tem {Plural.De(pagas, "parcela paga", "parcelas pagas")} no extrato e não pode ser excluído assim: desfaça o pagamento em «Ver as parcelas», nesta linha, ou use «Quitar / encerrar». Nada foi excluído.";
                    return;
                }
                // The message mentions the asset's cost dropping only when some cost components
                // exist for this contract.
                var (componentes, custo) = new FinanciamentoService(_conn).CustoNoBem(id);
                Resultado = $"Excluir «{c.Descricao}»? Saem juntos as {Plural.De(parcelas, "parcela", "parcelas")} e os compromissos da agenda" +
                    (componentes > 0 ? $", e o custo do bem cai {custo.ToString("N2", BrF)} (o que as parcelas marcadas como pagas, sem lançamento no extrato, tinham posto nele)" : "") +
                    ". Use para um contrato criado errado; se ele está certo e acabou, use «Quitar / encerrar».";
                _perguntaPendente = Resultado;
                RecarregarEmprestimos();
                return;
            }
            _excluirEmprestimoPendente = null; _perguntaPendente = null;
            // The service's result supplies the counts and the cost for the confirmation message.
            var r = new FinanciamentoService(_conn).ExcluirContrato(id);
            RecarregarEmprestimos();
            Resultado = $"«{r.Descricao}» foi excluído: {Plural.De(r.Parcelas, "parcela", "parcelas")} e " +
                $"{Plural.De(r.Compromissos, "compromisso", "compromissos")} da agenda saíram junto" +
                (r.ParcelasMarcadasPagas > 0 ? $" ({Plural.De(r.ParcelasMarcadasPagas, "estava marcada como paga", "estavam marcadas como pagas")}, sem lançamento no extrato)." : ".") +
                (r.ComponentesDoCusto > 0 ? $" O custo do bem caiu {r.CustoQueSaiu.ToString("N2", BrF)}." : "");
        }
        catch (Exception ex) { _excluirEmprestimoPendente = null; _perguntaPendente = null; Resultado = "Não deu para excluir: " + ex.Message; RecarregarEmprestimos(); }
    });

    /// <summary>
    /// Routes the row's single "Sim, …" button to the command that asked. The checks run in a fixed
    /// order; since only one pending field is set at a time, at most one matches. An unknown id
    /// does nothing.
    /// </summary>
    private RelayCommand<long>? _cmdConfirmarEmprestimoCommand;
    /// <summary>A confirmação da linha DO empréstimo: o botão "Sim, …" da linha repete o comando que
    /// perguntou (excluir, quitar, registrar o pagamento ou amortizar).</summary>
    public RelayCommand<long> ConfirmarEmprestimoCommand => _cmdConfirmarEmprestimoCommand ??= new RelayCommand<long>(id =>
    {
        if (_excluirEmprestimoPendente == id) { ExcluirEmprestimoCommand.Execute(id); return; }
        if (_quitarEmprestimoPendente == id) { QuitarEmprestimoCommand.Execute(id); return; }
        if (_registrarPendente == id) { RegistrarPagamentoCommand.Execute(id); return; }
        if (_amortizarPendente == id) AmortizarExtraCommand.Execute(id);
    });

    /// <summary>
    /// Holds the id of the contract whose extra-amortization question is open.
    /// </summary>
    private long? _amortizarPendente;
    private int _amortizacaoEfeitoEscolhido;
    /// <summary>Efeito da amortização extra: 0 = reduzir as parcelas; 1 = reduzir o prazo (a parcela fica).</summary>
    public int AmortizacaoEfeitoEscolhido { get => _amortizacaoEfeitoEscolhido; set => SetProperty(ref _amortizacaoEfeitoEscolhido, value); }
    /// <summary>Os dois efeitos da amortização extra, na ordem que o índice do motor espera.</summary>
    public IReadOnlyList<string> EfeitosDaAmortizacao { get; } = ["Reduzir o valor das parcelas", "Reduzir o prazo (a parcela fica)"];

    private RelayCommand<long>? _cmdAmortizarExtraCommand;
    /// <summary>
    /// Same two-press pattern as quitting. The second press requires date, positive value and a
    /// valid account, then sends the chosen effect.
    /// </summary>
    public RelayCommand<long> AmortizarExtraCommand => _cmdAmortizarExtraCommand ??= new RelayCommand<long>(id =>
    {
        try
        {
            ExigirEscrita();
            if (_conn is null) { Resultado = "Sem base aberta — esta tela está em modo simulação."; return; }
            var c = new ContratoFinanciamentoRepository(_conn).Obter(id);
            if (c is null || !c.Ativa) { Resultado = "Este contrato não está mais ativo."; RecarregarEmprestimos(); return; }
            var quit = new QuitacaoDeContratoService(_conn);
            if (_amortizarPendente != id)
            {
                _amortizarPendente = id; _registrarPendente = null; _quitarEmprestimoPendente = null; _excluirEmprestimoPendente = null;
                _ligarPendente = null;
                PreencherFormulario(c, null);
                // Each new question starts from reducing the installments, whatever was picked
                // before.
                AmortizacaoEfeitoEscolhido = 0;
                Resultado = $"Amortização extra de «{c.Descricao}» (saldo devedor {quit.Olhar(c).Saldo.ToString("N2", BrF)}): o valor pago à instituição fora das parcelas " +
                            "reduz o saldo devedor inteiro. Escolha o efeito: as parcelas que faltam ficam menores, ou a parcela fica e o prazo cai.";
                _perguntaPendente = Resultado;
                RecarregarEmprestimos();
                return;
            }
            var data = DataDoDominio.LerParaIso(PagamentoData);
            if (data is null) { Resultado = $"Informe a data da amortização (dd/mm/aaaa) — «{PagamentoData}» não serve. Nada foi gravado."; return; }
            var valLido = DinheiroDigitado.Ler(PagamentoValor);
            if (!valLido.EhOk || valLido.Valor <= 0m)
            {
                Resultado = $"{valLido.Mensagem ?? $"Informe o valor da amortização (maior que zero) — «{PagamentoValor}» não serve."} Nada foi gravado."; return;
            }
            if (PagamentoContaEscolhida < 0 || PagamentoContaEscolhida >= ContasAtivas.Count)
            { Resultado = "Escolha a conta de onde a amortização saiu. Nada foi gravado."; return; }
            var conta = ContasAtivas[PagamentoContaEscolhida];
            _amortizarPendente = null; _perguntaPendente = null;
            Resultado = quit.AmortizarExtra(c, data, valLido.Valor, conta.Id,
                AmortizacaoEfeitoEscolhido == 1, string.IsNullOrWhiteSpace(PagamentoObservacao) ? null : PagamentoObservacao);
            RecarregarEmprestimos();
        }
        catch (Exception ex) { _amortizarPendente = null; _perguntaPendente = null; Resultado = "Não deu para registrar a amortização extra: " + ex.Message; RecarregarEmprestimos(); }
    });

    /// <summary>
    /// Clears all five pending ids plus the statement-link offer, then reloads so every row loses
    /// its question.
    /// </summary>
    private RelayCommand? _cmdCancelarEmprestimoCommand;
    /// <summary>Desiste da pergunta pendente da linha (excluir, quitar, registrar ou amortizar).</summary>
    public RelayCommand CancelarEmprestimoCommand => _cmdCancelarEmprestimoCommand ??= new RelayCommand(() =>
    {
        _excluirEmprestimoPendente = null; _quitarEmprestimoPendente = null; _perguntaPendente = null;
        _registrarPendente = null; _ligarPendente = null; _amortizarPendente = null;
        Resultado = "Nada foi alterado.";
        RecarregarEmprestimos();
    });

    private RelayCommand<long>? _cmdVoltarAoSaldoCalculadoCommand;
    /// <summary>
    /// Runs in a single press, with no question. It does not touch the pending fields, and its
    /// catch only reports without reloading.
    /// </summary>
    public RelayCommand<long> VoltarAoSaldoCalculadoCommand => _cmdVoltarAoSaldoCalculadoCommand ??= new RelayCommand<long>(id =>
    {
        try
        {
            ExigirEscrita();
            if (_conn is null) { Resultado = "Sem base aberta — esta tela está em modo simulação."; return; }
            var c = new ContratoFinanciamentoRepository(_conn).Obter(id);
            if (c is null) { Resultado = "Este empréstimo não existe mais."; RecarregarEmprestimos(); return; }
            var saldo = new FinanciamentoService(_conn).VoltarAoSaldoCalculado(id);
            RecarregarEmprestimos();
            Resultado = $"«{c.Descricao}»: o saldo devedor voltou a ser calculado pelas parcelas pagas — {saldo.ToString("N2", BrF)}. " +
                        $"O saldo informado pela instituição foi descartado; para aceitá-lo de novo, use Open Finance.";
        }
        catch (Exception ex) { Resultado = "Não deu para voltar ao saldo calculado: " + ex.Message; }
    });

    /// <summary>As parcelas de um empréstimo, para a linha expandida, por número (dá para ver e
    /// desfazer o pagamento). O contrato sem cronograma não tem parcelas: a lista volta vazia.</summary>
    private IReadOnlyList<ParcelaDoEmprestimoVM> ParcelasDaLinha(long contratoId, bool semCronograma)
    {
        if (!semCronograma)
        {
            return new ParcelaRepository(_conn!).DoContrato(contratoId)
                .OrderBy(p => p.Numero)
                .Select(p => new ParcelaDoEmprestimoVM(p.Id, p.Numero, p.Vencimento, p.Valor, p.Pago, p.DataPagamento ?? "", p.LancamentoId is not null))
                .ToList();
        }
        return Array.Empty<ParcelaDoEmprestimoVM>();
    }

    private RelayCommand<long>? _cmdDesfazerPagamento;
    /// <summary>Desfaz o pagamento de uma parcela: a parcela volta a ficar em aberto e o compromisso da
    /// agenda é reaberto — quem baixou uma parcela sem querer tem como desfazer.</summary>
    public RelayCommand<long> DesfazerPagamentoCommand => _cmdDesfazerPagamento ??= new RelayCommand<long>(parcelaId =>
    {
        try
        {
            ExigirEscrita();
            if (_conn is null) return;
            new BaixaDePrevistoService(_conn).DesfazerPagamentoDaParcela(parcelaId);
            RecarregarEmprestimos();
            Resultado = "Pagamento desfeito: a parcela voltou a ficar em aberto, e o compromisso voltou à Agenda. " +
                        "O saldo devedor subiu o que aquele pagamento tinha abatido.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            Resultado = MensagemDeErroDaBase.Para(ex, "gravação");
        }
    });

    /// <summary>
    /// Simulation only: it never reads the connection, so it works in both modes.
    /// </summary>
    public RelayCommand GerarCommand => _cmdGerarCommand ??= ComandoDeUmClique.Criar(() =>
        {
            if (Barrado(out var msgBarrado)) { Resultado = msgBarrado; return; }
            var principalLido = DinheiroDigitado.Ler(PrincipalTxt);
            if (!principalLido.EhOk || principalLido.Valor <= 0m)
            { Resultado = principalLido.Mensagem ?? $"Informe o valor financiado (maior que zero) — «{PrincipalTxt}» não serve."; return; }
            var principal = principalLido.Valor;
            var taxaLida = DinheiroDigitado.LerTaxa(TaxaMensalTxt);
            if (!taxaLida.EhOk || taxaLida.Valor < 0m)
            { Resultado = taxaLida.Mensagem ?? $"Informe a taxa mensal em % (0 vale) — «{TaxaMensalTxt}» não serve."; return; }
            // The rate is typed in percent and converted to a fraction, so 1,5 becomes 0.015.
            var taxaMensal = taxaLida.Valor / 100m;
            // The term must be a whole number; "12,5" fails to parse and is rejected.
            if (!int.TryParse(PrazoTxt, out var prazo) || prazo <= 0)
            { Resultado = $"Informe o prazo em meses (inteiro maior que zero) — «{PrazoTxt}» não serve."; return; }
            // Both ceilings are checked only after parsing succeeds. A rate of exactly 0 passes.
            if (prazo > TetoDoPrazoEmMeses)
            { Resultado = $"Prazo de {prazo} meses: o limite aqui é {TetoDoPrazoEmMeses} meses (50 anos). Confira o número."; return; }
            if (taxaLida.Valor > TetoDaTaxaMensal)
            { Resultado = $"Taxa de {taxaLida.Valor.ToString("N2", BrF)}% ao mês: o limite aqui é {TetoDaTaxaMensal.ToString("N0", BrF)}% ao mês. Confira o número."; return; }
            // The system name is lowercased for the service, so "PRICE" is sent as "price".
            Gerar(principal, taxaMensal, prazo, SistemaEscolhido.ToLowerInvariant());
            Resultado = $"{prazo} parcelas ({SistemaEscolhido}) — a composição é calculada pelo BRABELIX; a tela só a mostra.";
        });

    /// <summary>
    /// The key of the contract the user was just warned about as a possible duplicate. A second
    /// press with the same key skips the warning.
    /// </summary>
    private string? _contratoIgualConfirmado;
    private RelayCommand? _cmdContratarCommand;
    /// <summary>
    /// Checks run in order: connection, amount, term, name, term ceiling, start date, rate,
    /// duplicates, payer account. The first failure ends the press with its message.
    /// </summary>
    public RelayCommand ContratarCommand => _cmdContratarCommand ??= new RelayCommand(() =>
    {
        try
        {
            if (_conn is null) { Resultado = "Sem base aberta — esta tela está em modo simulação."; return; }
            ExigirEscrita();
            var principalLido = DinheiroDigitado.Ler(PrincipalTxt);
            if (!principalLido.EhOk || principalLido.Valor <= 0m)
            { Resultado = principalLido.Mensagem ?? $"Informe o valor (maior que zero) — «{PrincipalTxt}» não serve."; return; }
            if (!int.TryParse(PrazoTxt, out var prazo) || prazo <= 0)
            { Resultado = $"Informe o prazo em meses — «{PrazoTxt}» não serve."; return; }
            if (string.IsNullOrWhiteSpace(EmpDescricao))
            { Resultado = "Dê um nome ao empréstimo (ex.: «Consignado da instituição X»)."; return; }
            if (prazo > TetoDoPrazoEmMeses)
            { Resultado = $"Prazo de {prazo} meses: o limite aqui é {TetoDoPrazoEmMeses} meses (50 anos). Confira o número."; return; }
            if (string.IsNullOrWhiteSpace(EmpDataInicio))
            { Resultado = "Informe a data de início do empréstimo (dd/mm/aaaa). Nada foi criado."; return; }
            var dataIni = DataDoDominio.LerParaIso(EmpDataInicio);
            if (dataIni is null)
            { Resultado = $"A data «{EmpDataInicio}» não existe no calendário (dd/mm/aaaa). Confira o dia e o mês. Nada foi criado."; return; }
            var taxaLida = DinheiroDigitado.LerTaxa(TaxaMensalTxt);
            if (!taxaLida.EhOk || taxaLida.Valor < 0m)
            { Resultado = $"A taxa «{TaxaMensalTxt}» não é legível (ex.: 1,50 para 1,50% ao mês; 0 vale). Nada foi criado."; return; }
            if (taxaLida.Valor > TetoDaTaxaMensal)
            { Resultado = $"Taxa de {taxaLida.Valor.ToString("N2", BrF)}% ao mês: o limite aqui é {TetoDaTaxaMensal.ToString("N0", BrF)}% ao mês. Confira o número. Nada foi criado."; return; }
            // Uma segunda gravação igual vinda de um segundo clique (por querer ou por engano) é pedida
            // antes de entrar: já existe um empréstimo ativo com a mesma descrição e o mesmo prazo —
            // pedir confirmação na barra evita contrato duplicado.
            var chaveDoContrato = $"{EmpDescricao.Trim()}|{principalLido.Valor.ToString(CultureInfo.InvariantCulture)}|{prazo}|{dataIni}";
            // The database query matches only name and term among active contracts, but the key
            // also holds amount and start date. Example: warned about "Carro|15000|48|<data>",
            // then changing the amount to 16000 makes the warning appear again.
            if (_contratoIgualConfirmado != chaveDoContrato &&
                _conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM contrato_financiamento WHERE descricao=@d AND parcelas_total=@prazo AND ativa=1",
                    new { d = EmpDescricao.Trim(), prazo }) > 0)
            {
                _contratoIgualConfirmado = chaveDoContrato;
                Resultado = $"Já existe um empréstimo «{EmpDescricao.Trim()}» com {prazo} parcelas. Se é outro contrato, clique de novo para criar. Nada foi criado.";
                return;
            }
            // Cleared once the duplicate check passes. A missing payer account after this point
            // means the next press warns about the duplicate again.
            _contratoIgualConfirmado = null;
            if (_contaPagadoraEscolhida < 0 || _contaPagadoraEscolhida >= ContasAtivas.Count)
            { Resultado = "Escolha a CONTA PAGADORA — é dela que as parcelas vão sair."; return; }
            var svc = new FinanciamentoService(_conn);
            // The owner of the payer account is read so the new contract is created under that
            // same owner. The value may be null.
            var pessoaId = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@id",
                new { id = ContasAtivas[_contaPagadoraEscolhida].Id });
            // The rate goes to the service as the typed text. The parsed value above is only used
            // for validation.
            svc.CriarComCronograma(EmpDescricao, SistemaEscolhido.ToLowerInvariant(), principalLido.Valor, prazo,
                TaxaMensalTxt, DataDoDominio.LerParaIso(EmpDataInicio) ?? EmpDataInicio, ContasAtivas[_contaPagadoraEscolhida].Id,
                null, null, null, null, null, pessoaId);
            RecarregarEmprestimos();
            Resultado = $"Empréstimo «{EmpDescricao}» contratado: {Plural.De(prazo, "parcela", "parcelas")} e os compromissos na " +
                        $"agenda/calendário. A baixa reduz a dívida — nada sobe em custo de bem.";
        }
        catch (Exception ex) { Resultado = "Não deu para contratar: " + MensagemDeErroDaBase.SemParametro(ex); }
    });

    /// <summary>
    /// Builds the simulation grid with its own four columns. Gerar fills them in the same order:
    /// installment, interest, amortization, balance.
    /// </summary>
    private static TroncoDoExtratoVM TroncoDaSimulacao()
    {
        var t = new TroncoDoExtratoVM("divida");
        t.UsarGradePropria(["Prestação", "Juros", "Amortização", "Saldo devedor"], "Mês");
        return t;
    }

    public ObservableCollection<ParcelaVM> Parcelas { get; } = new();
    public TroncoDoExtratoVM Tronco { get; } = TroncoDaSimulacao();
    /// <summary>
    /// Tronco is the only child this view model hands to the base class.
    /// </summary>
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda { get { yield return Tronco; } }
    public string PrincipalTxt { get => _principalTxt; set => SetProperty(ref _principalTxt, value); }
    public string TaxaMensalTxt { get => _taxaTxt; set => SetProperty(ref _taxaTxt, value); }
    public string PrazoTxt { get => _prazoTxt; set => SetProperty(ref _prazoTxt, value); }
    public string SistemaEscolhido { get => _sistema; set => SetProperty(ref _sistema, value); }
    public string Resultado { get => _resultado; set => SetProperty(ref _resultado, value); }
    /// <summary>
    /// The simulator starts with SAC, the first entry in Sistemas.
    /// </summary>
    private string _principalTxt = "", _taxaTxt = "", _prazoTxt = "", _sistema = "SAC", _resultado = "";
    public IReadOnlyList<string> Sistemas { get; } = new[] { "SAC", "PRICE" };

    /// <summary>
    /// Accounts are loaded and assigned before the first reload. Without a connection the screen
    /// stays in simulation mode with empty lists.
    /// </summary>
    public FinanciamentoViewModel(SqliteConnection? conn = null, string? hojeIso = null)
    {
        _conn = conn; _hojeIso = hojeIso;
        _amort = new AmortizacaoService();
        if (conn is not null)
        {
            var contasAtivas = new ContaRepository(conn).Listar().Where(c => c.Ativa).ToList();
            ContasAtivas = contasAtivas;
            RecarregarEmprestimos();
            RotulosDeContaPagadora = contasAtivas.Select(c => c.Nome).ToList();
        }
    }

    private RelayCommand? _cmdGerarCommand;
    private readonly AmortizacaoService _amort;

    /// <summary>
    /// Does no validation of its own; GerarCommand validates before calling it. Parcelas and the
    /// grid are both filled from the same calculated list, so they always show the same schedule.
    /// </summary>
    public void Gerar(decimal principal, decimal taxaMensal, int prazo, string sistema)
    {
        Parcelas.Clear();
        var calculadas = _amort.Gerar(principal, taxaMensal, prazo, sistema);
        foreach (var p in calculadas) Parcelas.Add(new ParcelaVM(p));
        // Each grid row is labelled like "3º" and "Parcela 3/12". The final string array fills the
        // four columns in the order TroncoDaSimulacao declared.
        Tronco.Recarregar(calculadas.Select(p => new LinhaDoTronco(
            p.Numero, $"{p.Numero}º", "", $"Parcela {p.Numero}/{prazo}", "", "", "", "", false,
            p.Valor.ToString("N2", BrF), false, "", p.SaldoDevedor.ToString("N2", BrF), false, false, false,
            false, "", false, false, false, "", false, false,
            new[] { p.Valor.ToString("N2", BrF), p.Juros.ToString("N2", BrF), p.Amortizacao.ToString("N2", BrF), p.SaldoDevedor.ToString("N2", BrF) },
            false, false, false)));
    }
}
