/*
 * Turns one OFX transaction from the import preview into an editable screen row. The row decides
 * whether the line becomes a plain categorised entry, a transfer between the user's own accounts,
 * a join with an existing opposite entry, a card-bill payment, an investment contribution or
 * redemption, a split between people, a dividend, a foreign dividend, or a loan repayment. Most
 * state lives in private fields and in the shared ItemPrevia, whose CategoriaId and Incluir this
 * row writes back. The owning screen drives the row through the Marcar/Sugerir/Preparar methods
 * and the Pediu… events. The row listens to its own PropertyChanged, so each change fans out into
 * the dependent notifications that keep the bindings current.
 */
using System.Collections.ObjectModel;
using BRABELIX.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Contracts;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Pipeline;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma transação do OFX como linha da tela de importação.
/// </summary>
public sealed partial class ItemOfxVM : ObservableObject
{
    /// <summary>
    /// The preview item is shared with the import pipeline: CategoriaId and Incluir are written
    /// straight into it, so the choices made on this row are what the item carries afterwards.
    /// </summary>
    private readonly ItemPrevia _item;

    /// <summary>
    /// Negative ids keep these two pseudo-options apart from real categories, which MostraParaQuem
    /// and the rest of the code recognise by Id &gt; 0. Id 0 is the "no category" entry.
    /// </summary>
    public const long IdTransferencia = -1L;
    public const long IdPagamentoDeFatura = -2L;

    /// <summary>A escolha de categoria «transferência entre as minhas contas».</summary>
    public static readonly CategoriaDaLista OpcaoTransferencia = new(
        IdTransferencia, "Transferência entre as minhas contas", null, null, null);

    /// <summary>A escolha de categoria «pagamento de fatura do cartão».</summary>
    public static readonly CategoriaDaLista OpcaoPagamentoDeFatura = new(
        IdPagamentoDeFatura, "Pagamento de fatura do cartão", null, null, null);

    /// <summary>O cartão «nenhum»: a linha entra solta, para unir depois.</summary>
    public static readonly ContaDoApp SemCartao = new(0L, "sem cartão por enquanto (entra solto, para unir depois)", "outra", null);

    /// <summary>A opção da lista de destinos que abre o campo de nome de uma conta nova.</summary>
    public static readonly ContaDoApp OutraContaNova = new(-9L, "Outra conta, nova e sem conexão…", "outra", null);

    /// <summary>
    /// Used for every money string on the row, so -1234.5 is shown as "-1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        new("pt-BR");

    /// <summary>
    /// The row subscribes to its own PropertyChanged. A handler that raises further notifications
    /// re-enters the three dispatchers, so notifications cascade until the change names no longer
    /// match any branch.
    /// </summary>
    public ItemOfxVM(ItemPrevia item)
    {
        _item = item;
        // The order matters: AoMudarAlgo runs first, so the investment proposal is re-adopted on a
        // category change before the question and destination refreshes read it.
        PropertyChanged += (_, e) =>
        {
            AoMudarAlgo(e.PropertyName);
            AoMudarAlgoDaPergunta(e.PropertyName);
            AoMudarAlgoDoProventoOuDestino(e.PropertyName);
        };
    }

    // ---- A linha (já decidida pelo motor) -------------------------------------

    public bool EhImportavel => _item.Status == StatusItem.Importavel;
    public bool EhDuplicata => _item.Status == StatusItem.Duplicata;
    public bool EhPseudo => _item.Status == StatusItem.PseudoSaldo;

    /// <summary>Bolinha «entra» / «fora».</summary>
    public string StatusIcone => EhImportavel ? "entra" : "fora";

    /// <summary>
    /// Kept apart from EhImportavel so a binding can read whether the engine lets the line in,
    /// whatever the user later does with Incluir.
    /// </summary>
    public bool Entra => EhImportavel;

    public string Motivo => _item.Motivo;

    /// <summary>
    /// Parses with the current culture. If the text does not parse, the raw DataIso string is shown
    /// unchanged instead of failing.
    /// </summary>
    public string DataFmt =>
        DateTime.TryParse(_item.Transacao.DataIso, out var d)
            ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : _item.Transacao.DataIso;

    /// <summary>
    /// A missing memo becomes "", so the list and NomeAcessivel never show null.
    /// </summary>
    public string Descricao => _item.Transacao.Memo ?? "";

    public string ValorFmt => _item.Transacao.Valor.ToString("N2", Br);

    public bool Negativo => _item.Transacao.Valor < 0;

    /// <summary>Uma nota sobre a linha, que entra na dica junto do motivo.</summary>
    public string? Nota { get; set; }

    /// <summary>O motivo e a nota juntos.</summary>
    public string MotivoOuNota =>
        string.IsNullOrWhiteSpace(Nota) ? Motivo
        : string.IsNullOrWhiteSpace(Motivo) ? Nota
        : $"{Motivo} · {Nota}";

    /// <summary>A pseudo-transação não se inclui nem desmarca.</summary>
    public bool PodeIncluir => !EhPseudo;

    /// <summary>Força o re-render da linha.</summary>
    public void Renotificar() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Joins the same pieces the row displays; a blank Motivo still leaves its separator at the
    /// end.
    /// </summary>
    public string NomeAcessivel => $"{DataFmt} · {Descricao} · {ValorFmt} · {Motivo}";

    /// <summary>
    /// Exposes the shared preview item itself, not a copy, so edits made through it reach the
    /// pipeline.
    /// </summary>
    public ItemPrevia Item => _item;

    /// <summary>
    /// O lançamento do outro lado, se o motor achou par desta transação. Nulo: a linha se importa sozinha.
    /// </summary>
    public long? ParCandidatoId { get; private set; }

    /// <summary>O motor achou o lançamento do outro lado desta transação.</summary>
    public bool EhCandidatoTransferencia => ParCandidatoId is not null;

    /// <summary>O que a lista diz do lançamento contrário. Nulo enquanto não há candidato.</summary>
    public string? RotuloTransferencia { get; private set; }

    /// <summary>Casa a transação com o lançamento do outro lado já cadastrado.</summary>
    public void MarcarCandidatoTransferencia(long pernaOpostaId, string rotulo, bool unir = true, string contaOposta = "")
    {
        // Recognition must happen before Unir is set. That lets Reconhecida read "transferencia"
        // by the time the expense question recomputes, unless the user already chose transfer.
        ParCandidatoId = pernaOpostaId;
        ReconhecerComoTransferencia();
        RotuloTransferencia = rotulo;
        ContaDaPerna = contaOposta;
        // Setting Unir can switch EhModoTransferencia, and AoMudarAlgoDaPergunta then refreshes the
        // category and the expense question.
        Unir = unir;   // por omissão, o par certo se junta sozinho; «deixar avulso» é a saída
        OnPropertyChanged(nameof(ParCandidatoId));
        OnPropertyChanged(nameof(RotuloTransferencia));
        OnPropertyChanged(nameof(EhCandidatoTransferencia));
    }

    /// <summary>A outra ponta é uma conta da mesma pessoa.</summary>
    public bool EhDaMesmaPessoa { get; private set; }

    /// <summary>O que a lista diz da conta da outra ponta. Nulo sem pessoa em comum.</summary>
    public string? RotuloMesmaPessoa { get; private set; }

    /// <summary>As contas para onde a transferência pode ir.</summary>
    public IReadOnlyList<ContaDoApp> DestinosPossiveis { get; private set; } = [];

    /// <summary>Para qual conta transferir nas transferências entre as minhas contas.
    /// Nulo = ainda não escolhida.</summary>
    public ContaDoApp? TransferirPara
    {
        get => _transferirPara;
        set
        {
            // SetProperty returns false when the same account is chosen again, so the name field
            // and VaiTransferir stay untouched in that case.
            if (SetProperty(ref _transferirPara, value))
            {
                if (value != null)
                    NovaContaNome = "";   // escolher a lista desfaz o nome digitado
                OnPropertyChanged(nameof(VaiTransferir));
            }
        }
    }
    private ContaDoApp? _transferirPara;

    /// <summary>O nome de uma conta nova como destino. Vazio = usar o destino da lista acima.</summary>
    public string NovaContaNome
    {
        get => _novaContaNome;
        set
        {
            // Typing clears the list choice only for a non-blank name. A blank name keeps it,
            // which stops this setter and TransferirPara's from clearing each other in a loop.
            if (SetProperty(ref _novaContaNome, value ?? "") && !string.IsNullOrWhiteSpace(value))
                TransferirPara = null;   // digitar o nome desfaz a lista
            OnPropertyChanged(nameof(VaiTransferir));
        }
    }
    private string _novaContaNome = "";

    /// <summary>Faz a transferência neste import.</summary>
    public bool VaiTransferir => EhDaMesmaPessoa && !EhCandidatoTransferencia && EhImportavel && Incluir
                                 && ((TransferirPara is { Id: not 0 }) || !string.IsNullOrWhiteSpace(NovaContaNome));

