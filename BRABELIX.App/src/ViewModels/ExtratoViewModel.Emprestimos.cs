using System.Globalization;
using System.Linq;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    // ---- Empréstimo (LEIAME_EMPRESTIMO.md §3.3): a linha liga-se a um empréstimo. ----

    /// <summary>O empréstimo concedido ao qual esta devolução será ligada. O padrão é «Não ligar esta devolução» quando há mais de um.</summary>
    public EmprestimoDoLancamento.EmprestimoOpcao EmprestimoDaDevolucao
    {
        get => _emprestimoDaDevolucao;
        set
        {
            if (value is null || Equals(_emprestimoDaDevolucao, value)) return;
            _emprestimoDaDevolucao = value;
            OnPropertyChanged();
        }
    }

    /// <summary>A pergunta aparece na categoria dos devolvidos, com mais de uma opção.</summary>
    public bool MostraEmprestimoDaDevolucao
        => EhDaDevolucao(NovaCategoria) && EmprestimoDisponivel && EmprestimosDaDevolucao.Count > 1;

    /// <summary>
    /// Chamado quando a categoria ou o sinal da linha mudam: a pergunta aparece
    /// na categoria dos devolvidos e some nas demais.
    /// </summary>
    private void NotificarEmprestimo()
    {
        bool estaNaCategoriaDaDevolucao = EhDaDevolucao(NovaCategoria) && EmprestimoDisponivel;
        //  Entrou nela agora (veio de outra categoria): os saldos em aberto se
        // calculam neste momento, não na carga do extrato — um empréstimo quitado
        // noutra aba não pode voltar a aparecer como opção.
        if (estaNaCategoriaDaDevolucao && !_mostravaEmprestimo) RecarregarEmprestimos();
        _mostravaEmprestimo = estaNaCategoriaDaDevolucao;
        OnPropertyChanged(nameof(MostraEmprestimoDaDevolucao));
    }

    /// <summary>
    /// Recarrega a lista de empréstimos (chamado ao editar e ao entrar na
    /// categoria dos devolvidos, para não mostrar um já quitado em outra aba).
    /// Preserva a escolha já feita quando ela ainda existe na lista.
    /// </summary>
    private void RecarregarEmprestimos()
    {
        // The choice is read before the list is replaced. The lookup below depends on antes still
        // holding the old option.
        var antes = _emprestimoDaDevolucao;
        EmprestimosDaDevolucao = new EmprestimoDoLancamento(_conn)
            .Opcoes(HojeDoProcesso());
        // The earlier choice is kept only if its Id is still among the fresh options. Otherwise
        // the choice drops to «Não ligar», so a loan settled elsewhere is never kept by mistake.
        _emprestimoDaDevolucao = EmprestimosDaDevolucao
                                     .FirstOrDefault(o => o.Id == antes.Id)
                                 ?? EmprestimoDoLancamento.NaoLigar;
        OnPropertyChanged(nameof(EmprestimosDaDevolucao));
        OnPropertyChanged(nameof(EmprestimoDaDevolucao));
        OnPropertyChanged(nameof(MostraEmprestimoDaDevolucao));
    }

    /// <summary>Carrega, ao editar, a ligação que a devolução já tem.</summary>
    private void CarregarEmprestimo(long? id)
    {
        if (!EmprestimoDisponivel) return;
        RecarregarEmprestimos();
        var existente = id is long lid
            ? new EmprestimoDoLancamento(_conn).DaLinha(lid)
            : null;
        // A link that already exists but points to a loan no longer offered (for example, one
        // already settled) is shown as «Não ligar». Saving without choosing again then goes
        // through Desligar in AplicarEmprestimo.
        _emprestimoDaDevolucao = existente is { } ligacao
            ? (EmprestimosDaDevolucao.FirstOrDefault(o => o.Id == ligacao.Item1)
               ?? EmprestimoDoLancamento.NaoLigar)
            : EmprestimoDoLancamento.NaoLigar;
        // This is set directly, without NotificarEmprestimo, because the list was just reloaded
        // above. Setting the flag keeps the next category change from reloading it again.
        _mostravaEmprestimo = EhDaDevolucao(NovaCategoria);
        OnPropertyChanged(nameof(EmprestimoDaDevolucao));
        OnPropertyChanged(nameof(MostraEmprestimoDaDevolucao));
    }

    private void LimparEmprestimo()
    {
        _emprestimoDaDevolucao = EmprestimoDoLancamento.NaoLigar;
        // The flag is cleared before NotificarEmprestimo runs. If the new category is the returns
        // category, the notify then counts as a fresh entry and reloads the open balances.
        _mostravaEmprestimo = false;
        OnPropertyChanged(nameof(EmprestimoDaDevolucao));
        NotificarEmprestimo();
    }

    /// <summary>
    /// Liga a linha ao empréstimo escolhido (ou desliga, se foi «Não ligar» ou se a
    /// pergunta não aparece). Retorna um adendo ao aviso quando a ligação falha.
    /// </summary>
    private string AplicarEmprestimo(long id)
    {
        if (!EmprestimoDisponivel) return "";
        try
        {
            var svc = new EmprestimoDoLancamento(_conn);
            // The link is made only when the question is visible and a real loan is chosen (Id >
            // 0). In every other case, including a line moved out of the returns category, any
            // existing link is removed.
            if (MostraEmprestimoDaDevolucao && _emprestimoDaDevolucao is { Id: > 0 } escolhido)
                return svc.Ligar(id, escolhido.Id);
            return svc.Desligar(id);
        }
        catch (InvalidOperationException ex)
        {
            return " Atenção: o recebimento não foi ligado ao empréstimo: " + ex.Message;
        }
    }

    /// <summary>
    /// O empréstimo de uma linha editada na tabela. Devolução positiva ainda sem
    /// ligação, com mais de um empréstimo a escolher: devolve o aviso para editar a
    /// linha. Linha fora da categoria de devolução: desliga. Nos demais casos,
    /// adendo vazio.
    /// </summary>
    private string EmprestimoDaCelula(long id, CategoriaOpcao escolhida, decimal valor)
    {
        if (!EmprestimoDisponivel) return "";
        var svc = new EmprestimoDoLancamento(_conn);
        if (EhDaDevolucao(escolhida))
        {
            // Zero and negative values in the returns category are left alone, with no warning and
            // no unlink.
            if (valor <= 0) return "";
            // Nothing is said when the line is already linked, or when there is at most one open
            // loan to choose from.
            if (svc.DaLinha(id) is not null || svc.Opcoes(HojeDoProcesso()).Count <= 1) return "";
            //  Há mais de um empréstimo em aberto: a regra NÃO adivinha o certo.
            return " Para dizer de qual empréstimo concedido é esta devolução, edite a linha (Editar) e escolha «De qual empréstimo?».";
        }
        // In any other category, the link is removed. The text from Desligar goes into the
        // warning, so an undone link is reported.
        return svc.Desligar(id);
    }

    /// <summary>Zera as contas do lote; a regra de cada linha é aplicada no loop.</summary>
    private void IniciarEmprestimoNoLote()
    {
        _loteDevolucoesSemEmprestimo = 0;
        _loteEmprestimosDesfeitos = 0;
    }

    /// <summary>
    /// Ligação e desligamento em uma linha de extrato na revisão em lote, com a
    /// categoria nova e o valor da linha. Conta, em vez de perguntar: as
    /// devoluções sem empréstimo escolhido e as ligações desfeitas (o total sai
    /// do aviso). Uma linha FORA da categoria de devolução é desligada.
    /// </summary>
    private void EmprestimoNoLote(long id, long categoriaId, decimal valor)
    {
        if (!EmprestimoDisponivel) return;
        var svc = new EmprestimoDoLancamento(_conn);
        if (categoriaId == IdDaCategoriaDaDevolucao)
        {
            // Only positive, unlinked returns are counted. Whether more than one loan is open is
            // checked once, when the batch warning is built, not once per line.
            if (valor > 0 && svc.DaLinha(id) is null) _loteDevolucoesSemEmprestimo++;
            return;
        }
        // A non-empty text from Desligar is treated as "a link was undone", so it counts toward
        // the batch total.
        if (svc.Desligar(id).Length > 0) _loteEmprestimosDesfeitos++;
    }

    /// <summary>Fala do aviso do lote sobre empréstimo (vazia quando nada a revisar).</summary>
    private string VozDoEmprestimoNoLote()
    {
        // Unlinked returns are reported only when more than one loan is open. With a single
        // option, nothing is asked to choose.
        string sobreDevolucoes = _loteDevolucoesSemEmprestimo > 0
                                   && new EmprestimoDoLancamento(_conn).Opcoes(
                                           HojeDoProcesso()).Count > 1
            ? " " + Plural.De(_loteDevolucoesSemEmprestimo,
                    "devolução ficou", "devoluções ficaram")
              + $" sem dizer de qual empréstimo concedido "
              + (_loteDevolucoesSemEmprestimo == 1 ? "é" : "são")
              + ": edite cada linha (Editar) e escolha «De qual empréstimo?»."
            : "";
        string quantos = _loteEmprestimosDesfeitos > 0
            ? $" {Plural.De(_loteEmprestimosDesfeitos, "ligação a empréstimo concedido foi desfeita", "ligações a empréstimo concedido foram desfeitas")}"
              + " com a troca da categoria."
            : "";
        return sobreDevolucoes + quantos;
    }

    // ---- Empréstimo concedido (LEIAME_EMPRESTIMO.md §4.3): a SAÍDA em si. ----
    private long? IdDaSaidaDoConcedido
    {
        get
        {
            // The category id may be null, so a separate flag marks that the lookup has run.
            // Without the flag, a null result would query the database on every read.
            if (!_idDaSaidaLido)
            {
                _idDaSaidaDoConcedido = new EmprestimoDoLancamento(_conn).IdDaCategoriaDaSaida();
                _idDaSaidaLido = true;
            }
            return _idDaSaidaDoConcedido;
        }
    }

    /// <summary>
    /// When the concedido category does not exist (null id), no line counts as its outflow, because
    /// a null categoriaId is rejected first.
    /// </summary>
    private bool EhSaidaDoConcedido(long? categoriaId) => categoriaId is not null && categoriaId == IdDaSaidaDoConcedido;

    /// <summary>O formulário do empréstimo concedido na linha nova (<see cref="NovaCategoria"/> é a «Para onde foi»).</summary>
    public FormularioDoEmprestimoConcedidoVM FormularioDoConcedido
        => _formularioDoConcedido ??= NovoFormularioDoConcedido();

    private FormularioDoEmprestimoConcedidoVM NovoFormularioDoConcedido()
        => new(_conn,
            _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@id", new { id = ContaId }));

    /// <summary>A seção aparece na saída da categoria do empréstimo concedido, quando a linha ainda não registrou o crédito.</summary>
    public bool MostraEmprestimoConcedidoNovo
        => EhSaidaDoConcedido(NovaCategoria?.Id) && _creditoDaSaida is null
           && new EmprestimoDoLancamento(_conn).Disponivel;

    /// <summary>A nota da saída que já registrou o empréstimo concedido.</summary>
    public string SituacaoDoConcedidoNovo
        => _creditoDaSaida is { } c && EhSaidaDoConcedido(NovaCategoria?.Id)
               ? "Esta saída já registrou o empréstimo a " + c.Devedor
                 + ": o saldo e os recebimentos estão em Investimentos › Empréstimos concedidos."
               : "";

    public bool TemSituacaoDoConcedidoNovo => SituacaoDoConcedidoNovo.Length > 0;

    private void NotificarConcedidoNovo()
    {
        foreach (var p in new[] { nameof(MostraEmprestimoConcedidoNovo), nameof(SituacaoDoConcedidoNovo),
                                  nameof(TemSituacaoDoConcedidoNovo) })
            OnPropertyChanged(p);
    }

    private void CarregarConcedidoNovo(long? id)
    {
        _creditoDaSaida = id is long lid
            ? new EmprestimoDoLancamento(_conn).CreditoDaSaida(lid)
            : null;
        // The form is recreated, not reused, so values typed for a previous line do not carry over
        // to the edited one.
        _formularioDoConcedido = NovoFormularioDoConcedido();
        OnPropertyChanged(nameof(FormularioDoConcedido));
        NotificarConcedidoNovo();
    }

    private void LimparConcedidoNovo()
    {
        _creditoDaSaida = null;
        _formularioDoConcedido = NovoFormularioDoConcedido();
        OnPropertyChanged(nameof(FormularioDoConcedido));
        NotificarConcedidoNovo();
    }

    /// <summary>Recusa do formulário do empréstimo concedido antes de gravar (null quando pode gravar).</summary>
    private string? RecusaDoConcedidoNovo(decimal valor)
    {
        // Saving is blocked only when the section is visible and something was typed. An empty
        // form lets the line save and go to Para revisar in AplicarConcedidoNovo.
        if (!MostraEmprestimoConcedidoNovo || !FormularioDoConcedido.Digitado) return null;
        if (valor >= 0)
            return "«É um empréstimo que fiz a alguém» é para a SAÍDA do dinheiro emprestado: esta linha é uma entrada. Nada foi gravado.";
        return FormularioDoConcedido.Ler(valor, out _);
    }

    /// <summary>
    /// Registra o empréstimo concedido pela saída gravada. Sem o formulário
    /// preenchido, ou quando o registro falha, a linha vai para o Para revisar.
    /// </summary>
    private string AplicarConcedidoNovo(long id)
    {
        if (!MostraEmprestimoConcedidoNovo) return "";
        var linha = _lanc.Obter(id);
        // The sign is checked again on the saved line, because only outflows record a concedido
        // loan.
        if (linha is null || linha.Valor >= 0) return "";
        var agora = PerfilDoProcesso.Relogio().Agora.UtcDateTime
            .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        if (!FormularioDoConcedido.Digitado) return ConcedidoParaRevisar(id, agora);
        try
        {
            string? recusa = FormularioDoConcedido.Ler(linha.Valor, out var pedido);
            // A refusal from the form is raised as an exception, so the catch below both reports
            // it and sends the line to Para revisar.
            if (recusa is not null) throw new InvalidOperationException(recusa);
            string msg = new EmprestimoDoLancamento(_conn).Registrar(pedido,
                linha.Data.Length >= 10 ? linha.Data.Substring(0, 10) : linha.Data,
                linha.ContaId, id);
            // The line is marked reviewed only after Registrar returns without throwing.
            new BRABELIX.Data.Repositories.ARevisarRepository(_conn).MarcarRevisado([id]);
            return msg;
        }
        catch (InvalidOperationException ex)
        {
            return " Atenção: o empréstimo concedido não foi registrado: "
                   + ex.Message + ConcedidoParaRevisar(id, agora);
        }
    }

    /// <summary>Manda a saída para o Para revisar (adendo vazio se o banco recusar).</summary>
    private string ConcedidoParaRevisar(long id, string agora)
    {
        try
        {
            new BRABELIX.Data.Repositories.ARevisarRepository(_conn).Inserir([id], agora);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // If SQLite rejects the insert, the addendum is empty, so the user is not told the
            // line went to Para revisar.
            return "";
        }
        return " Esta saída está na categoria do empréstimo dado e ainda não registrou o crédito a receber: ela ficou em Lançamentos › Para revisar. Para registrar, edite a linha (Editar) e preencha «É um empréstimo que fiz a alguém».";
    }

    /// <summary>Uma saída da categoria do empréstimo concedido, editada na tabela,
    /// que ainda não registrou o crédito a receber vai para o Para revisar
    /// (transferências ficam de fora).</summary>
    private string ConcedidoNovoDaCelula(long id, long? categoriaId, decimal valor)
    {
        if (!EhSaidaDoConcedido(categoriaId) || valor >= 0
            || !new EmprestimoDoLancamento(_conn).Disponivel)
            return "";
        // An outflow that already registered the credit is never sent for review again.
        if (new EmprestimoDoLancamento(_conn).CreditoDaSaida(id) is not null) return "";
        var linha = _lanc.Obter(id);
        // Transfers are skipped. A line that cannot be read still goes to review, because the null
        // check allows it.
        if (linha is not null && linha.TransferenciaId is not null) return "";
        return ConcedidoParaRevisar(id, PerfilDoProcesso.Relogio().Agora.UtcDateTime
            .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
    }

    //  ---- Empréstimo tomado (LEIAME_EMPRESTIMO_TOMADO.md) ----
    // Duas entradas, uma resposta cada: a linha de entrada «É um empréstimo que
    // recebi» e a linha de saída «É o pagamento de um empréstimo meu».

    // Categorias que o empréstimo tomado usa (recebimento e pagamento): lidas
    // uma vez, na primeira checagem.
    private (long? Id, IReadOnlySet<long> Pagamento) CatsDoTomado
        => _catsDoTomado ??= new EmprestimoTomadoDoLancamento(_conn).Categorias();

    private bool EhEmprestimoRecebido(CategoriaOpcao? c)
        => c is not null && c.Id == CatsDoTomado.Id;

    private bool EhPagamentoDeEmprestimo(CategoriaOpcao? c)
        => c?.Id is long id && CatsDoTomado.Pagamento.Contains(id);

    private bool EhEmprestimoRecebido(long? categoriaId)
        => categoriaId is not null && categoriaId == CatsDoTomado.Id;

    private bool EhPagamentoDeEmprestimo(long? categoriaId)
        => categoriaId is not null && CatsDoTomado.Pagamento.Contains(categoriaId.Value);

    /// <summary>A linha nova é uma saída (botão Saída ou valor negativo digitado).</summary>
    private bool SaidaNoFormulario
        => _sinalPeloTipo ? _tipoDoNovo == 0
                          : (NovoValor ?? "").TrimStart().StartsWith('-');

    /// <summary>A pergunta do pagamento aparece na saída de uma categoria de
    /// pagamento de empréstimo, ou na saída da categoria de recebimento.</summary>
    private bool PagaEmprestimo
        => EhPagamentoDeEmprestimo(NovaCategoria)
           || (EhEmprestimoRecebido(NovaCategoria) && SaidaNoFormulario);

    public bool MostraEmprestimoRecebido
        => EhEmprestimoRecebido(NovaCategoria) && !SaidaNoFormulario
           && _contratoDaEntrada is null;

    public string CredorDoEmprestimo
    {
        get => _credor;
        set => SetProperty(ref _credor, value ?? "");
    }
    public string ValorContratadoDoEmprestimo
    {
        get => _valorContratado;
        set => SetProperty(ref _valorContratado, value ?? "");
    }
    public string ParcelasDoEmprestimo
    {
        get => _parcelasDoEmprestimo;
        set => SetProperty(ref _parcelasDoEmprestimo, value ?? "");
    }
    public string TaxaDoEmprestimo
    {
        get => _taxaDoEmprestimo;
        set => SetProperty(ref _taxaDoEmprestimo, value ?? "");
    }
    public string PrimeiroVencimentoDoEmprestimo
    {
        get => _primeiroVencimento;
        set => SetProperty(ref _primeiroVencimento, value ?? "");
    }

    /// <summary>
    /// O tipo de credor escolhido (o padrão é o primeiro da lista); um valor
    /// nulo vindo da tela é ignorado.
    /// </summary>
    public OpcaoDeCredor? TipoDeCredorDoEmprestimo
    {
        // A null from the screen is ignored, so the type always falls back to the first entry of
        // the list. This assumes TiposDeCredorDoEmprestimo is never empty.
        get => _tipoDeCredor ??= TiposDeCredorDoEmprestimo[0];
        set { if (value is not null) SetProperty(ref _tipoDeCredor, value); }
    }

    private bool DadosDoEmprestimoDigitados
        => new[] { _credor, _valorContratado, _parcelasDoEmprestimo,
                   _taxaDoEmprestimo, _primeiroVencimento }
            .Any(s => !string.IsNullOrWhiteSpace(s));

    private EmprestimoTomadoDoLancamento.DadosDoEmprestimo DadosDoEmprestimo()
        => new(_credor, _valorContratado, _parcelasDoEmprestimo,
            _taxaDoEmprestimo, _primeiroVencimento,
            TipoDeCredorDoEmprestimo?.Codigo is { Length: > 0 } codigo ? codigo : null);

    /// <summary>A pergunta do pagamento aparece na saída de uma categoria de pagamento.</summary>
    public bool MostraPagamentoDoEmprestimo => PagaEmprestimo && _situacaoDoDebito is null;

    /// <summary>
    /// O contrato ao qual este débito será ligado, como pagamento. O padrão é
    /// «Não ligar esta saída» quando há mais de um em aberto — em silêncio, não
    /// se escolhe um empréstimo errado.
    /// </summary>
    public EmprestimoTomadoDoLancamento.ContratoOpcao? ContratoDoPagamento
    {
        get => _contratoDoPagamento;
        set
        {
            if (value is null || Equals(_contratoDoPagamento, value)) return;
            _contratoDoPagamento = value;
            OnPropertyChanged();
            // The instalment options follow the contract. «Não ligar» empties them, and
            // TemOpcoesDoPagamento then hides the instalment choice.
            OpcoesDoPagamento = value.EhNaoLigar
                ? []
                : new EmprestimoTomadoDoLancamento(_conn).Opcoes(value.Id);
            // This prefers the instalment closest to the form's value and date, and falls back to
            // the first option. With an empty list the result is null, and
            // RecusaDoEmprestimoTomado then refuses to save.
            _opcaoDoPagamento = value.EhNaoLigar
                ? null
                : new EmprestimoTomadoDoLancamento(_conn)
                      .ParcelaMaisPerto(value.Id, OpcoesDoPagamento,
                          ValorDaLinhaDoFormulario(), DataDaLinhaDoFormulario())
                  ?? OpcoesDoPagamento.FirstOrDefault();
            OnPropertyChanged(nameof(OpcoesDoPagamento));
            OnPropertyChanged(nameof(OpcaoDoPagamento));
            OnPropertyChanged(nameof(TemOpcoesDoPagamento));
        }
    }

    public bool TemOpcoesDoPagamento => OpcoesDoPagamento.Count > 0;

    public EmprestimoTomadoDoLancamento.PagamentoOpcao? OpcaoDoPagamento
    {
        get => _opcaoDoPagamento;
        set { if (value is not null) SetProperty(ref _opcaoDoPagamento, value); }
    }

    /// <summary>
    /// A nota de quando a pergunta desta linha já foi respondida: a entrada que
    /// já registrou o empréstimo, ou a situação do débito na categoria de pagamento.
    /// </summary>
    public string SituacaoDoEmprestimoTomado
    {
        get
        {
            if (_contratoDaEntrada is { } c && EhEmprestimoRecebido(NovaCategoria))
                return "Esta entrada já registrou o empréstimo «" + c.Descricao
                       + "»: as parcelas dele se pagam pela linha de cada débito.";
            return _situacaoDoDebito is { } s && EhPagamentoDeEmprestimo(NovaCategoria) ? s : "";
        }
    }

    public bool TemSituacaoDoEmprestimoTomado => SituacaoDoEmprestimoTomado.Length > 0;

    /// <summary>
    /// Chamado quando a categoria ou o sinal da linha nova mudam: a pergunta
    /// aparece na entrada da categoria de recebimento e na saída das de
    /// pagamento; nas demais a linha segue como despesa normal.
    /// </summary>
    private void NotificarEmprestimoTomado()
    {
        // The concedido section depends on the same category and sign changes, so it is refreshed
        // here as well.
        NotificarConcedidoNovo();
        bool mostra = MostraPagamentoDoEmprestimo;
        //  Entrou (ou reentrou) na pergunta agora: os contratos se calculam aqui,
        // não na carga — um empréstimo quitado já não aparece.
        if (mostra && (!_mostravaPagamento || ContratosDoPagamento.Count <= 1))
            RecarregarContratosDoPagamento();
        _mostravaPagamento = mostra;
        foreach (var p in new[] { nameof(MostraEmprestimoRecebido),
                                  nameof(MostraPagamentoDoEmprestimo),
                                  nameof(SituacaoDoEmprestimoTomado),
                                  nameof(TemSituacaoDoEmprestimoTomado) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Recalcula a lista de contratos do pagamento preservando a escolha quando
    /// o contrato continua na lista e, ao editar um lançamento, preferindo o
    /// contrato mais perto do valor e da data em vez de «Não ligar».
    /// </summary>
    private void RecarregarContratosDoPagamento()
    {
        // Only the Id of the previous choice is kept, because the list is rebuilt below and the
        // old option objects are replaced; a contract that was paid off elsewhere in the meantime
        // has no match and falls back to «Não ligar».
        var antes = _contratoDoPagamento.Id;
        ContratosDoPagamento = new EmprestimoTomadoDoLancamento(_conn).Contratos();
        OnPropertyChanged(nameof(ContratosDoPagamento));
        var escolhido = ContratosDoPagamento.FirstOrDefault(o => o.Id == antes)
                        ?? EmprestimoTomadoDoLancamento.NaoLigar;
        // The nearest contract by value and date is tried only while editing a saved line. On a
        // new line the default stays «Não ligar», so a wrong loan is never picked silently.
        if (escolhido.EhNaoLigar && EmEdicaoDeLancamento)
            escolhido = new EmprestimoTomadoDoLancamento(_conn)
                            .ContratoMaisPerto(ContratosDoPagamento, ValorDaLinhaDoFormulario(), DataDaLinhaDoFormulario())
                        ?? escolhido;
        // The backing field is reset to «Não ligar» before the setter runs. The setter returns
        // early when the value equals the current one, so without this reset, picking the same
        // contract again would not rebuild OpcoesDoPagamento or the nearest instalment.
        _contratoDoPagamento = EmprestimoTomadoDoLancamento.NaoLigar;
        ContratoDoPagamento = escolhido;
        OnPropertyChanged(nameof(ContratoDoPagamento));
    }

    /// <summary>Carrega, ao editar, a situação que a linha já tem.</summary>
    private void CarregarEmprestimoTomado(long? id)
    {
        // The concedido state is loaded first, because AplicarEmprestimoTomado gives it priority
        // on the same line.
        CarregarConcedidoNovo(id);
        LimparDadosDoTomado();
        // Clearing the flag makes the next notify count as a fresh entry, which reloads the
        // contracts.
        _mostravaPagamento = false;
        var svc = new EmprestimoTomadoDoLancamento(_conn);
        _contratoDaEntrada = id is long l1 ? svc.ContratoDaEntrada(l1) : null;
        _situacaoDoDebito = id is long l2 ? svc.SituacaoDoDebito(l2) : null;
        NotificarEmprestimoTomado();
    }

    private void LimparDadosDoTomado()
    {
        CredorDoEmprestimo = "";
        ValorContratadoDoEmprestimo = "";
        ParcelasDoEmprestimo = "";
        TaxaDoEmprestimo = "";
        PrimeiroVencimentoDoEmprestimo = "";
        _tipoDeCredor = TiposDeCredorDoEmprestimo[0];
        OnPropertyChanged(nameof(TipoDeCredorDoEmprestimo));
        _contratoDoPagamento = EmprestimoTomadoDoLancamento.NaoLigar;
        OpcoesDoPagamento = [];
        _opcaoDoPagamento = null;
        foreach (var p in new[] { nameof(ContratoDoPagamento), nameof(OpcoesDoPagamento),
                                  nameof(OpcaoDoPagamento), nameof(TemOpcoesDoPagamento) })
            OnPropertyChanged(p);
    }

    private void LimparEmprestimoTomado()
    {
        LimparConcedidoNovo();
        LimparDadosDoTomado();
        _contratoDaEntrada = null;
        _situacaoDoDebito = null;
        _mostravaPagamento = false;
        NotificarEmprestimoTomado();
    }

    //  Recusa antes de gravar: devolve o aviso, ou null quando a linha pode ser gravada.
    private string? RecusaDoEmprestimoTomado(decimal valor)
    {
        //  O empréstimo concedido é conferido primeiro.
        string? recusa = RecusaDoConcedidoNovo(valor);
        if (recusa is not null) return recusa;
        if (MostraEmprestimoRecebido && DadosDoEmprestimoDigitados)
        {
            if (valor <= 0)
                return "«É um empréstimo que recebi» é para a ENTRADA do dinheiro: esta linha é uma saída. Nada foi gravado.";
            return EmprestimoTomadoDoLancamento.Ler(DadosDoEmprestimo(), valor, out _);
        }
        // Refusals apply only when a real contract is chosen. With «Não ligar», the line saves and
        // goes to Para revisar.
        if (MostraPagamentoDoEmprestimo && _contratoDoPagamento is { Id: > 0 } contrato)
        {
            if (valor >= 0)
                return "O pagamento do empréstimo é uma SAÍDA de dinheiro: esta linha é uma entrada. Nada foi gravado.";
            if (_opcaoDoPagamento is null)
                return "Escolha o que este débito paga no empréstimo (a parcela ou a quitação). Nada foi gravado.";
        }
        return null;
    }

    private string AplicarEmprestimoTomado(long id)
    {
        //  O concedido tem prioridade na mesma linha.
        string concedido = AplicarConcedidoNovo(id);
        // A non-empty result from the concedido path ends here, so a single line never records
        // both kinds of loan.
        if (concedido is { Length: > 0 }) return concedido;
        var svc = new EmprestimoTomadoDoLancamento(_conn);
        var linha = _lanc.Obter(id);
        if (linha is null) return "";
        var agora = PerfilDoProcesso.Relogio().Agora.UtcDateTime
            .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        try
        {
            if (MostraEmprestimoRecebido && linha.Valor > 0)
            {
                // Sem os dados do empréstimo, a linha vai para o Para revisar.
                if (!DadosDoEmprestimoDigitados) return svc.ParaRevisar(id, true, agora);
                string msg = svc.Receber(id, DadosDoEmprestimo());
                new BRABELIX.Data.Repositories.ARevisarRepository(_conn).MarcarRevisado([id]);
                return msg;
            }
            if (MostraPagamentoDoEmprestimo && linha.Valor < 0)
            {
                if (_contratoDoPagamento is not { Id: > 0 } contrato
                    || _opcaoDoPagamento is not { } opcao)
                    return svc.ParaRevisar(id, false, agora);
                string msg = svc.Pagar(id, contrato.Id, opcao);
                new BRABELIX.Data.Repositories.ARevisarRepository(_conn).MarcarRevisado([id]);
                // The list is reloaded because the payment changes balances and status. This is
                // done only after a successful Pagar.
                RecarregarSemRolar();   // saldos/situação mudaram
                return msg;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return " Atenção: o empréstimo não foi ligado a esta linha: "
                   + ex.Message + svc.ParaRevisar(id, linha.Valor > 0, agora);
        }
        return "";
    }
}