    /// <summary>Marca a linha como transferência para uma conta da mesma pessoa.</summary>
    public void MarcarDaMesmaPessoa(string rotulo, IReadOnlyList<ContaDoApp> destinos)
    {
        // No explicit category notification is needed here: raising EhDaMesmaPessoa below makes
        // AoMudarAlgoDaPergunta refresh Categoria and its origin.
        EhDaMesmaPessoa = true;
        RotuloMesmaPessoa = rotulo;
        DestinosPossiveis = destinos;
        ReconhecerComoTransferencia();
        // Uma linha de transferência não leva categoria; o que o usuário escolheu continua valendo.
        if (_item.CategoriaId.HasValue && !CategoriaPeloUsuario)
        {
            // The private field is cleared directly, not through the OrigemDaCategoria setter, and
            // notification comes from the EhDaMesmaPessoa cascade.
            _item.CategoriaId = null;
            _origemDaCategoria = null;
        }
        OnPropertyChanged(nameof(EhDaMesmaPessoa));
        OnPropertyChanged(nameof(RotuloMesmaPessoa));
        OnPropertyChanged(nameof(DestinosPossiveis));
        OnPropertyChanged(nameof(VaiTransferir));
    }

    /// <summary>Desliga a transferência entre contas da mesma pessoa.</summary>
    public void LimparMesmaPessoa()
    {
        // Calling this on a row that is not marked raises nothing, so callers can use it
        // unconditionally.
        if (!EhDaMesmaPessoa)
            return;
        // The holder-name flag and the warning about the other side go with the same-person
        // marking, so they are reset together with it.
        PeloNomeDoTitular = false;
        AvisoDoOutroLado = null;
        EhDaMesmaPessoa = false;
        RotuloMesmaPessoa = null;
        DestinosPossiveis = [];
        OnPropertyChanged(nameof(EhDaMesmaPessoa));
        OnPropertyChanged(nameof(RotuloMesmaPessoa));
        OnPropertyChanged(nameof(DestinosPossiveis));
        OnPropertyChanged(nameof(VaiTransferir));
    }

    /// <summary>Une a linha ao lançamento do outro lado (quando há candidato).</summary>
    public bool Unir
    {
        get => _unir;
        set
        {
            // The equality test stops a repeated assignment from starting the Unir cascade, which
            // re-raises Categoria and the question texts.
            if (_unir == value)
                return;
            _unir = value;
            OnPropertyChanged(nameof(Unir));
        }
    }
    private bool _unir = true;

    /// <summary>
    /// Only a row that is included and has the join switch on actually joins; an unticked row keeps
    /// its candidate and joins nothing.
    /// </summary>
    public bool VaiUnir => EhCandidatoTransferencia && Incluir && Unir;

    /// <summary>Desfaz o par achado pelo motor.</summary>
    public void LimparCandidato()
    {
        // A row without a candidate is left as it is and raises nothing.
        if (!EhCandidatoTransferencia)
            return;
        ParCandidatoId = null;
        RotuloTransferencia = null;
        // Unir goes back to its default, so a candidate found later starts joined again.
        Unir = true;
        OnPropertyChanged(nameof(ParCandidatoId));
        OnPropertyChanged(nameof(RotuloTransferencia));
        OnPropertyChanged(nameof(EhCandidatoTransferencia));
    }

    public bool Incluir
    {
        get => _item.Incluir;
        set
        {
            // A pseudo-balance line can never be included: true is coerced to false, and if the
            // item already holds false nothing is raised.
            var incluir = value && !EhPseudo;
            if (_item.Incluir == incluir)
                return;
            _item.Incluir = incluir;
            OnPropertyChanged(nameof(Incluir));
        }
    }

    /// <summary>A descrição normalizada, chave da regra de categoria.</summary>
    public string Chave => RegraDeCategoriaRepository.Normalizar(_item.Transacao.Memo);

    // ---- A categoria ---------------------------------------------------------------------

    public bool CategoriaPeloUsuario { get; private set; }

    /// <summary>
    /// The category the user chose becomes a rule on import («vira regra ao importar»), unless the
    /// rule waits for the user's answer (<see cref="RegraEmSuspenso"/>).
    /// </summary>
    public bool LembrarCategoria => CategoriaPeloUsuario && !RegraEmSuspenso;

    public string? OrigemDaCategoria
    {
        // The mode text (transfer or card payment) wins over everything. Next comes the
        // pending-rule warning. Only then is the stored origin used, so the stored value can be
        // stale while a mode is active.
        get => OrigemDoModo
               ?? (RegraEmSuspenso
                   ? "escolhida por você; só nesta linha, não vira regra sem a sua resposta abaixo"
                   : _origemDaCategoria);
        private set => _origemDaCategoria = value;
    }
    private string? _origemDaCategoria;

    public bool TemOrigemDaCategoria => !string.IsNullOrEmpty(OrigemDaCategoria);

    /// <summary>A pessoa escolheu (ou confirmou) a categoria da linha.</summary>
    public event Action<ItemOfxVM>? CategoriaEscolhida;

    public IReadOnlyList<CategoriaDaLista> Opcoes { get; init; } = [];

    public CategoriaDaLista? Categoria
    {
        get
        {
            // While the row is in a mode, the list shows the mode's pseudo-option instead of the
            // stored category.
            var modo = OpcaoDoModo;
            if (modo is not null)
                return modo;
            // A null CategoriaId maps to the Id 0 option. An id missing from Opcoes yields null,
            // and the picker then shows nothing selected.
            return _item.CategoriaId is long id
                ? Opcoes.FirstOrDefault(o => o.Id == id)
                : Opcoes.FirstOrDefault(o => o.Id == 0);
        }
        set
        {
            // A null pushed by the picker is ignored, so clearing the list never erases the chosen
            // category.
            if (value is null)
                return;
            // Choosing the option that already represents the current mode does nothing, whether
            // it is the same instance or only the same id.
            var modo = OpcaoDoModo;
            if (ReferenceEquals(value, modo) || modo?.Id == value.Id)
                return;
            // Read before EscolherOpcaoQueNaoECategoria, which may leave the mode. Without it,
            // choosing Id 0 right after leaving a transfer would compare null with null and return
            // without recording the user's choice.
            var estavaNoModo = OpcaoDoModo is not null;
            // True means a mode pseudo-option was picked and fully handled; nothing is written as
            // a category.
            if (EscolherOpcaoQueNaoECategoria(value))
                return;
            // Id 0 is the "no category" entry and is stored as null.
            long? id = value.Id != 0 ? value.Id : null;
            if (_item.CategoriaId == id && !estavaNoModo)
                return;
            _item.CategoriaId = id;
            // From here on the category is the user's own. LembrarCategoria and EnsinaRegra can
            // turn it into a rule unless RegraEmSuspenso holds it back.
            CategoriaPeloUsuario = true;
            // A new choice after a "no" on the expense question sets the answer back to
            // unanswered, so the question can appear again.
            AoEscolherDeNovo();
            OrigemDaCategoria = id is null ? null : "escolhida por você — vira regra ao importar";
            NotificarCategoria();
            CategoriaEscolhida?.Invoke(this);
        }
    }

    /// <summary>O texto digitado para filtrar a lista de categorias; um único resultado já é escolhido.</summary>
    public string FiltroDeCategoria
    {
        get => _filtroDeCategoria;
        set
        {
            // Null is treated as an empty filter.
            value ??= "";
            if (_filtroDeCategoria == value)
                return;
            _filtroDeCategoria = value;
            OnPropertyChanged(nameof(FiltroDeCategoria));
            OnPropertyChanged(nameof(OpcoesNaLista));
            // The Id 0 entry is left out of the matches. If exactly one real category matches, it
            // is chosen through the Categoria setter, so it counts as the user's choice and fires
            // CategoriaEscolhida. For example, typing a word that matches a single label selects
            // that label.
            var achadas = AcharCategoria.Filtrar(Opcoes, value, o => o.Rotulo).Where(o => o.Id != 0).ToList();
            if (achadas.Count == 1 && Categoria?.Id != achadas[0].Id)
                Categoria = achadas[0];
            // Raised again because the auto-selection above changes the category that
            // ComAEscolhida keeps in the list.
            OnPropertyChanged(nameof(OpcoesNaLista));
            OnPropertyChanged(nameof(FiltroDeCategoriaTxt));
        }
    }
    private string _filtroDeCategoria = "";

    public IReadOnlyList<CategoriaDaLista> OpcoesNaLista =>
        AcharCategoria.ComAEscolhida(Opcoes, _filtroDeCategoria, o => o.Rotulo, Categoria);

    public string? FiltroDeCategoriaTxt =>
        AcharCategoria.Frase(Opcoes.Where(o => o.Id != 0), _filtroDeCategoria, o => o.Rotulo, true);

    public PertinenciaDeCategorias? Pertinencia
    {
        get => _pertinencia;
        set => SetProperty(ref _pertinencia, value);
    }
    private PertinenciaDeCategorias? _pertinencia;

    /// <summary>A categoria proposta pelo motor ou pela regra; não conta como escolha da pessoa.</summary>
    public void Sugerir(long? categoriaId, string? origem)
    {
        // The suggestion replaces whatever is stored, a user choice included, and clears the user
        // flag, so it will not become a rule.
        _item.CategoriaId = categoriaId;
        CategoriaPeloUsuario = false;
        OrigemDaCategoria = origem;
        NotificarCategoria();
    }

    private void NotificarCategoria()
    {
        // OpcoesNaLista depends on the chosen category through ComAEscolhida; it is re-raised only
        // while a filter is typed.
        if (_filtroDeCategoria.Length > 0)
            OnPropertyChanged(nameof(OpcoesNaLista));
        OnPropertyChanged(nameof(Categoria));
        OnPropertyChanged(nameof(CategoriaPeloUsuario));
        OnPropertyChanged(nameof(OrigemDaCategoria));
        OnPropertyChanged(nameof(TemOrigemDaCategoria));
    }

    /// <summary>
    /// A transferência foi reconhecida pelo nome do titular nas duas contas.
    /// </summary>
    public bool PeloNomeDoTitular { get; private set; }

    /// <summary>
    /// Marca (ou desmarca) o reconhecimento pelo nome do titular; ao marcar, a categoria sugerida pelo motor sai.
    /// </summary>
    internal void MarcarPeloTitular(bool sim)
    {
        // The category is only touched when the flag actually changes.
        if (PeloNomeDoTitular == sim)
            return;
        PeloNomeDoTitular = sim;
        // Turning the flag on drops a category the engine or a rule proposed, but keeps one the
        // user chose.
        if (sim && !CategoriaPeloUsuario && Item.CategoriaId.HasValue)
            Sugerir(null, null);
        OnPropertyChanged(nameof(PeloNomeDoTitular));
        OnPropertyChanged(nameof(MostraAplicacao));
    }

    // ---- A aplicação de investimento ------------------------------------------------------

    /// <summary>
    /// A aplicação ligada ao aporte ou resgate da linha.
    /// </summary>
    public OpcaoDeAplicacao? AplicacaoEscolhida
    {
        get => _aplicacao;
        set
        {
            // A null choice or the same option again is ignored, so re-selection does not mark the
            // choice as the user's twice or rewrite the text.
            if (value is null || Equals(_aplicacao, value)) return;
            _aplicacao = value;
            AplicacaoPeloUsuario = true;
            // Id 0 is the "none" option and carries no explanation. An option with Criar set means
            // the investment will be created on import.
            VozDaAplicacao = value.Id == 0 ? null
                             : value.Criar ? "a aplicação nasce ao importar, nesta instituição; a escolha vira regra"
                             : "escolhida por você; a escolha vira regra ao importar";
            NotificarAplicacao();
        }
    }
    /// <summary>Só a escolha de quem usa manda em mais da regra.</summary>
    public bool AplicacaoPeloUsuario   { get; private set; }
    public string? VozDaAplicacao      { get; private set; }
    public bool TemVozDaAplicacao      => !string.IsNullOrEmpty(VozDaAplicacao);
    private OpcaoDeAplicacao? _aplicacao;
    public IReadOnlyList<OpcaoDeAplicacao> OpcoesDeAplicacao { get; private set; } = [];
    /// <summary>A proposta de aplicação, com o texto que a explica.</summary>
    internal (OpcaoDeAplicacao Opcao, string Voz)? AplicacaoObvia { get; private set; }

    /// <summary>A caixa de aplicação aparece só em aporte ou resgate, fora de transferência.</summary>
    public bool MostraAplicacao => EhImportavel && OpcoesDeAplicacao.Count > 0
        && !EhDaMesmaPessoa && !EhCandidatoTransferencia && !PeloNomeDoTitular
        && ImportOfxViewModel.EhAporteOuResgate(Categoria?.Codigo);

    /// <summary>A aplicação só parte com a linha incluída.</summary>
    public bool VaiLigarAplicacao
    {
        get
        {
            if (!Incluir || !MostraAplicacao || AplicacaoEscolhida is not { Id: not 0 })
                return false;
            return true;
        }
    }

    /// <summary>Prepara a caixa de aplicação: guarda a escolha de quem usa enquanto as opções mudam.</summary>
    internal void PrepararAplicacao(IReadOnlyList<OpcaoDeAplicacao> opcoes,
                                    (OpcaoDeAplicacao Opcao, string Voz)? obvia)
    {
        // Only a choice the user made survives a refresh of the options; a proposal is always
        // recomputed.
        var antes = AplicacaoPeloUsuario ? _aplicacao : null;
        OpcoesDeAplicacao = opcoes;
        AplicacaoObvia    = obvia;
        // The old choice is matched by both Id and Rotulo, so an option that kept its id under a
        // new label is not carried over.
        _aplicacao = antes is null ? null
            : opcoes.FirstOrDefault(o => o.Id == antes.Id && o.Rotulo == antes.Rotulo);
        // If the user's choice vanished from the new options, the row counts as untouched again,
        // and AdotarObvia can apply the proposal.
        AplicacaoPeloUsuario = _aplicacao is not null;
        if (_aplicacao is null) AdotarObvia();
        else NotificarAplicacao();
    }

    /// <summary>Adota a proposta, se a caixa aparece e a pessoa ainda não escolheu.</summary>
    private void AdotarObvia()
    {
        // The user's choice beats the proposal.
        if (AplicacaoPeloUsuario) return;   // a escolha de quem usa vale sobre a proposta
        // With the box visible and a proposal present, the proposal is taken with its text.
        // Otherwise the "none" option (Id 0), or null if the list has none, is selected and the
        // text cleared. This runs on every Categoria change, so moving away from an aporte or
        // resgate category resets the choice.
        if (MostraAplicacao && AplicacaoObvia is { } obvia)
        { _aplicacao = obvia.Opcao; VozDaAplicacao = obvia.Voz; }
        else
        { _aplicacao = OpcoesDeAplicacao.FirstOrDefault(x => x.Id == 0); VozDaAplicacao = null; }
        NotificarAplicacao();
    }

    private void NotificarAplicacao()
    {
        foreach (var p in new[] { nameof(OpcoesDeAplicacao), nameof(AplicacaoEscolhida), nameof(AplicacaoPeloUsuario),
                                  nameof(VozDaAplicacao), nameof(TemVozDaAplicacao), nameof(MostraAplicacao), nameof(VaiLigarAplicacao) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Dispatcher for the investment box. A category change re-adopts the proposal; a change in
    /// inclusion or transfer state only refreshes visibility.
    /// </summary>
    private void AoMudarAlgo(string? propriedade)
    {
        if (propriedade == nameof(Categoria))
        {
            AdotarObvia();
            OnPropertyChanged(nameof(DicaDaCategoria));
        }
        else if (propriedade is nameof(Incluir) or nameof(EhDaMesmaPessoa)
              or nameof(EhCandidatoTransferencia))
        {
            OnPropertyChanged(nameof(MostraAplicacao));
            OnPropertyChanged(nameof(VaiLigarAplicacao));
        }
    }

    /// <summary>O rótulo da categoria escolhida; nulo sem categoria.</summary>
    public string? DicaDaCategoria
    {
        get
        {
            var c = Categoria;
            return c is null || c.Id == 0 ? null : c.Rotulo;
        }
    }

    // ---- A transferência entre as minhas contas -------------------
    /// <summary>A linha está no modo de transferência: sem categoria.</summary>
    public bool EhModoTransferencia => EhDaMesmaPessoa || (EhCandidatoTransferencia && Unir);

    internal bool TransferenciaPeloUsuario { get; private set; }
    internal bool FaturaPeloUsuario { get; private set; }
    internal bool SaiuDaTransferenciaPeloUsuario { get; private set; }
    internal bool NaoEhFaturaPeloUsuario { get; private set; }

    /// <summary>Como o motor leu a linha: «transferencia», «fatura» ou nulo.</summary>
    internal string? Reconhecida { get; private set; }

    /// <summary>A pessoa pediu a transferência para outra conta sua.</summary>
    public event Action<ItemOfxVM>? PediuTransferencia;

    /// <summary>A pessoa pediu o pagamento de fatura.</summary>
    public event Action<ItemOfxVM>? PediuPagamentoDeFatura;

    /// <summary>
    /// Handles the two pseudo-options and the leaving of modes. It returns true when the picked
    /// value was a pseudo-option, so the Categoria setter stops, and false for a real category,
    /// after any transfer, card or join mode has been undone.
    /// </summary>
    private bool EscolherOpcaoQueNaoECategoria(CategoriaDaLista value)
    {
        // Picking "transfer" while already in transfer mode changes nothing.
        if (value.Id == OpcaoTransferencia.Id)
        {
            if (EhModoTransferencia)
                return true;
            _item.CategoriaId = null;
            CategoriaPeloUsuario = false;
            _origemDaCategoria = null;
            TransferenciaPeloUsuario = true;
            SaiuDaTransferenciaPeloUsuario = false;
            // Transfer and card payment exclude each other, so the card mode is dropped and
            // recorded as refused by the user.
            if (EhPagamentoDeFatura)
            {
                FaturaPeloUsuario = false;
                NaoEhFaturaPeloUsuario = true;
                LimparPagamentoDeFatura();
            }
            // With a candidate, switching Unir on is enough to enter transfer mode. Without one,
            // the row waits for a PediuTransferencia handler: transfer mode needs EhDaMesmaPessoa,
            // and only MarcarDaMesmaPessoa sets it.
            if (EhCandidatoTransferencia)
                Unir = true;
            else
                PediuTransferencia?.Invoke(this);
            NotificarCategoria();
            NotificarPergunta();
            return true;
        }

        // The card pseudo-option works the same way; card mode exists only once
        // MarcarPagamentoDeFatura runs in response to PediuPagamentoDeFatura.
        if (value.Id == OpcaoPagamentoDeFatura.Id)
        {
            if (EhPagamentoDeFatura)
                return true;
            _item.CategoriaId = null;
            CategoriaPeloUsuario = false;
            _origemDaCategoria = null;
            FaturaPeloUsuario = true;
            NaoEhFaturaPeloUsuario = false;
            // Leaving the same-person transfer is recorded as the user's decision before the
            // marking is cleared.
            if (EhDaMesmaPessoa)
            {
                TransferenciaPeloUsuario = false;
                SaiuDaTransferenciaPeloUsuario = true;
                LimparMesmaPessoa();
            }
            PediuPagamentoDeFatura?.Invoke(this);
            NotificarCategoria();
            NotificarPergunta();
            return true;
        }
        // A real category ends card mode and same-person transfer and records both as the user's
        // refusal.
        if (EhPagamentoDeFatura)
        {
            FaturaPeloUsuario = false;
            NaoEhFaturaPeloUsuario = true;
            LimparPagamentoDeFatura();
        }
        if (EhDaMesmaPessoa)
        {
            TransferenciaPeloUsuario = false;
            SaiuDaTransferenciaPeloUsuario = true;
            LimparMesmaPessoa();   // escolher uma categoria de verdade desfaz a transferência
        }
        // The candidate is kept but unjoined, so EhModoTransferencia turns false and the real
        // category shows.
        if (EhCandidatoTransferencia && Unir)
            Unir = false;
        return false;
    }

    /// <summary>A opção que representa o modo atual na lista, se a linha está num modo.</summary>
    private CategoriaDaLista? OpcaoDoModo
    {
        get
        {
            // Card payment takes precedence over transfer. The instance inside Opcoes is returned
            // when present, so the picker can match its own item by reference, and the static
            // option is the fallback.
            if (EhPagamentoDeFatura)
                return Opcoes.FirstOrDefault(o => o.Id == OpcaoPagamentoDeFatura.Id) ?? OpcaoPagamentoDeFatura;
            if (!EhModoTransferencia)
                return null;
            // A null here, with no pseudo-option in Opcoes, falls back to the static
            // OpcaoTransferencia.
            var conta = Opcoes.FirstOrDefault(o => o.Id == OpcaoTransferencia.Id);
            return conta ?? OpcaoTransferencia;
        }
    }
    private string? OrigemDoModo
    {
        get
        {
            if (OpcaoDoModo is null)
                return null;
            // The text depends on whether the active mode came from the user or from the engine's
            // reading.
            var pelaPessoa = EhPagamentoDeFatura ? FaturaPeloUsuario : TransferenciaPeloUsuario;
            return pelaPessoa
                ? "escolhida por você; não é categoria: ao importar, a linha vira a transferência para o destino abaixo"
                : "sugestão do BRABELIX — confirme o destino abaixo, ou escolha uma categoria se não for";
        }
    }

    // ---- O pagamento de fatura do cartão -------------------------------------------------

    public bool EhPagamentoDeFatura { get; private set; }

    public string? InstituicaoDaFatura { get; private set; }

    public IReadOnlyList<ContaDoApp> CartoesPossiveis { get; private set; } = [];

    /// <summary>O cartão que recebe o pagamento.</summary>
    public ContaDoApp? CartaoQueRecebe
    {
        get => _cartaoQueRecebe;
        set
        {
            if (value is null || Equals(_cartaoQueRecebe, value)) return;
            _cartaoQueRecebe = value;
            CartaoPeloUsuario = true;
            NotificarFatura();
        }
    }
    private ContaDoApp? _cartaoQueRecebe;

    internal bool CartaoPeloUsuario { get; private set; }

    /// <summary>
    /// The Id &gt; 0 test excludes the "no card" entry (Id 0), so a loose payment is never shown as
    /// a suggestion.
    /// </summary>
    public bool CartaoSugerido => !CartaoPeloUsuario && CartaoQueRecebe is { Id: > 0 };

    public bool PodeCriarCartao { get; private set; }

    public string RotuloCriarCartao =>
        string.IsNullOrEmpty(InstituicaoDaFatura) ? "Criar o cartão" : "Criar o cartão " + InstituicaoDaFatura;

    public IRelayCommand? CriarCartaoCommand { get; internal set; }

    public string? VozDoCartao
    {
        get => _vozDoCartao;
        internal set
        {
            if (SetProperty(ref _vozDoCartao, value))
                OnPropertyChanged(nameof(TemVozDoCartao));
        }
    }
    private string? _vozDoCartao;

    public bool TemVozDoCartao => !string.IsNullOrEmpty(VozDoCartao);

    /// <summary>
    /// A joined candidate wins over the card box: the row then joins the opposite entry instead of
    /// paying a card.
    /// </summary>
    public bool MostraCartaoDaFatura => EhImportavel && EhPagamentoDeFatura && !EhCandidatoTransferencia;

    /// <summary>
    /// More than one entry is needed for the card list to be worth showing.
    /// </summary>
    public bool TemCartoesPossiveis => CartoesPossiveis.Count > 1;

    /// <summary>
    /// VaiPagarFatura and VaiFicarSolta are complementary for an included row whose card box shows.
    /// For example, SemCartao (Id 0) makes the row loose, and a real card makes it a payment.
    /// </summary>
    public bool VaiPagarFatura => MostraCartaoDaFatura && Incluir && CartaoQueRecebe is { Id: > 0 };

    /// <summary>
    /// A null card also counts as loose.
    /// </summary>
    public bool VaiFicarSolta => MostraCartaoDaFatura && Incluir && CartaoQueRecebe is not { Id: > 0 };

    public string VozDoPagamentoDeFatura
    {
        get
        {
            // Hidden card box means no text, so DicaDaFatura drops it.
            if (!MostraCartaoDaFatura)
                return "";
            const string solta = "Sem cartão, a linha entra como pagamento de fatura solto, sem categoria, e «Unir os pagamentos de fatura soltos», na tela do cartão (Lançamentos › Cartão de crédito), a liga a ele depois.";
            var cartao = CartaoQueRecebe;
            // With no card, the advice depends on what can be done. First the institution is asked
            // for, then a card can be created, otherwise the user is asked to pick one. The text
            // about uniting loose payments later follows in every case.
            if (cartao is null || cartao.Id <= 0)
            {
                if (PerguntaAInstituicao)
                    return "A descrição não diz de qual instituição é o cartão: escolha o cartão que recebe, ou a instituição para criar o cartão. " + solta;
                if (PodeCriarCartao)
                    return "Nenhum cartão " + InstituicaoDaFatura + " desta pessoa está no BRABELIX: crie o cartão aqui, com o dia de fechamento e o de vencimento da fatura. " + solta;
                return "Escolha o cartão que recebe. " + solta;
            }
            // The confirmation prefix appears only while the card is the engine's proposal and not
            // the user's pick.
            return (CartaoSugerido ? $"Sugestão do BRABELIX — confirme: «{cartao.Nome}» é o cartão {InstituicaoDaFatura} desta pessoa. " : "")
                   + "Ao importar, a linha vira a transferência para «" + cartao.Nome
                   + "», sem categoria; quando a fatura desse cartão entrar, o pagamento recebido nela fica ligado a esta linha e não conta duas vezes.";
        }
    }

    /// <summary>
    /// Only Item3 is read in this class, as the institution's display name.
    /// </summary>
    internal (long?, string, string)? InstituicaoDoCartao { get; private set; }

    /// <summary>
    /// Built from the shared institution table once per row.
    /// </summary>
    public IReadOnlyList<string> InstituicoesParaCartao { get; } =
        ConciliacaoDoOpenFinance.InstituicoesDeCartao.Select(i => i.Item1).ToList();

    public string? InstituicaoEscolhidaParaCartao
    {
        get => _instEscolhida;
        set => SetProperty(ref _instEscolhida, value);
    }
    private string? _instEscolhida;

    /// <summary>
    /// Creation is possible, but no institution came from the description, so the user has to name
    /// one.
    /// </summary>
    public bool PerguntaAInstituicao => PodeCriarCartao && !InstituicaoDoCartao.HasValue;

    public string DiaDoFechamentoDoCartao
    {
        get => _diaFechamento;
        set => SetProperty(ref _diaFechamento, value ?? "");
    }
    private string _diaFechamento = "";

    public string DiaDoVencimentoDoCartao
    {
        get => _diaVencimento;
        set => SetProperty(ref _diaVencimento, value ?? "");
    }
    private string _diaVencimento = "";

    /// <summary>
    /// Parses with the invariant culture and proposes the payment's day of the month as the due-day
    /// example. If parsing fails, the fixed example is used.
    /// </summary>
    public string DicaDoVencimento =>
        DateTime.TryParse(Item.Transacao.DataIso, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.None, out var d)
            ? $"ex.: {d.Day} (o pagamento saiu no dia {d.Day})"
            : "ex.: 15";

    /// <summary>Marca a linha como pagamento de fatura; guarda o cartão que a pessoa já escolheu.</summary>
    internal void MarcarPagamentoDeFatura((long?, string, string)? instituicao, IReadOnlyList<ContaDoApp> cartoes,
                                          ContaDoApp? obvio, bool podeCriar)
    {
        // Only a card the user chose survives re-marking; the engine's pick is recomputed.
        var antes = CartaoPeloUsuario ? _cartaoQueRecebe : null;
        // Once the user chose card payment, the reading is not overwritten here. Otherwise
        // "fatura" replaces an earlier "transferencia" reading.
        if (!FaturaPeloUsuario)
            Reconhecida = "fatura";
        InstituicaoDoCartao = instituicao;
        EhPagamentoDeFatura = true;
        InstituicaoDaFatura = instituicao?.Item3;
        CartoesPossiveis = cartoes;
        PodeCriarCartao = podeCriar;
        // The earlier choice is kept only if a card with the same Id is still in the new list.
        _cartaoQueRecebe = antes is null ? null : cartoes.FirstOrDefault(x => x.Id == antes.Id);
        CartaoPeloUsuario = _cartaoQueRecebe is not null;
        // Otherwise the proposed card is used, then the Id 0 entry, and null if neither exists.
        if (_cartaoQueRecebe is null)
            _cartaoQueRecebe = obvio ?? cartoes.FirstOrDefault(x => x.Id == 0);
        // A card payment carries no category: an engine or rule category is dropped, a user
        // category stays.
        if (Item.CategoriaId.HasValue && !CategoriaPeloUsuario)
        {
            _item.CategoriaId = null;
            _origemDaCategoria = null;
        }
        NotificarFatura();
        NotificarCategoria();
    }

    internal void LimparPagamentoDeFatura()
    {
        // Does nothing on a row that is not a card payment.
        if (!EhPagamentoDeFatura)
            return;
        EhPagamentoDeFatura = false;
        CartoesPossiveis = [];
        _cartaoQueRecebe = null;
        CartaoPeloUsuario = false;
        PodeCriarCartao = false;
        NotificarFatura();
        NotificarCategoria();
    }

    private void NotificarFatura()
    {
        foreach (var p in new[] { nameof(EhPagamentoDeFatura), nameof(InstituicaoDaFatura), nameof(CartoesPossiveis),
                                  nameof(CartaoQueRecebe), nameof(CartaoSugerido), nameof(PodeCriarCartao), nameof(RotuloCriarCartao),
                                  nameof(MostraCartaoDaFatura), nameof(TemCartoesPossiveis), nameof(VaiPagarFatura), nameof(VaiFicarSolta),
                                  nameof(VozDoPagamentoDeFatura), nameof(PerguntaAInstituicao) })
            OnPropertyChanged(p);
    }

    // ---- A pergunta «é mesmo uma despesa?» -----------------------------------------------

    public bool ParecePagamentoOuTransferencia =>
        Reconhecida != null || EhPagamentoDeFatura || EhDaMesmaPessoa || PeloNomeDoTitular || EhCandidatoTransferencia;

    /// <summary>
    /// Three states: null means unanswered, true means confirmed as a real expense or income, false
    /// means denied.
    /// </summary>
    public bool? EhMesmoDespesa { get; private set; }

    /// <summary>A categoria escolhida numa linha lida como pagamento ou transferência só vira regra com a confirmação.</summary>
    public bool RegraEmSuspenso =>
        CategoriaPeloUsuario && Item.CategoriaId.HasValue && ParecePagamentoOuTransferencia && EhMesmoDespesa != true;

    public bool PerguntaSeEDespesa => RegraEmSuspenso;

    /// <summary>
    /// The sign of the amount picks the wording: negative values ask about an expense, zero and
    /// positive about income.
    /// </summary>
    public string PerguntaDaDespesa => Item.Transacao.Valor < 0 ? "É mesmo uma despesa?" : "É mesmo uma receita?";

    /// <summary>
    /// Any reading other than "fatura", including none, uses the transfer wording.
    /// </summary>
    public string ExplicacaoDaPergunta =>
        (Reconhecida == "fatura"
            ? "O BRABELIX leu esta linha como pagamento de fatura"
            : "O BRABELIX leu esta linha como transferência entre as suas contas")
        + ": a categoria escolhida entra só nesta linha e não vira regra. Confirme para a regra valer nas próximas importações.";

    /// <summary>
    /// Mirrors LembrarCategoria but also needs a stored category, so choosing Id 0 teaches nothing.
    /// </summary>
    public bool EnsinaRegra => CategoriaPeloUsuario && Item.CategoriaId.HasValue && !RegraEmSuspenso;

    /// <summary>
    /// Created lazily and reused. Confirming releases the pending rule: RegraEmSuspenso needs
    /// EhMesmoDespesa != true, so LembrarCategoria turns true.
    /// </summary>
    public RelayCommand ConfirmarDespesaCommand => _cmdSimDespesa ??= new RelayCommand(() =>
    {
        EhMesmoDespesa = true;
        _origemDaCategoria = "escolhida por você — vira regra ao importar";
        NotificarPergunta();
        CategoriaEscolhida?.Invoke(this);
    });
    private RelayCommand? _cmdSimDespesa;

    /// <summary>O «não»: a categoria sai e a linha volta à leitura do motor.</summary>
    public RelayCommand NegarDespesaCommand => _cmdNaoDespesa ??= new RelayCommand(() =>
    {
        // The "no" erases the category and hands the row back to the engine's reading.
        EhMesmoDespesa = false;
        _item.CategoriaId = null;
        CategoriaPeloUsuario = false;
        _origemDaCategoria = null;
        // The engine's reading is restored in order of preference: card payment is requested
        // again, a candidate is rejoined, or a transfer is requested again. A row with no reading
        // only loses its category.
        if (Reconhecida == "fatura")
        {
            NaoEhFaturaPeloUsuario = false;
            PediuPagamentoDeFatura?.Invoke(this);
        }
        else if (EhCandidatoTransferencia)
            Unir = true;
        else if (Reconhecida == "transferencia")
        {
            SaiuDaTransferenciaPeloUsuario = false;
            PediuTransferencia?.Invoke(this);
        }
        NotificarCategoria();
        NotificarPergunta();
    });
    private RelayCommand? _cmdNaoDespesa;

    private void AoEscolherDeNovo()
    {
        // Only a "no" is reset. A "yes" survives a new choice, so a confirmed row keeps its rule.
        if (EhMesmoDespesa == false)
            EhMesmoDespesa = null;
    }

    internal void ReconhecerComoTransferencia()
    {
        // The first reading wins, and nothing is recorded when the user chose transfer, since the
        // question's wording should reflect the engine's reading.
        if (!TransferenciaPeloUsuario && Reconhecida == null)
            Reconhecida = "transferencia";
    }

    private void NotificarPergunta()
    {
        foreach (var p in new[] { nameof(ParecePagamentoOuTransferencia), nameof(EhMesmoDespesa), nameof(RegraEmSuspenso),
                                  nameof(PerguntaSeEDespesa), nameof(PerguntaDaDespesa), nameof(ExplicacaoDaPergunta), nameof(EnsinaRegra),
                                  nameof(OrigemDaCategoria), nameof(TemOrigemDaCategoria), nameof(EhModoTransferencia) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Dispatcher for the mode and question texts. Any mode change re-raises Categoria, since the
    /// getter then returns a pseudo-option or the stored category.
    /// </summary>
    private void AoMudarAlgoDaPergunta(string? propriedade)
    {
        if (propriedade is nameof(EhPagamentoDeFatura) or nameof(EhDaMesmaPessoa) or nameof(EhCandidatoTransferencia) or nameof(Unir))
        {
            OnPropertyChanged(nameof(Categoria));
            OnPropertyChanged(nameof(OrigemDaCategoria));
            OnPropertyChanged(nameof(TemOrigemDaCategoria));
            NotificarPergunta();
        }
        else if (propriedade is nameof(PeloNomeDoTitular) or nameof(CategoriaPeloUsuario))
            NotificarPergunta();
        // Inclusion and the candidate change whether the card box shows and which card outcome
        // applies.
        if (propriedade is nameof(Incluir) or nameof(EhCandidatoTransferencia))
        {
            foreach (var p in new[] { nameof(MostraCartaoDaFatura), nameof(VaiPagarFatura), nameof(VaiFicarSolta), nameof(VozDoPagamentoDeFatura) })
                OnPropertyChanged(p);
        }
    }

    /// <summary>A conta do lançamento do outro lado.</summary>
    public string ContaDaPerna { get; private set; } = "";

    /// <summary>
    /// An empty account name gives "unir"; a name such as «Conta X» gives "unir a «Conta X»".
    /// </summary>
    public string? RotuloDoUnir => string.IsNullOrWhiteSpace(ContaDaPerna) ? "unir" : $"unir a «{ContaDaPerna}»";
    /// <summary>
    /// Blank parts are dropped, so with neither a label nor a warning the result is "".
    /// </summary>
    public string? DicaDaTransferencia =>
        string.Join('\n', new[] { RotuloMesmaPessoa, AvisoDoOutroLado }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string? DicaDaFatura =>
        string.Join('\n', new[] { VozDoPagamentoDeFatura, VozDoCartao }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string? DicaDaAplicacao =>
        string.Join('\n', new[] { AplicacaoEscolhida is { Id: not 0 } ? AplicacaoEscolhida.Rotulo : null, VozDaAplicacao }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>A dica da pergunta de despesa.</summary>
    public string? DicaDaPergunta => ExplicacaoDaPergunta;


    /// <summary>
    /// Cache pair: the destination list it was built from, and the list built from it with the
    /// new-account option appended.
    /// </summary>
    private IReadOnlyList<ContaDoApp>? _destinosDaLista, _destinosNaLista;

    /// <summary>
    /// Lista = destinos possíveis + «Outra conta, nova»; refeita só quando os destinos mudam.
    /// </summary>
    public IReadOnlyList<ContaDoApp> DestinosNaLista
    {
        get
        {
            // The list is rebuilt only when DestinosPossiveis is replaced by another instance.
            // Otherwise the same list object is returned, so the picker keeps its items and
            // selection.
            if (_destinosNaLista is null || !ReferenceEquals(_destinosDaLista, DestinosPossiveis))
            {
                _destinosDaLista = DestinosPossiveis;
                _destinosNaLista = DestinosPossiveis.Append(OutraContaNova).ToList();
            }
            return _destinosNaLista;
        }
    }

    /// <summary>True quando a escolha da lista é «Outra conta, nova»: o destino vira campo de nome.</summary>
    public bool PedeContaNova => _pedeContaNova || !string.IsNullOrWhiteSpace(NovaContaNome);
    private bool _pedeContaNova;

    /// <summary>O item escolhido na lista: a conta do destino, ou a opção «outra conta, nova».</summary>
    public ContaDoApp? DestinoNaLista
    {
        // While a new account is being asked for, the picker shows the new-account option instead
        // of TransferirPara.
        get => PedeContaNova ? OutraContaNova : TransferirPara;
        set
        {
            if (value is null) return;
            // Choosing the new-account option clears the list destination; the typed name, if any,
            // is kept.
            if (value.Id == OutraContaNova.Id) { _pedeContaNova = true; if (TransferirPara is not null) TransferirPara = null; }
            else { _pedeContaNova = false; TransferirPara = value; }   // TransferirPara já limpa o nome
            OnPropertyChanged(nameof(DestinoNaLista));
            OnPropertyChanged(nameof(PedeContaNova));
        }
    }

    // ---- Para quem ----------
    internal Func<CategoriaDaLista, bool>? CategoriaPedeParaQuem { get; set; }

    /// <summary>A opção que manda dividir o lançamento entre várias pessoas.</summary>
    public static readonly ExtratoViewModel.ParaQuemOpcao DividirEntre = new((long?)-1, "Dividir entre…");

    public IReadOnlyList<ExtratoViewModel.ParaQuemOpcao> ParaQuemOpcoes { get; internal set; } = [];

    public ObservableCollection<ParteDaPessoa> PartesDaDivisao { get; } = new();

    public ExtratoViewModel.ParaQuemOpcao ParaQuem
    {
        // With no choice yet, the first option is shown, and that is null when the option list is
        // empty.
        get => _paraQuem ?? ParaQuemOpcoes.FirstOrDefault()!;
        set
        {
            // Null and the same option again are ignored.
            if (value is null || Equals(_paraQuem, value)) return;
            _paraQuem = value;
            // A divisão nasce com as pessoas da lista.
            if (Dividindo && PartesDaDivisao.Count == 0)
                foreach (var o in ParaQuemOpcoes.Where(o => o.Id is > 0))
                    PartesDaDivisao.Add(new(this, o.Id!.Value, o.Rotulo));
            // ParaQuemId changes with the option and also with splitting, which hides it.
            OnPropertyChanged(nameof(ParaQuem));
            OnPropertyChanged(nameof(ParaQuemId));
            NotificarDivisao();
        }
    }
    private ExtratoViewModel.ParaQuemOpcao? _paraQuem;

    /// <summary>O valor do lançamento está sendo dividido entre pessoas.</summary>
    public bool Dividindo => _paraQuem is { Id: -1 };

    /// <summary>Mostra a lista de partes.</summary>
    public bool MostraDivisao => MostraParaQuem && Dividindo;

    /// <summary>As partes marcadas, na ordem da lista.</summary>
    internal IReadOnlyList<ParteDaPessoa> Marcadas => PartesDaDivisao.Where(p => p.Marcada).ToList();

    /// <summary>A conta das partes marcadas contra o valor do lançamento.</summary>
    internal ContaDasPartes ContaDaDivisao() => ContaDasPartes.De(Item.Transacao.Valor, Marcadas.Select(p => p.Valor));

    /// <summary>Fecha: há partes e a soma coincide com o valor do lançamento.</summary>
    public bool DivisaoFecha => Marcadas.Count >= 2 && ContaDaDivisao().Fecha;

    /// <summary>O recado da divisão: quanto falta para fechar (ou que ninguém foi marcado ainda).</summary>
    public string DivisaoTxt
    {
        get
        {
            if (!Dividindo) return "";
            var cr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            var dv = ContaDaDivisao();
            if (Marcadas.Count < 2) return $"Marque duas pessoas ou mais; o valor da linha ({dv.Total.ToString("N2", cr)}) se divide em partes iguais, que você pode mudar.";
            if (dv.Fecha) return $"As partes fecham o valor da linha ({dv.Total.ToString("N2", cr)}).";
            return dv.Falta > 0
                ? $"Falta distribuir {dv.Falta.ToString("N2", cr)} do valor da linha ({dv.Total.ToString("N2", cr)})."
                : $"As partes passaram do valor da linha ({dv.Total.ToString("N2", cr)}) em {dv.Passou.ToString("N2", cr)}.";
        }
    }

    /// <summary>Reparte o valor em partes iguais entre as marcadas (o resto do arredondamento fica na primeira) e zera as desmarcadas.</summary>
    internal void Redistribuir()
    {
        // Works on the absolute amount, so a debit and a credit split the same way.
        var marcadas = Marcadas;
        var total = Math.Abs(_item.Transacao.Valor);
        if (marcadas.Count > 0)
        {
            // Each share is rounded down to the cent, and the first marked part absorbs the
            // remainder. For example, 100,00 among three gives 33,33 each, then 100,00 − 66,66 =
            // 33,34 for the first.
            var padrao = Math.Floor(total * 100m / marcadas.Count) / 100m;
            var resto = total - (padrao * (marcadas.Count - 1));
            for (var i = 0; i < marcadas.Count; i++)
                marcadas[i].PorValor((i == 0 ? resto : padrao).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")));
        }
        // Unmarked parts are blanked, so only the marked ones count in ContaDaDivisao.
        foreach (var p in PartesDaDivisao.Where(x => !x.Marcada)) p.PorValor("");
        NotificarDivisao();
    }

    internal void NotificarDivisao()
    {
        foreach (var p in new[] { nameof(Dividindo), nameof(MostraDivisao), nameof(DivisaoTxt), nameof(DivisaoFecha) })
            OnPropertyChanged(p);
    }

    /// <summary>Propõe a pessoa do lançamento.</summary>
    internal void SugerirParaQuem(ExtratoViewModel.ParaQuemOpcao opcao)
    {
        // Sets the person without the split seeding or division notifications that the ParaQuem
        // setter runs.
        _paraQuem = opcao;
        OnPropertyChanged(nameof(ParaQuem));
        OnPropertyChanged(nameof(ParaQuemId));
    }

    /// <summary>
    /// Null while the box is hidden or splitting, since a split has no single person.
    /// </summary>
    public long? ParaQuemId => MostraParaQuem && !Dividindo ? _paraQuem?.Id : null;

    public bool MostraParaQuem
    {
        get
        {
            // A real category is needed: Id 0 and the negative pseudo-options never ask who the
            // entry is for.
            if (!EhImportavel) return false;
            var c = Categoria;
            if (c is null || c.Id <= 0) return false;
            // With no predicate supplied the box never shows. It also yields to transfer, card
            // payment, a candidate and the investment box.
            return (CategoriaPedeParaQuem?.Invoke(c) ?? false)
                   && !EhModoTransferencia && !EhPagamentoDeFatura && !EhCandidatoTransferencia
                   && !MostraAplicacao;
        }
    }

    /// <summary>O tipo de provento, pelo código da categoria escolhida.</summary>
    public string? TipoDeProvento
    {
        get
        {
            // Three category codes map to a proceeds type; any other code, or no category, gives
            // null.
            return Categoria?.Codigo switch
            {
                "V2-15-02-01" => "dividendo",
                "V2-15-02-02" => "jcp",
                "V2-15-02-04" => "rendimento",
                _ => null,
            };
        }
    }

    public IReadOnlyList<OpcaoDeAtivo> OpcoesDeAtivo { get; internal set; } = [];

    /// <summary>O ativo do provento.</summary>
    public OpcaoDeAtivo? AtivoDoProvento
    {
        // With nothing chosen, the first asset option is used, or null if there are none.
        get => _ativo ?? OpcoesDeAtivo.FirstOrDefault();
        set
        {
            if (value is null || Equals(_ativo, value)) return;
            _ativo = value;
            OnPropertyChanged(nameof(AtivoDoProvento));
            OnPropertyChanged(nameof(VaiRegistrarProvento));
        }
    }
    private OpcaoDeAtivo? _ativo;

    /// <summary>Propõe o ativo do provento.</summary>
    internal void SugerirAtivo(OpcaoDeAtivo opcao)
    {
        // Notifies OpcoesDeAtivo too, since the caller may have replaced the options just before.
        _ativo = opcao;
        foreach (var p in new[] { nameof(OpcoesDeAtivo), nameof(AtivoDoProvento), nameof(MostraAtivo),
                                   nameof(VaiRegistrarProvento), nameof(TemDestino), nameof(ColunasDaCategoria) })
            OnPropertyChanged(p);
    }

    /// <summary>A pergunta do ativo aparece para um provento recebido, fora de transferência e de fatura.</summary>
    public bool MostraAtivo =>
        EhImportavel && Item.Transacao.Valor > 0m && TipoDeProvento != null
        && OpcoesDeAtivo.Count > 0 && !EhModoTransferencia && !EhCandidatoTransferencia
        && !EhPagamentoDeFatura;

    /// <summary>O provento só é registrado com a linha incluída e um ativo escolhido.</summary>
    public bool VaiRegistrarProvento
    {
        get
        {
            // An asset with Id 0 means "no asset", so nothing is registered.
            if (!Incluir || !MostraAtivo) return false;
            var a = AtivoDoProvento;
            return a is { Id: not 0 };
        }
    }

    private void AoMudarAlgoDoProventoOuDestino(string? propriedade)
    {
        // Dispatcher for proceeds, person, destination and hint texts. The first two groups also
        // accept "" and null, so Renotificar refreshes them. The later groups form an else-if
        // chain, where each name takes only the first branch it matches.
        if (propriedade is nameof(Categoria) or nameof(EhPagamentoDeFatura) or nameof(EhDaMesmaPessoa) or nameof(EhCandidatoTransferencia)
                        or nameof(Incluir) or nameof(Unir) or "" or null)
        {
            OnPropertyChanged(nameof(TipoDeProvento));
            OnPropertyChanged(nameof(MostraAtivo));
            OnPropertyChanged(nameof(VaiRegistrarProvento));
        }
        // MostraAplicacao is listed because the investment box hides the person box.
        if (propriedade is nameof(Categoria) or nameof(EhPagamentoDeFatura) or nameof(EhDaMesmaPessoa) or nameof(MostraAplicacao)
                        or nameof(EhCandidatoTransferencia) or nameof(Unir) or "" or null)
        {
            OnPropertyChanged(nameof(MostraParaQuem));
            OnPropertyChanged(nameof(ParaQuemId));
            OnPropertyChanged(nameof(MostraDivisao));
        }
        // These four feed DicaDoSeletor; the category also changes which destination boxes show.
        if (propriedade is nameof(Categoria) or nameof(OrigemDaCategoria) or nameof(DicaDaCategoria) or nameof(FiltroDeCategoriaTxt))
        {
            OnPropertyChanged(nameof(DicaDoSeletor));
            OnPropertyChanged(nameof(TemDestino));
            OnPropertyChanged(nameof(ColunasDaCategoria));
        }
        else if (propriedade is nameof(TransferirPara) or nameof(NovaContaNome))
        {
            OnPropertyChanged(nameof(DestinoNaLista));
            OnPropertyChanged(nameof(PedeContaNova));
        }
        else if (propriedade is nameof(RotuloMesmaPessoa) or nameof(DestinosPossiveis))
        {
            OnPropertyChanged(nameof(DestinosNaLista));
            OnPropertyChanged(nameof(DicaDaTransferencia));
            OnPropertyChanged(nameof(DestinoNaLista));
            OnPropertyChanged(nameof(TemDestino));
            OnPropertyChanged(nameof(ColunasDaCategoria));
        }
        else if (propriedade is nameof(VozDoPagamentoDeFatura) or nameof(VozDoCartao))
            OnPropertyChanged(nameof(DicaDaFatura));
        else if (propriedade is nameof(VozDaAplicacao) or nameof(AplicacaoEscolhida))
            OnPropertyChanged(nameof(DicaDaAplicacao));
        else if (propriedade is nameof(EhDaMesmaPessoa) or nameof(MostraAplicacao) or nameof(MostraCartaoDaFatura)
              or nameof(EhCandidatoTransferencia) or nameof(Incluir))
        {
            OnPropertyChanged(nameof(TemDestino));
            OnPropertyChanged(nameof(ColunasDaCategoria));
            OnPropertyChanged(nameof(RotuloDoUnir));
        }
        else if (propriedade == nameof(ExplicacaoDaPergunta))
            OnPropertyChanged(nameof(DicaDaPergunta));
        else if (propriedade is "" or null)
        {
            // A blanket refresh ("" or null) re-raises every composed hint and layout value.
            foreach (var p in new[] { nameof(DicaDoSeletor), nameof(TemDestino), nameof(ColunasDaCategoria), nameof(RotuloDoUnir),
                                      nameof(DicaDaTransferencia), nameof(DicaDaFatura), nameof(DicaDaAplicacao) })
                OnPropertyChanged(p);
        }
    }

    /// <summary>A linha tem alguma caixa de destino ao lado da categoria.</summary>
    public bool TemDestino => EhImportavel && (EhCandidatoTransferencia || EhDaMesmaPessoa || MostraCartaoDaFatura
        || MostraAplicacao || MostraParaQuem || MostraAtivo);
    /// <summary>
    /// For example, a plain categorised row with no box gives 2, so the picker spans both columns.
    /// </summary>
    public int ColunasDaCategoria => TemDestino ? 1 : 2;   // sem caixa de destino, a categoria ocupa as 2 colunas

    /// <summary>Um aviso sobre a conta do outro lado.</summary>
    public string? AvisoDoOutroLado { get; internal set; }

    /// <summary>A dica do seletor de categoria: o rótulo, a origem e o recado do filtro.</summary>
    public string? DicaDoSeletor
    {
        get
        {
            // Blank parts are skipped; a row with no category, origin or filter text yields "".
            var partes = new[] { DicaDaCategoria, OrigemDaCategoria, FiltroDeCategoriaTxt };
            return string.Join('\n', partes.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }

    // ---- O dividendo de empresa ----------------------------------------------------------

    internal bool DividendoDisponivel { get; set; }
    internal bool JcpDisponivel { get; set; }
    internal Func<bool>? ContaDoExterior { get; set; }

    public string? TipoDaDistribuicao
    {
        get
        {
            // The type comes from the category's Tratamento and Codigo. A "jcp" type is suppressed
            // while JcpDisponivel is false.
            var tipo = DividendoDoLancamento.TipoDaCategoria(Categoria?.Tratamento, Categoria?.Codigo);
            if (tipo is null || (tipo == "jcp" && !JcpDisponivel))
                return null;
            return tipo;
        }
    }

    public IReadOnlyList<DividendoDoLancamento.EmpresaOpcao> OpcoesDeEmpresa { get; internal set; } = [];

    public DividendoDoLancamento.EmpresaOpcao? EmpresaDoDividendo
    {
        get => _empresa;
        set
        {
            if (value is null || Equals(_empresa, value)) return;
            _empresa = value;
            OnPropertyChanged(nameof(EmpresaDoDividendo));
            NotificarEmpresa();
        }
    }
    private DividendoDoLancamento.EmpresaOpcao? _empresa;

    /// <summary>
    /// Only a real company (Id &gt; 0) gives an id; the options for none and for registering a new
    /// one give null.
    /// </summary>
    public long? EmpresaId => _empresa is { Id: > 0 } e ? e.Id : null;

    public bool PedeEmpresaNova => MostraEmpresa && _empresa is { EhCadastrar: true };

    /// <summary>
    /// Sets the company without the equality check the setter makes, and still refreshes the
    /// dependent flags.
    /// </summary>
    internal void PorEmpresa(DividendoDoLancamento.EmpresaOpcao e)
    {
        _empresa = e;
        OnPropertyChanged(nameof(EmpresaDoDividendo));
        NotificarEmpresa();
    }

    public string CompetenciaDoDividendo
    {
        get => _competencia;
        set => SetProperty(ref _competencia, value ?? "");
    }
    private string _competencia = "";

    public string NomeDaEmpresaNova
    {
        get => _nomeDaEmpresaNova;
        set => SetProperty(ref _nomeDaEmpresaNova, value ?? "");
    }
    private string _nomeDaEmpresaNova = "";

    public IReadOnlyList<DividendoPjViewModel.SetorOpcao> SetoresDaEmpresa => DividendoDoLancamento.Setores;

    public DividendoPjViewModel.SetorOpcao SetorDaEmpresaNova
    {
        // The first sector is the default, fetched lazily on first read.
        get => _setor ??= SetoresDaEmpresa[0];
        set
        {
            if (value is not null)
                SetProperty(ref _setor, value);
        }
    }
    private DividendoPjViewModel.SetorOpcao? _setor;

    public IRelayCommand? CriarEmpresaCommand { get; internal set; }

    public string? VozDaEmpresa
    {
        get => _vozDaEmpresa;
        internal set
        {
            if (SetProperty(ref _vozDaEmpresa, value))
                OnPropertyChanged(nameof(TemVozDaEmpresa));
        }
    }
    private string? _vozDaEmpresa;

    public bool TemVozDaEmpresa => !string.IsNullOrWhiteSpace(VozDaEmpresa);

    /// <summary>A caixa da empresa aparece para uma distribuição recebida que não vai para um ativo nem é do exterior.</summary>
    public bool MostraEmpresa
    {
        get
        {
            // The company box needs a positive amount and a distribution category outside every
            // transfer or card mode.
            if (!DividendoDisponivel || !EhImportavel || Item.Transacao.Valor <= 0m || TipoDaDistribuicao is null
                || EhModoTransferencia || EhCandidatoTransferencia || EhPagamentoDeFatura)
                return false;
            // An asset chosen for the proceeds takes precedence over the company box.
            if (MostraAtivo && AtivoDoProvento is { Id: not 0 })
                return false;
            // A missing predicate counts as a domestic account. Since MostraAplicacaoDoExterior
            // needs the same call to return true, the two boxes do not show together for a given
            // answer.
            return ContaDoExterior?.Invoke() != true;
        }
    }

    /// <summary>
    /// The company link leaves only with the row included.
    /// </summary>
    public bool VaiLigarDividendo => Incluir && MostraEmpresa;

    internal void NotificarEmpresa()
    {
        foreach (var p in new[] { nameof(MostraEmpresa), nameof(PedeEmpresaNova), nameof(VaiLigarDividendo), nameof(EmpresaId), nameof(TipoDaDistribuicao) })
            OnPropertyChanged(p);
    }

    // ---- O dividendo do exterior ---------------------------------------------------------

    internal bool ExteriorDisponivel { get; set; }

    public IReadOnlyList<DividendoDoExterior.AplicacaoOpcao> OpcoesDeAplicacaoDoExterior { get; internal set; } = [];

    public DividendoDoExterior.AplicacaoOpcao? AplicacaoDoExterior
    {
        get => _aplicacaoDoExterior;
        set
        {
            if (value is null || Equals(_aplicacaoDoExterior, value)) return;
            _aplicacaoDoExterior = value;
            OnPropertyChanged(nameof(AplicacaoDoExterior));
            NotificarDoExterior();
        }
    }
    private DividendoDoExterior.AplicacaoOpcao? _aplicacaoDoExterior;

    /// <summary>
    /// Only an existing foreign investment (Id &gt; 0) gives an id.
    /// </summary>
    public long? AplicacaoDoExteriorId => _aplicacaoDoExterior is { Id: > 0 } a ? a.Id : null;

    internal void PorAplicacaoDoExterior(DividendoDoExterior.AplicacaoOpcao a)
    {
        _aplicacaoDoExterior = a;
        OnPropertyChanged(nameof(AplicacaoDoExterior));
        NotificarDoExterior();
    }

    public bool PedeAplicacaoNovaDoExterior => MostraAplicacaoDoExterior && _aplicacaoDoExterior is { EhCadastrar: true };

    public string NomeDaAplicacaoDoExterior
    {
        get => _nomeDaAplicacaoDoExterior;
        set => SetProperty(ref _nomeDaAplicacaoDoExterior, value ?? "");
    }
    private string _nomeDaAplicacaoDoExterior = "";

    public IReadOnlyList<DividendoDoExterior.TipoDoExterior> TiposDaAplicacaoDoExterior => DividendoDoExterior.TiposDoExterior;

    public DividendoDoExterior.TipoDoExterior? TipoDaAplicacaoDoExterior
    {
        get => _tipoDaAplicacaoDoExterior;
        set
        {
            if (value is null || Equals(_tipoDaAplicacaoDoExterior, value)) return;
            _tipoDaAplicacaoDoExterior = value;
            OnPropertyChanged(nameof(TipoDaAplicacaoDoExterior));
        }
    }
    private DividendoDoExterior.TipoDoExterior? _tipoDaAplicacaoDoExterior;

    public IReadOnlyList<DividendoDoExterior.PaisOpcao> PaisesDaAplicacaoDoExterior => DividendoDoExterior.PaisesDoExterior;

    public DividendoDoExterior.PaisOpcao? PaisDaAplicacaoDoExterior
    {
        get => _paisDaAplicacaoDoExterior;
        set
        {
            if (value is null || Equals(_paisDaAplicacaoDoExterior, value)) return;
            _paisDaAplicacaoDoExterior = value;
            OnPropertyChanged(nameof(PaisDaAplicacaoDoExterior));
        }
    }
    private DividendoDoExterior.PaisOpcao? _paisDaAplicacaoDoExterior;

    internal void SugerirPaisDoExterior(DividendoDoExterior.PaisOpcao p)
    {
        _paisDaAplicacaoDoExterior = p;
        OnPropertyChanged(nameof(PaisDaAplicacaoDoExterior));
    }

    /// <summary>
    /// The name goes through its setter and notifies. The type field is cleared directly, so its
    /// notification is raised by hand.
    /// </summary>
    internal void LimparAplicacaoNovaDoExterior()
    {
        NomeDaAplicacaoDoExterior = "";
        _tipoDaAplicacaoDoExterior = null;
        OnPropertyChanged(nameof(TipoDaAplicacaoDoExterior));
    }

    public string RetidoNoExterior
    {
        get => _retidoNoExterior;
        set => SetProperty(ref _retidoNoExterior, value ?? "");
    }
    private string _retidoNoExterior = "";

    public IRelayCommand? CriarAplicacaoDoExteriorCommand { get; internal set; }

    public string? VozDoExterior
    {
        get => _vozDoExterior;
        internal set
        {
            if (SetProperty(ref _vozDoExterior, value))
                OnPropertyChanged(nameof(TemVozDoExterior));
        }
    }
    private string? _vozDoExterior;

    public bool TemVozDoExterior => !string.IsNullOrWhiteSpace(VozDoExterior);

    /// <summary>A caixa da aplicação do exterior aparece para dividendo recebido numa conta do exterior, sem ativo escolhido.</summary>
    public bool MostraAplicacaoDoExterior
    {
        get
        {
            if (!ExteriorDisponivel || !EhImportavel || Item.Transacao.Valor <= 0m
                || Categoria?.Tratamento != "dividendo_pj"
                || EhModoTransferencia || EhCandidatoTransferencia || EhPagamentoDeFatura)
                return false;
            if (MostraAtivo && AtivoDoProvento is { Id: not 0 })
                return false;
            // A missing predicate counts as not foreign, so the box stays hidden.
            return ContaDoExterior?.Invoke() ?? false;
        }
    }

    public bool VaiLigarExterior => Incluir && MostraAplicacaoDoExterior;

    internal void NotificarDoExterior()
    {
        foreach (var p in new[] { nameof(MostraAplicacaoDoExterior), nameof(PedeAplicacaoNovaDoExterior), nameof(VaiLigarExterior), nameof(AplicacaoDoExteriorId) })
            OnPropertyChanged(p);
    }

    // ---- A devolução de empréstimo -------------------------------------------------------

    internal bool EmprestimoDisponivel { get; set; }

    /// <summary>
    /// The list starts with the "do not link" option alone, so the picker always has something to
    /// show.
    /// </summary>
    public IReadOnlyList<EmprestimoDoLancamento.EmprestimoOpcao> OpcoesDeEmprestimo { get; internal set; } =
        [EmprestimoDoLancamento.NaoLigar];

    public EmprestimoDoLancamento.EmprestimoOpcao EmprestimoDaDevolucao
    {
        get => _emprestimo;
        set
        {
            if (value is null || Equals(_emprestimo, value)) return;
            _emprestimo = value;
            OnPropertyChanged(nameof(EmprestimoDaDevolucao));
            NotificarEmprestimo();
        }
    }
    /// <summary>
    /// Starts at "do not link", so the getter never returns null before the screen assigns options.
    /// </summary>
    private EmprestimoDoLancamento.EmprestimoOpcao _emprestimo = EmprestimoDoLancamento.NaoLigar;

    /// <summary>
    /// Only a real loan (Id &gt; 0) gives an id; "do not link" gives null.
    /// </summary>
    public long? EmprestimoId => _emprestimo is { Id: > 0 } e ? e.Id : null;

    public string? VozDoEmprestimo
    {
        get => _vozDoEmprestimo;
        internal set
        {
            if (SetProperty(ref _vozDoEmprestimo, value))
                OnPropertyChanged(nameof(TemVozDoEmprestimo));
        }
    }
    private string? _vozDoEmprestimo;

    public bool TemVozDoEmprestimo => !string.IsNullOrWhiteSpace(VozDoEmprestimo);

    /// <summary>The loan repayment leaves tied to its loan: the box shows, the row is included and a loan is chosen.</summary>
    public bool VaiLigarEmprestimo => Incluir && MostraEmprestimo && EmprestimoId is not null;

    /// <summary>
    /// Shown only for incoming money under one specific category code, outside every transfer or
    /// card mode.
    /// </summary>
    public bool MostraEmprestimo =>
        EmprestimoDisponivel && EhImportavel && Item.Transacao.Valor > 0m
        && Categoria?.Codigo == "V2-20-02-02"
        && !EhModoTransferencia && !EhCandidatoTransferencia && !EhPagamentoDeFatura;

    internal void NotificarEmprestimo()
    {
        // The string literal must match the VaiLigarEmprestimo property name exactly for the
        // binding to refresh.
        foreach (var p in new[] { nameof(MostraEmprestimo), "VaiLigarEmprestimo", nameof(EmprestimoId) })
            OnPropertyChanged(p);
    }

    /// <summary>As propriedades cuja mudança refaz a caixa da empresa.</summary>
    internal static readonly HashSet<string> MudaAEmpresa = new(StringComparer.Ordinal)
    {
        "Categoria", "AtivoDoProvento", "MostraAtivo", "Incluir", "Unir", "EhPagamentoDeFatura",
        "EhDaMesmaPessoa", "EhCandidatoTransferencia", "OpcoesDeAtivo",
    };

    /// <summary>As propriedades cuja mudança refaz a caixa do empréstimo.</summary>
    internal static readonly HashSet<string> MudaOEmprestimo = new(StringComparer.Ordinal)
    {
        "Categoria", "Incluir", "Unir", "EhPagamentoDeFatura", "EhDaMesmaPessoa", "EhCandidatoTransferencia",
    };
}
