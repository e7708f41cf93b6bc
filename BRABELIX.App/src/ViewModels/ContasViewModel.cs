/*
 * Lists the accounts stored in SQLite with today's balances and recent balance lines, grouped
 * under one header per institution that also shows its Open Finance connection state. One form
 * either creates a new account or saves into the account being edited, depending on whether
 * `_emEdicao` is set. A new account's owner is always the person in the shared `SelecaoDePessoa`;
 * changing an existing owner goes through a preview-then-confirm step with the correction or
 * migration services. Deletion is staged per line through `_excluirPendente`, `_recusaNaLinha` and
 * `_confirmandoJunto`, which `Recarregar` turns into the question or refusal shown on that row.
 * Almost every write ends with `Recarregar`, which rebuilds `Contas` and raises the derived
 * properties that do not follow their own fields.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using System.Collections.ObjectModel;
using System.Globalization;
namespace BRABELIX.App.ViewModels;
public sealed partial class ContasViewModel : ViewModelBase, IOfereceSelecao
{
    /// <summary>
    /// Appended to the end of `ExplicacaoDoDono` in both of its variants, so the joint-account
    /// advice shows whether or not a person is selected.
    /// </summary>
    public const string RecadoDaContaConjunta =
        "Conta conjunta: cadastre uma conta para cada titular, cada uma com a parte dele, como na declaração de cada um.";
    /// <summary>
    /// Label for accounts whose institution text is blank or only spaces. `AgruparPorInstituicao`
    /// sorts it after every named institution and builds its header with `TemInstituicao` false.
    /// `LigarAoOf` also skips it when choosing which institution to request.
    /// </summary>
    public const string SemInstituicao = "Sem instituição";
    private readonly ContaRepository _contas;
    private readonly ExtratoService _extrato;
    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;
    /// <summary>
    /// Fixed once at construction. Balances, the default "since" date, the lines and the "em dia"
    /// test in `QuandoAtualizou` all use this value, so an instance kept open past midnight keeps
    /// its starting day.
    /// </summary>
    private readonly string _hojeIso;
    private readonly SelecaoDePessoa _selecao;
    // Só a tela mais recente escuta a troca de titular: a anterior se desliga quando a próxima nasce.
    private static Action? _telaNoAr;
    private bool _formularioNovaAberto = false;
    private ContaLinha? _selecionada;
    /// <summary>
    /// Null means no filter. When set, `Recarregar` keeps only accounts whose id is in `Ids`.
    /// `Total` is the group total already formatted by the patrimony tree, so it is not recomputed
    /// from the filtered rows.
    /// </summary>
    private (long? Dono, string Nome, HashSet<long> Ids, string Total)? _filtroGrupo;
    public ObservableCollection<ContaLinha> Contas { get; } = new();
    // "— não informado —" na posição 0; depois os países do catálogo.
    public IReadOnlyList<string> RotulosDePais { get; } = [
        "— não informado —",
        .. BRABELIX.Vocabulario.Paises.Todos.Select(p => $"{p.Nome} ({p.Codigo})")];

    /// <summary>
    /// `hojeIso` lets the caller fix "today"; without it the machine's date is used. The commands
    /// are created here so they exist before any binding reads them. The constructor ends with
    /// `Recarregar`, so `Contas` and the headers are filled before the first render.
    /// </summary>
    public ContasViewModel(Microsoft.Data.Sqlite.SqliteConnection conn, SelecaoDePessoa selecao, string? hojeIso = null)
    {
        _conn = conn;
        _selecao = selecao;
        _hojeIso = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd");
        // The static delegate holds the previously built instance's handler. Removing it from this
        // selection before adding the new one means a change of person notifies only the newest
        // screen, not every screen built so far.
        if (_telaNoAr is not null) _selecao.Mudou -= _telaNoAr;
        _telaNoAr = AvisarSelecao;
        _selecao.Mudou += AvisarSelecao;
        _contas = new ContaRepository(conn);
        _instituicoes = new InstituicaoRepository(conn);
        _extrato = new ExtratoService(conn);
        CriarCommand = new RelayCommand(CriarDoFormulario);
        AlterarCommand = new RelayCommand<ContaLinha>(l => { if (l is not null) ComecarEdicao(l); });
        // The two-step flow applies only to an account with no launches and no schedule. The first
        // click stores its id in `_excluirPendente`, and `Recarregar` then shows the question on
        // that row. A second click on the same row, or `ConfirmarExcluirCommand`, deletes it. An
        // account with history goes straight to `ExcluirLinha`, which records a refusal instead of
        // deleting.
        ExcluirCommand = new RelayCommand<ContaLinha>(l =>
        {
            if (l is null) return;
            // Sem lançamentos nem agenda, o primeiro clique só pede a confirmação na linha.
            if (!_contas.TemLancamentos(l.Conta.Id) && !_contas.TemPrevistos(l.Conta.Id) && _excluirPendente != l.Conta.Id)
            {
                _excluirPendente = l.Conta.Id;
                // Clears the previous message, so the only feedback at this step is the question
                // drawn on the row.
                Resultado = "";
                Recarregar();
                return;
            }
            _excluirPendente = null;
            ExcluirLinha(l);
            Recarregar();
        });
        ConfirmarExcluirCommand = new RelayCommand<ContaLinha>(l =>
        {
            // Acts only when the confirmation pending is for this very row. A stale confirm from
            // another row, or a confirm after cancelling, does nothing.
            if (l is null || _excluirPendente != l.Conta.Id) return;
            _excluirPendente = null;
            ExcluirLinha(l);
            Recarregar();
        });
        CancelarExcluirCommand = new RelayCommand<ContaLinha>(_ =>
        {
            // Clears all three per-row states together, so whichever row was showing a question or
            // refusal returns to normal on the reload.
            _excluirPendente = null;
            _recusaNaLinha = null;
            _confirmandoJunto = null;
            Resultado = "Nada foi excluído.";
            Recarregar();
        });
        ExcluirJuntoCommand = new RelayCommand<ContaLinha>(l =>
        {
            // Reachable only after `ExcluirLinha` has stored a refusal for this same account with
            // `JuntaLiga` true, meaning the measurement allowed deleting the account together with
            // its data. Setting `_confirmandoJunto` makes `Recarregar` draw the final irreversible
            // question and its yes label on the row.
            if (l is null || _recusaNaLinha is not { } r || !r.JuntaLiga || r.Id != l.Conta.Id) return;
            _confirmandoJunto = l.Conta.Id;
            Recarregar();
        });
        ConfirmarExcluirJuntoCommand = new RelayCommand<ContaLinha>(l =>
        {
            // The joint deletion itself runs only from the confirmation pending on this row.
            // `ExcluirJunto` clears or keeps the row state depending on whether it succeeds.
            if (l is null || _confirmandoJunto != l.Conta.Id) return;
            ExcluirJunto(l);
            Recarregar();
        });
        ArquivarCommand = new RelayCommand<ContaLinha>(l => { if (l is not null) ArquivarLinha(l); });
        ReativarCommand = new RelayCommand<ContaLinha>(l => { if (l is not null) ReativarLinha(l); });
        LigarAoOfCommand = new RelayCommand<ContaLinha>(l => { if (l is not null) LigarAoOf(new[] { l.Conta.Id }); });
        DesligarDoOfCommand = new RelayCommand<ContaLinha>(l =>
        {
            if (l is null) return;
            try
            {
                ExigirEscrita();
                // Returns how many links were removed. Zero means the account was not linked,
                // which produces the shorter message instead of the explanation about launches
                // that are kept.
                var desligadas = OpenFinanceViewModel.DesligarDoOpenFinance(_conn, l.Conta.Id);
                Resultado = desligadas == 0
                    ? "«" + l.Conta.Nome + "» não estava ligada ao Open Finance."
                    : "«" + l.Conta.Nome + "» deixou de receber o Open Finance. Os lançamentos que já vieram ficam; "
                      + "a conta da instituição volta a aparecer como «ainda não ligada» na tela do Open Finance, "
                      + "e você pode ligá-la de novo quando quiser.";
                Recarregar();
            }
            catch (Exception e) { Resultado = e.Message; }
        });
        OcultarCommand = new RelayCommand<ContaLinha>(l => { if (l is not null) OcultarLinha(l); });
        CancelarEdicaoCommand = new RelayCommand(CancelarEdicao);
        Recarregar();
    }

    /// <summary>
    /// Returns a fragment to append to `Resultado`: either empty or text starting with a space. It
    /// applies only to the exterior type, and only when the remuneration service reports itself
    /// available.
    /// </summary>
    private string GravarRemunerada(long contaId, bool contaNova)
    {
        if (!TipoEhExterior) return "";
        var svc = new BRABELIX.Data.Services.ContaNoExteriorRemunerada(_conn);
        if (!svc.Disponivel) return "";
        var atual = svc.Remunerada(contaId);
        // Numa conta que já existe, só grava se a escolha mudou; na conta nova, grava o «sim».
        if (atual == NovaRemunerada && !(contaNova && NovaRemunerada)) return "";
        ExigirEscrita();
        return " " + svc.Definir(contaId, NovaRemunerada);
    }
    public bool TipoPodeTerEntrada
    {
        get {
            // The clamp turns an out-of-range index into the nearest valid one; for example, -1
            // reads as index 0, "corrente". Only current, savings and card accounts offer the
            // entry-mode choice, so `LerEntrada` and `VozDaForma` return nothing for other types.
            var t = Tipos[Math.Clamp(_tipoEscolhido, 0, Tipos.Length - 1)].Tipo;
            return t is "corrente" or "poupanca" or "cartao"; }
    }
    /// <summary>
    /// -1 is the undecided state the form resets to. `LerEntrada` writes nothing while the chosen
    /// index maps to no form.
    /// </summary>
    private int _formaEscolhida = -1;
    private string _trazerDesde = "";
    public IReadOnlyList<string> RotulosDeForma => EntradaDaConta.Rotulos;
    public int FormaEscolhida
    {
        get => _formaEscolhida;
        set
        {
            // Nothing below runs when the value did not change. Switching to Open Finance with an
            // empty date fills in the default start date, but a date the user already typed is
            // kept.
            if (!SetProperty(ref _formaEscolhida, value)) return;
            if (EhOpenFinance && _trazerDesde.Length == 0)
                TrazerDesde = EntradaDaConta.DesdePadrao(_conn, _hojeIso);
            NotificarEntrada();
        }
    }
    public string TrazerDesde
    {
        get => _trazerDesde;
        // A null value becomes an empty string, and the text is trimmed, so the length test in
        // `FormaEscolhida` and `ComecarEdicao` sees an empty field as empty.
        set => SetProperty(ref _trazerDesde, (value ?? "").Trim());
    }
    public string VozDaForma
    {
        get
        {
            // An empty text hides the explanation for types that cannot choose how launches
            // arrive.
            if (!TipoPodeTerEntrada) return "";
            return EntradaDaConta.FormaDoIndice(_formaEscolhida) switch
            {
                "of" => "Os lançamentos chegam sozinhos pelo Open Finance, desde a data "
                    + "escolhida. Se a instituição ainda não está conectada, o BRABELIX abre a "
                    + "autorização dela ao criar a conta, e liga esta conta quando a conexão chegar.",
                "arquivo" => "Você importa o extrato ou a fatura (OFX ou PDF) em Importar; o que se repetir não entra de novo.",
                "mao" => "Você lança no extrato da conta, à mão.",
                _ => "Escolha como os lançamentos desta conta chegam: a decisão fica guardada e o BRABELIX não pergunta de novo."
            };
        }
    }
    /// <summary>
    /// Raises every property derived from the type and the entry form. It is called after the
    /// backing fields are written directly, as in `LimparCamposEntrada` and `ComecarEdicao`, where
    /// no setter would notify.
    /// </summary>
    private void NotificarEntrada()
    {
        foreach (var n in new[] { nameof(TipoPodeTerEntrada), nameof(FormaEscolhida), nameof(EhOpenFinance),
                                  nameof(VozDaForma), nameof(TrazerDesde) })
            OnPropertyChanged(n);
    }

    /// <summary>Zera as escolhas do formulário (criar ou alterar uma conta).</summary>
    private void LimparCamposEntrada()
    {
        // Writes the backing fields instead of the setters, so `FormaEscolhida`'s default-date
        // logic does not run while the form is being reset.
        _formaEscolhida = -1;
        _trazerDesde = "";
        NotificarEntrada();
    }

    /// <summary>O que foi escolhido, validado, pronto para gravar — ou o aviso que
    /// impede salvar.</summary>
    private (string? Forma, string? DesdeIso, string? Aviso) LerEntrada()
    {
        // Three results are possible: nothing to write (all null), a manual or file mode with no
        // date, or Open Finance with the date parsed by `LerDesde`. A non-null `Aviso` from that
        // parse blocks the save. Both callers check it before writing anything, so a bad date
        // never leaves a half-saved account.
        if (!TipoPodeTerEntrada) return (null, null, null);
        var forma = EntradaDaConta.FormaDoIndice(_formaEscolhida);
        if (forma is null) return (null, null, null);      // ainda não decidiu: não escreve nada
        if (forma != "of") return (forma, null, null);      // mão e arquivo dispensam a data
        var (desde, aviso) = EntradaDaConta.LerDesde(_trazerDesde, _hojeIso);
        return (forma, desde, aviso);
    }
    public bool TipoEhCartao => Tipos[Math.Clamp(_tipoEscolhido, 0, Tipos.Length - 1)].Tipo == "cartao";
    public bool TipoEhBancario
    {
        get {
            // Agency and number are saved only for these two types. For any other type they are
            // stored as null, even if text was typed in those fields.
            var t = Tipos[Math.Clamp(_tipoEscolhido, 0, Tipos.Length - 1)].Tipo;
            return t is "corrente" or "poupanca"; }
    }

    /// <summary>
    /// The card fields stay as raw text while typing. They are validated and converted only at save
    /// time by `LerCamposCartao`.
    /// </summary>
    private string _novoDiaFechamento = "";
    public string NovoDiaFechamento { get => _novoDiaFechamento; set => SetProperty(ref _novoDiaFechamento, value); }
    private string _novoDiaVencimento = "";
    public string NovoDiaVencimento { get => _novoDiaVencimento; set => SetProperty(ref _novoDiaVencimento, value); }
    private string _novoLimite = "";
    public string NovoLimite { get => _novoLimite; set => SetProperty(ref _novoLimite, value); }

    // Limpa os dados de cartão (abrir o formulário de nova conta ou cancelar a edição).
    private void LimparCamposCartao()
    {
        NovoDiaFechamento = ""; NovoDiaVencimento = ""; NovoLimite = "";
    }

    // Valida e monta os campos de cartão a partir do texto digitado. Devolve o erro da interface
    // quando falta (ou é ruim) algo que o cartão precisa — dia de vencimento não é opcional: sem ele
    // a fatura não se calcula. Para outro tipo, tudo nulo e sem erro.
    private (int? Fechamento, int? Vencimento, decimal? Limite, string? Erro) LerCamposCartao(string tipoValor)
    {
        // Any type other than card returns all nulls with no error, so days and limit typed for
        // another type are dropped rather than rejected.
        if (tipoValor != "cartao") return (null, null, null, null);
        // Both days must parse as integers from 1 to 31. Examples: "10" and "17" pass; "0", "32"
        // or an empty closing day return the error and nothing is saved.
        var fechOk = int.TryParse(NovoDiaFechamento.Trim(), out var dia1) && dia1 >= 1 && dia1 <= 31;
        var vencOk = int.TryParse(NovoDiaVencimento.Trim(), out var dia2) && dia2 >= 1 && dia2 <= 31;
        if (!fechOk || !vencOk)
            return (null, null, null, "Cartão precisa do DIA DE FECHAMENTO e do DIA DE VENCIMENTO (1 a 31) — "
                + "sem eles a fatura não é calculável, e um dia inventado calcularia a fatura errada.");
        decimal? limite = null;
        var texto = NovoLimite.Trim();
        if (texto.Length > 0)
        {
            var valor = BRABELIX.Data.Domain.DinheiroDigitado.Ler(texto);
            // The limit is optional, but when typed it must be accepted by `DinheiroDigitado` and
            // be greater than zero. "0" or a negative value returns the parser's message, or a
            // default one, followed by the hint to leave it empty.
            if (valor.EhOk && valor.Valor > 0) limite = valor.Valor;
            else return (null, null, null, (valor.Mensagem ?? "Limite inválido.") + " (Ou deixe vazio.)");
        }
        return (dia1, dia2, limite, null);
    }
    private string _novoNome = "";
    public string NovoNome { get => _novoNome; set => SetProperty(ref _novoNome, value); }
    /// <summary>
    /// The default is 0, the first entry of `Tipos`, so a fresh form starts as a current account.
    /// </summary>
    private int _tipoEscolhido;
    /// <summary>Índice na lista de rótulos de <see cref="Tipos"/> — o combo se liga a este número.</summary>
    public int TipoEscolhido
    {
        get => _tipoEscolhido;
        set
        {
            // The notifications below run even when the index did not change, because this setter
            // does not return early.
            SetProperty(ref _tipoEscolhido, value);
            OnPropertyChanged(nameof(TipoEhCartao));
            NotificarEntrada();
            OnPropertyChanged(nameof(TipoEhExterior));
        }
    }

    /// <summary>
    /// Gates `GravarRemunerada`, so remuneration is only read or written for accounts abroad.
    /// </summary>
    public bool TipoEhExterior => Tipos[Math.Clamp(_tipoEscolhido, 0, Tipos.Length - 1)].Tipo == "exterior";
    private bool _novaRemunerada;
    public bool NovaRemunerada { get => _novaRemunerada; set => SetProperty(ref _novaRemunerada, value); }
    private readonly InstituicaoRepository _instituicoes;
    /// <summary>
    /// True while `InstituicaoEscolhida` writes the short name into `NovaInstituicao`. It stops
    /// that setter from clearing the choice it is making and from starting a new search.
    /// </summary>
    private bool _escolhendoInstituicao;
    /// <summary>
    /// Hides the suggestion list at once while its items are still present. The posted callback in
    /// `InstituicaoEscolhida` does the actual clearing later.
    /// </summary>
    private bool _sugestoesEscondidas;
    private Instituicao? _instituicaoEscolhida;

    private string _novaInstituicao = "";
    public string NovaInstituicao
    {
        get => _novaInstituicao;
        set
        {
            // Returns early on no change, and during the programmatic write from
            // `InstituicaoEscolhida`. Only real typing reaches the code that drops the choice and
            // searches again.
            if (!SetProperty(ref _novaInstituicao, value) || _escolhendoInstituicao) return;
            // Digitar de novo desfaz a escolha da lista.
            if (_instituicaoEscolhida is not null)
            {
                _instituicaoEscolhida = null;
                OnPropertyChanged(nameof(InstituicaoEscolhida));
            }
            SugerirInstituicoes();
        }
    }
    public bool TemSugestoesDeInstituicao => !_sugestoesEscondidas && InstituicoesSugeridas.Count > 0;
    public Instituicao? InstituicaoEscolhida
    {
        get => _instituicaoEscolhida;
        set
        {
            // A null write is ignored. A chosen institution is therefore dropped only by typing in
            // `NovaInstituicao` or by `ComecarEdicao` writing the field directly.
            if (value is null) return;
            if (!SetProperty(ref _instituicaoEscolhida, value)) return;
            // The flag is reset in `finally`, so an exception from the name setter cannot leave
            // later typing unable to clear the choice.
            _escolhendoInstituicao = true;
            try { NovaInstituicao = value.NomeCurto; }
            finally { _escolhendoInstituicao = false; }
            // A lista some já; as sugestões só são limpas depois que a escolha assenta.
            _sugestoesEscondidas = true;
            OnPropertyChanged(nameof(TemSugestoesDeInstituicao));
            // The clear is posted at background priority so it runs after the current binding
            // work. If typing called `SugerirInstituicoes` in the meantime, the flag is already
            // false and the fresh suggestions are kept.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_sugestoesEscondidas) return;
                InstituicoesSugeridas.Clear();
                _sugestoesEscondidas = false;
                OnPropertyChanged(nameof(TemSugestoesDeInstituicao));
            }, DispatcherPriority.Background);
        }
    }
    private void SugerirInstituicoes()
    {
        // Clears the hidden flag and the old items first. With fewer than two non-space characters
        // the list stays empty. Example: "B" shows nothing, "Ba" asks `Buscar` for at most 8
        // matches using the untrimmed text.
        _sugestoesEscondidas = false;
        InstituicoesSugeridas.Clear();
        if (NovaInstituicao.Trim().Length >= 2)
            foreach (var inst in _instituicoes.Buscar(NovaInstituicao, 8))
                InstituicoesSugeridas.Add(inst);
        OnPropertyChanged(nameof(TemSugestoesDeInstituicao));
    }

    private string _novaAgencia = "";
    public string NovaAgencia { get => _novaAgencia; set => SetProperty(ref _novaAgencia, value); }
    private string _novoNumero = "";
    public string NovoNumero { get => _novoNumero; set => SetProperty(ref _novoNumero, value); }
    private void LimparCamposBanco()
    {
        NovaAgencia = ""; NovoNumero = "";
    }
    /// <summary>
    /// Whitespace-only or null becomes null; anything else is trimmed. This keeps empty agency or
    /// number fields out of the database as blank strings.
    /// </summary>
    private static string? Opcional(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private string _novaMoeda = "BRL";
    public string NovaMoeda
    {
        get => _novaMoeda;
        set
        {
            // The combo reads `MoedaEscolhida`, which is derived from this text, so both it and
            // the foreign-currency flag must be refreshed.
            SetProperty(ref _novaMoeda, value);
            OnPropertyChanged(nameof(MoedaEscolhida));
            OnPropertyChanged(nameof(MoedaEstrangeira));
        }
    }
    /// <summary>
    /// Blank counts as reais, and the comparison is trimmed and case-insensitive. Example: " usd "
    /// is foreign, " brl " is not. The country is saved only while this is true; an edit back to
    /// reais clears it.
    /// </summary>
    public bool MoedaEstrangeira => !string.IsNullOrWhiteSpace(NovaMoeda) && NovaMoeda.Trim().ToUpperInvariant() != "BRL";
    private int _paisEscolhido;
    /// <summary>Índice em <see cref="RotulosDePais"/>: 0 é «não informado».</summary>
    public int PaisEscolhido { get => _paisEscolhido; set => SetProperty(ref _paisEscolhido, value); }
    /// <summary>
    /// Index 0 and any out-of-range index give null. Index k maps to catalogue entry k - 1, because
    /// entry 0 of `RotulosDePais` is the "not informed" label. Example: 1 gives the first country's
    /// code.
    /// </summary>
    private string? CodigoDoPais =>
        _paisEscolhido < 1 || _paisEscolhido > BRABELIX.Vocabulario.Paises.Todos.Count
            ? null
            : BRABELIX.Vocabulario.Paises.Todos[_paisEscolhido - 1].Codigo;
    private void EscolherPais(string? codigo)
    {
        // When no country matches, `FirstOrDefault` returns the default tuple, whose index is 0.
        // The check on the next line compares entry 0's code with the one sought, so an unknown
        // code falls back to 0 ("not informed"). A null code gives -1, which also ends as 0.
        var idx = codigo is null ? -1 : BRABELIX.Vocabulario.Paises.Todos
            .Select((p, k) => (p, k))
            .FirstOrDefault(x => x.p.Codigo == codigo).k;
        PaisEscolhido = codigo is not null && idx >= 0 && BRABELIX.Vocabulario.Paises.Todos[idx].Codigo == codigo ? idx + 1 : 0;
    }

    private void OuvirOAndamento()
    {
        // Detaches the handlers attached to the previous progress object before attaching to the
        // new one, so only the current progress object drives this screen.
        _pararDeOuvir?.Invoke();
        var andamento = _andamento;                       // fraco: a tela já fechada para de contar os avisos dele
        // The handlers capture only a weak reference, so the progress object does not keep a
        // closed screen alive. The first event after the screen is collected removes both
        // handlers.
        var fraca = new WeakReference<ContasViewModel>(this);
        void ouvinte(AndamentoDaAtualizacao.Conexao c) { if (fraca.TryGetTarget(out var vm)) vm.QuandoOAndamentoMuda(c); else Desligar(); }
        void fim() { if (fraca.TryGetTarget(out var vm)) vm.AtualizarSituacoesDoOf(); else Desligar(); }
        andamento.Mudou += ouvinte;
        andamento.Acabou += fim;
        // Stored so the next `Andamento` assignment can detach exactly these two handlers.
        _pararDeOuvir = () => { andamento.Mudou -= ouvinte; andamento.Acabou -= fim; };
        void Desligar() { andamento.Mudou -= ouvinte; andamento.Acabou -= fim; }
    }

    /// <summary>
    /// Non-null means the form edits this row. `CriarDoFormulario` branches on it to `SalvarEdicao`
    /// instead of creating a new account.
    /// </summary>
    private ContaLinha? _emEdicao;
    public ContaLinha? EmEdicao
    {
        get => _emEdicao;
        private set
        {
            // `PodeCriarConta` and `MotivoCriar` depend on editing, because an edit does not need
            // a selected person to enable the button. The remaining names switch the button label
            // and the form's visibility.
            SetProperty(ref _emEdicao, value);
            OnPropertyChanged(nameof(PodeCriarConta));
            OnPropertyChanged(nameof(MotivoCriar));
            foreach (var n in new[] { nameof(EstaEditando), nameof(RotuloDoBotao), nameof(FormularioVisivel), nameof(EditandoTxt) })
                OnPropertyChanged(n);
        }
    }
    public bool EstaEditando => _emEdicao is not null;
    public string EditandoTxt => _emEdicao is not { } e
        ? ""
        : "Editando «" + e.Conta.Nome + "»" + (e.DeQuemTxt.Length > 0 ? " (" + e.DeQuemTxt + ")" : "");
    /// <summary>
    /// The account's owner as stored when editing began. `MostraTrocaDeDono` compares it with the
    /// person selected now.
    /// </summary>
    private long? _donoDaEdicao;
    private string _nomeDoDonoDaEdicao = "";
    /// <summary>
    /// Null, "corrigir" or "trocar". It is set only after the matching preview succeeds, and
    /// `ConfirmarTrocaDeDonoCommand` runs the service it names.
    /// </summary>
    private string? _trocaPendente;
    private string _perguntaDeDono = "";
    private string _dataDaTroca = "";
    /// <summary>
    /// Together with `_indiceAoComecarEdicao`, this lets `SalvarEdicao` keep a stored type that has
    /// no entry in `Tipos`.
    /// </summary>
    private string? _tipoOriginalForaDoCombo;
    private int _indiceAoComecarEdicao;

    public event Action? FormularioAVista;
    public event Action<long?>? ListaDeVolta;
    /// <summary>
    /// The counters grow on every request, whether or not a handler is attached, so the number of
    /// requests can be read afterwards.
    /// </summary>
    public int PedidosDeFormularioAVista { get; private set; }
    public int PedidosDeListaDeVolta { get; private set; }
    private void AvisarFormularioAVista() { PedidosDeFormularioAVista++; FormularioAVista?.Invoke(); }
    private void AvisarListaDeVolta(long? id) { PedidosDeListaDeVolta++; ListaDeVolta?.Invoke(id); }
    public string RotuloDoBotao => _emEdicao is null ? "Criar conta" : "Gravar";
    public void ComecarEdicao(ContaLinha linha)
    {
        // Every form field is overwritten from the row, so values typed for a new account are lost
        // when editing starts.
        EmEdicao = linha;
        NovoNome = linha.Conta.Nome;
        NovaInstituicao = linha.Conta.Instituicao ?? "";
        // Set after `NovaInstituicao`, because that setter clears any chosen institution and fills
        // suggestions. Writing the field directly skips `InstituicaoEscolhida`'s setter, which
        // would rewrite the text to the short name and post a clear.
        _instituicaoEscolhida = linha.Conta.InstituicaoId is { } ib ? _instituicoes.Obter(ib) : null;
        OnPropertyChanged(nameof(InstituicaoEscolhida));
        InstituicoesSugeridas.Clear(); OnPropertyChanged(nameof(TemSugestoesDeInstituicao));
        NovaAgencia = linha.Conta.Agencia ?? "";
        NovoNumero = linha.Conta.Numero ?? "";
        NovaMoeda = linha.Conta.Moeda;
        EscolherPais(_contas.Pais(linha.Conta.Id));
        NovaRemunerada = new BRABELIX.Data.Services.ContaNoExteriorRemunerada(_conn).Remunerada(linha.Conta.Id);
        // Yields -1 when the stored type is not offered by the combo, for example a type known
        // only to `GrupoDaLista`.
        var idx = Array.FindIndex(Tipos, t => t.Tipo == linha.Conta.Tipo);
        _tipoOriginalForaDoCombo = idx < 0 ? linha.Conta.Tipo : null;
        _indiceAoComecarEdicao = idx < 0 ? 0 : idx;
        // Tipo desconhecido pelo combo: o combo mostra o primeiro, e o tipo original é guardado
        // para ser mantido enquanto o combo não for mexido.
        TipoEscolhido = idx < 0 ? 0 : idx;
        NovoDiaFechamento = linha.Conta.DiaFechamento?.ToString() ?? "";   // vazio para conta que não é cartão
        NovoDiaVencimento = linha.Conta.DiaVencimento?.ToString() ?? "";
        // Formatted with pt-BR group and decimal separators; for example, 1500 becomes "1.500,00".
        // This is the text that `LerCamposCartao` reads back on save.
        NovoLimite        = linha.Conta.Limite?.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) ?? "";
        // O titular atual da conta, para a pergunta da troca de titular.
        _donoDaEdicao = _contas.Dono(linha.Conta.Id);
        // The name is taken from the active people first, then from the row's owner label, then
        // "pessoa {id}", so the question still reads sensibly for an inactive owner.
        _nomeDoDonoDaEdicao = _donoDaEdicao is { } d2
            ? (Pessoas.FirstOrDefault(p => p.Id == d2)?.Nome ?? linha.DeQuem ?? $"pessoa {d2}")
            : "";
        _trocaPendente = null; PerguntaDeDono = "";
        // A date already filled in from an earlier edit is kept. Otherwise today is shown in the
        // screen's date format.
        if (DataDaTroca.Length == 0) DataDaTroca = BRABELIX.Vocabulario.DataDoDominio.ParaTela(_hojeIso);
        NotificarTrocaDeDono();
        // A forma de ler: o que a conta pede hoje — o «desde» volta para a tela
        // para que o Gravar não apague a data já pedida.
        _formaEscolhida = EntradaDaConta.IndiceDe(EntradaDaConta.Ler(_conn, linha.Conta.Id));
        _trazerDesde = EntradaDaConta.DesdeParaTela(_conn, linha.Conta.Id);
        // An Open Finance account with no stored date gets the default date, so saving does not
        // fail on an empty field.
        if (EhOpenFinance && _trazerDesde.Length == 0) _trazerDesde = EntradaDaConta.DesdePadrao(_conn, _hojeIso);
        NotificarEntrada();
        Resultado = "Alterando «" + linha.Conta.Nome + "». Mude o que precisa e salve — ou cancele.";
        AvisarFormularioAVista();
    }
    public void CancelarEdicao()
    {
        // Captured before clearing, so `ListaDeVolta` can bring the list back to the account that
        // was open.
        var voltarA = _emEdicao?.Conta.Id;     // a lista volta a mostrar a conta que estava aberta
        EmEdicao = null;
        LimparTrocaDeDono();
        NovoNome = "";
        NovaInstituicao = "";
        LimparCamposCartao();
        LimparCamposBanco();
        LimparCamposEntrada();
        NovaRemunerada = false;
        Resultado = "Alteração cancelada — nada mudou.";
        AvisarListaDeVolta(voltarA);
    }
    // Só aparece com uma conta em edição e outra pessoa escolhida: gravar a edição não muda o titular.
    public bool MostraTrocaDeDono
    {
        get {
            if (!EstaEditando) return false;
            if (_donoDaEdicao is not { } aE) return false;
            return DonoDaEscolha() is { } b && b != aE;
        }
    }
    public string VozDaTrocaDeDono => MostraTrocaDeDono
        ? $"Esta conta é de «{_nomeDoDonoDaEdicao}» e você escolheu «{_selecao.Nome}». Gravar a "
          + "edição não muda o titular. Foi cadastro errado? «Corrigir o titular». Ela foi de "
          + $"«{_nomeDoDonoDaEdicao}» até uma data? «Trocar o titular a partir da data»."
        : "";
    public string PerguntaDeDono
    {
        get => _perguntaDeDono;
        // `PerguntandoDono` depends on this text being non-empty, so it is notified only when the
        // text actually changes.
        private set { if (SetProperty(ref _perguntaDeDono, value)) OnPropertyChanged(nameof(PerguntandoDono)); }
    }

    public bool PerguntandoDono => _perguntaDeDono.Length > 0;
    public string RotuloDoSimDaTroca =>
        _trocaPendente == "trocar" ? "Sim, trocar o titular a partir da data" : "Sim, corrigir o titular";
    public string DataDaTroca { get => _dataDaTroca; set => SetProperty(ref _dataDaTroca, value ?? ""); }
    private void NotificarTrocaDeDono()
    {
        foreach (var n in new[] { nameof(MostraTrocaDeDono), nameof(VozDaTrocaDeDono), nameof(RotuloDoSimDaTroca) })
            OnPropertyChanged(n);
    }
    private void LimparTrocaDeDono()
    {
        _donoDaEdicao = null; _nomeDoDonoDaEdicao = ""; _trocaPendente = null;
        PerguntaDeDono = ""; NotificarTrocaDeDono();
    }
    private RelayCommand? _cmdCorrigirDono;
    public RelayCommand CorrigirDonoCommand => _cmdCorrigirDono ??= new(() =>
    {
        // Only a preview here: nothing is written until `ConfirmarTrocaDeDonoCommand` runs. A
        // refused preview shows its reason and drops any question left from an earlier attempt.
        if (EmEdicao is not { } alvo || DonoDaEscolha() is not { } dono) return;
        var prev = new CorrecaoDeDonoService(_conn).Prever(alvo.Conta.Id, dono);
        if (!prev.Pode)
        {
            Resultado = prev.Impedimento;
            _trocaPendente = null; PerguntaDeDono = "";
            return;
        }
        _trocaPendente = "corrigir";
        PerguntaDeDono = prev.Resumo;
        NotificarTrocaDeDono();
    });
    private RelayCommand? _cmdTrocarDono;
    public RelayCommand TrocarDonoCommand => _cmdTrocarDono ??= new(() =>
    {
        if (EmEdicao is not { } alvo || DonoDaEscolha() is not { } dono) return;
        // A null result means the typed text is not a valid dd/mm/aaaa date, and the preview is
        // not attempted.
        var desde = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(DataDaTroca);
        if (desde is null) { Resultado = "Informe a data da troca no formato dd/mm/aaaa."; return; }
        var prev = new MigracaoTitularidadeService(_conn).Prever(alvo.Conta.Id, dono, desde);
        if (!prev.Pode)
        {
            Resultado = prev.Impedimento;
            _trocaPendente = null; PerguntaDeDono = "";
            return;
        }
        _trocaPendente = "trocar";
        PerguntaDeDono = prev.Resumo;
        NotificarTrocaDeDono();
    });
    private RelayCommand? _cmdConfirmarTroca;
    public RelayCommand ConfirmarTrocaDeDonoCommand => _cmdConfirmarTroca ??= new(() =>
    {
        // The owner is read from the selection again at confirmation time. The person selected now
        // is the one written, and without a selection or a pending preview nothing happens.
        if (EmEdicao is not { } alvo || DonoDaEscolha() is not { } dono || _trocaPendente is null) return;
        try
        {
            ExigirEscrita();
            if (_trocaPendente == "corrigir")
            {
                var feita = new CorrecaoDeDonoService(_conn).Executar(alvo.Conta.Id, dono);
                Resultado = $"«{feita.ContaNome}» agora é de {feita.DonoNovo}: "
                    + $"{BRABELIX.Vocabulario.Plural.De(feita.Lancamentos, "lançamento passou", "lançamentos passaram")} a contar para essa pessoa.";
            }
            else
            {
                // The date is parsed again and the preview re-run to get the names and the balance
                // for the message. `Executar` then closes the old account and returns the id of
                // the new one.
                var desde = BRABELIX.Vocabulario.DataDoDominio.LerParaIso(DataDaTroca);
                var svc = new MigracaoTitularidadeService(_conn);
                var prev = svc.Prever(alvo.Conta.Id, dono, desde!);
                var novaId = svc.Executar(alvo.Conta.Id, dono, desde!);
                var pt = CultureInfo.GetCultureInfo("pt-BR");
                Resultado = $"«{prev.ContaNome}» encerrou em {BRABELIX.Vocabulario.DataDoDominio.ParaTela(desde!)} e ficou com «{prev.DonoAntigo}»; "
                    + $"a conta nova (nº {novaId}) é de «{prev.DonoNovo}», com saldo inicial de {prev.SaldoQuePassa.ToString("N2", pt)}."
                    + (prev.AplicacoesQueFicam + prev.OperacoesQueFicam > 0 ? " As aplicações e operações ligadas à antiga continuam nela." : "");
            }
            // After either operation succeeds, the form is emptied and the list reloaded before
            // `ListaDeVolta` points it back at the edited account.
            EmEdicao = null;
            LimparTrocaDeDono();
            NovoNome = ""; NovaInstituicao = "";
            LimparCamposCartao(); LimparCamposBanco(); LimparCamposEntrada();
            Recarregar();
            AvisarListaDeVolta(alvo.Conta.Id);
        }
        catch (Exception e) { Resultado = e.Message; }
    });
    private RelayCommand? _cmdCancelarTroca;
    public RelayCommand CancelarTrocaDeDonoCommand => _cmdCancelarTroca ??= new(() =>
    {
        _trocaPendente = null;
        PerguntaDeDono = "";
        Resultado = "Nada mudou: o titular continua o mesmo.";
        NotificarTrocaDeDono();
    });
    private void SalvarEdicao(ContaLinha alvo)
    {
        // Clamped like the other type lookups, so a -1 index from the combo still resolves to a
        // valid type.
        var t = Tipos[Math.Clamp(_tipoEscolhido, 0, Tipos.Length - 1)];
        // Se o tipo da conta não está no combo, ele é mantido enquanto o combo estiver no índice em que a
        // tela abriu. Depois disso o combo passa a ser a fonte.
        var tipoValor = _tipoOriginalForaDoCombo is { } fora && _tipoEscolhido == _indiceAoComecarEdicao
            ? fora : t.Tipo;
        // Card fields are validated and then the entry mode; either failure returns before
        // anything is written.
        var (diaF, diaV, limite, erro) = LerCamposCartao(tipoValor);
        if (erro is not null) { Resultado = erro; return; }
        var entrada = LerEntrada();
        if (entrada.Aviso is not null) { Resultado = entrada.Aviso; return; }
        try
        {
            // `Editar` throws `InvalidOperationException` for a duplicate name, a currency change
            // on an account with history, or a card-to-account switch. The catch below shows that
            // message, and the steps after it do not run.
            Editar(alvo.Conta with {
                Nome = NovoNome.Trim(), Tipo = tipoValor,
                Moeda = string.IsNullOrWhiteSpace(NovaMoeda) ? "BRL" : NovaMoeda.Trim().ToUpperInvariant(),
                Instituicao = string.IsNullOrWhiteSpace(NovaInstituicao) ? null : NovaInstituicao.Trim(),
                InstituicaoId = _instituicaoEscolhida?.Id,
                Agencia = TipoEhBancario ? Opcional(NovaAgencia) : null,
                Numero = TipoEhBancario ? Opcional(NovoNumero) : null,
                DiaFechamento = diaF, DiaVencimento = diaV, Limite = limite });
            ExigirEscrita();
            // The country is kept only for foreign-currency accounts. Saving in reais clears any
            // stored country.
            _contas.DefinirPais(alvo.Conta.Id, MoedaEstrangeira ? CodigoDoPais : null);
            var sem = "";
            // Only an account with no owner in the database is given the selected person, and only
            // if the correction preview allows it. An account that has an owner keeps it here;
            // changing it goes through the correction or migration commands.
            if (DonoDaEscolha() is { } dono
                && _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@id", new { id = alvo.Conta.Id }) is null)
            {
                // Conta sem titular ganha a pessoa escolhida, se a correção puder ser feita.
                var svcE = new BRABELIX.Data.Services.CorrecaoDeDonoService(_conn);
                var prev = svcE.Prever(alvo.Conta.Id, dono);
                if (prev.Pode) { _contas.DefinirDono(alvo.Conta.Id, dono);
                    sem = " A conta não tinha titular: agora é de «" + _selecao.Nome + "» e entra na "
                        + "declaração dessa pessoa."; }
                else sem = " A conta segue sem titular: " + prev.Impedimento;
            }
            // A forma de entrada é gravada quando mudou — e sempre no Open Finance, por causa da data.
            var antiga = EntradaDaConta.Ler(_conn, alvo.Conta.Id);
            // The entry mode is written when it differs from the stored one, and every time for
            // Open Finance. Example: stored "mao" and chosen "mao" writes nothing; "of" and "of"
            // still calls `GravarEntrada`.
            var msgE = entrada.Forma is { } formaNova && (formaNova != antiga || formaNova == "of")
                ? GravarEntrada(alvo.Conta.Id, formaNova, entrada.DesdeIso)
                : "";
            Resultado = "«" + NovoNome.Trim() + "» alterada." + sem + msgE + GravarRemunerada(alvo.Conta.Id, false);
            NovaRemunerada = false;
            EmEdicao = null;
            NovoNome = ""; NovaInstituicao = "";
            LimparCamposCartao(); LimparCamposBanco(); LimparCamposEntrada();
            AvisarListaDeVolta(alvo.Conta.Id);
        }
        catch (Exception e) { Resultado = e.Message; }
    }
    private string? _resultado;

    /// <summary>
    /// A single message line shared by every action; each action overwrites it.
    /// </summary>
    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }
    public RelayCommand CriarCommand { get; }
    public RelayCommand<ContaLinha> AlterarCommand { get; }
    public RelayCommand<ContaLinha> ExcluirCommand { get; }
    // O passo de confirmar: não há desfazer.
    private long? _excluirPendente;
    public RelayCommand<ContaLinha> ConfirmarExcluirCommand { get; }
    public RelayCommand<ContaLinha> CancelarExcluirCommand { get; }
    // A recusa fica na linha da conta recusada, com o que a prende.
    private (long Id, string Razao, bool JuntaLiga, OQuePrendeAConta? Medida)? _recusaNaLinha;
    /// <summary>
    /// The id of the row showing the final "delete together" question, or null when no row is.
    /// </summary>
    private long? _confirmandoJunto;
    public RelayCommand<ContaLinha> ExcluirJuntoCommand { get; }
    public RelayCommand<ContaLinha> ConfirmarExcluirJuntoCommand { get; }
    private string _avisoContasRepetidas = "";
    public string AvisoContasRepetidas
    {
        get => _avisoContasRepetidas;
        // `TemAvisoContasRepetidas` depends on the text, so it is notified only when the text
        // changes.
        private set { if (SetProperty(ref _avisoContasRepetidas, value)) OnPropertyChanged(nameof(TemAvisoContasRepetidas)); }
    }

    public bool TemAvisoContasRepetidas => AvisoContasRepetidas.Length > 0;
    /// <summary>Duas contas com a mesma instituição, a mesma agência e o mesmo número são uma conta
    /// cadastrada duas vezes — ou uma conta conjunta, com um titular em cada. Sem agência ou número,
    /// a conta não entra na comparação.</summary>
    private string MontarAvisoContasRepetidas()
    {
        // Rows lacking either an agency or a number are left out. The group key is the catalogue
        // id when the institution was chosen from the list, otherwise the normalized name, plus
        // the normalized agency and number. Example: agencies "1234-5" and "12345" match. An
        // account with a catalogue id and one with only a typed name never share a group.
        var repetidas = Contas
            .Where(l => SoLetrasEDigitos(l.Conta.Agencia).Length > 0 && SoLetrasEDigitos(l.Conta.Numero).Length > 0)
            .GroupBy(l => (Inst: l.Conta.InstituicaoId is { } i ? $"{i}"
                    : SoLetrasEDigitos(l.Conta.Instituicao), Ag: SoLetrasEDigitos(l.Conta.Agencia), Num: SoLetrasEDigitos(l.Conta.Numero)))
            .Where(g => g.Count() > 1)
            .ToList();
        // An empty string hides the warning through `TemAvisoContasRepetidas`.
        if (repetidas.Count == 0) return "";
        return string.Join(" ", repetidas.Select(g =>
            $"{string.Join(" e ", g.Select(l => $"«{l.Conta.Nome}»{(l.DeQuem is { } q ? " (de " + q + ")" : "")}"))} "
          + $"têm a mesma agência e o mesmo número (ag. {g.First().Conta.Agencia} · conta {g.First().Conta.Numero}).")) + " "
          + "Se for a mesma conta cadastrada duas vezes, arquive uma; se for conta conjunta, com um titular em "
          + "cada, está certo assim.";
    }
    /// <summary>
    /// Keeps letters and digits and lowercases them; null becomes empty. Example: "Ag. 12.345-6"
    /// becomes "ag123456".
    /// </summary>
    internal static string SoLetrasEDigitos(string? s)
        => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(s ?? "", char.IsLetterOrDigit), char.ToLowerInvariant)));
    /// <summary>
    /// Unknown codes fall back to "em" followed by the code itself, so `SubtituloDoGrupo` still
    /// names any currency.
    /// </summary>
    internal static string EmMoeda(string moeda) => moeda switch
    {
        "BRL" => "em reais",
        "USD" => "em dólar",
        "EUR" => "em euro",
        _ => "em " + moeda
    };
    public RelayCommand<ContaLinha> ArquivarCommand { get; }
    public RelayCommand<ContaLinha> ReativarCommand { get; }
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdLigarUltimaCriada;
    public RelayCommand<ContaLinha> OcultarCommand { get; }
    public RelayCommand CancelarEdicaoCommand { get; }
    // O DONO NASCE NA CRIAÇÃO: a conta nasce da pessoa selecionada — a mesma escolha que os chips
    // do topo e a escolha em «Pessoas» gravam.
    public void CriarDoFormulario()
    {
        // The checks run in order: non-blank name, the name rule in `LimiteDeNome`, then a
        // selected person. The selection check comes before the edit branch, so saving an edit
        // also needs a selected person.
        if (string.IsNullOrWhiteSpace(NovoNome)) { Resultado = "Informe o nome da conta."; return; }
        if (BRABELIX.Data.Domain.LimiteDeNome.Recusa(NovoNome, "nome da conta") is { } recusaNome) { Resultado = recusaNome; return; }
        if (!_selecao.Tem)
        {
            Resultado = Pessoas.Count == 0
                ? "Cadastre uma pessoa primeiro (Cadastros › Pessoas e dependentes) — a conta nasce DELA."
                : "Escolha o titular da conta: a conta nasce dela.";
            return;
        }
        if (_emEdicao is { } aEditar) { SalvarEdicao(aEditar); return; }
        // Unlike `SalvarEdicao`, a new account always takes its type from the combo.
        var (tipoValor, _) = Tipos[Math.Clamp(_tipoEscolhido, 0, Tipos.Length - 1)];
        var (diaF, diaV, limite, erro) = LerCamposCartao(tipoValor);
        if (erro is not null) { Resultado = erro; return; }
        var entrada = LerEntrada();                    // valida a data antes de gravar a conta
        if (entrada.Aviso is not null) { Resultado = entrada.Aviso; return; }
        try
        {
            var nome = NovoNome.Trim();
            var moeda = string.IsNullOrWhiteSpace(NovaMoeda) ? "BRL" : NovaMoeda.Trim().ToUpperInvariant();
            var inst = string.IsNullOrWhiteSpace(NovaInstituicao) ? null : NovaInstituicao.Trim();
            var (dF, dV, lim) = (diaF, diaV, limite);
            var ag = TipoEhBancario ? Opcional(NovaAgencia) : null;
            var num = TipoEhBancario ? Opcional(NovoNumero) : null;
            // A instituição escolhida na lista; senão, o código do Bacen achado pelo nome digitado.
            var instChoice = InstituicaoEscolhida is { } escolhida ? (long?)escolhida.Id : IdDoBacenPeloNome(NovaInstituicao);
            // `Criar` rejects duplicates, inserts with the selected person as owner and reloads,
            // so the new row can be found in `Contas` a few lines below.
            var c = Criar(nome, tipoValor, moeda, inst, dF, dV, lim, ag, num, instChoice);
            // The country is written only for a foreign currency, after the account exists,
            // because it needs the new id.
            if (MoedaEstrangeira) { ExigirEscrita(); _contas.DefinirPais(c.Id, CodigoDoPais); }
            var msg = GravarEntrada(c.Id, entrada.Forma, entrada.DesdeIso);
            Resultado = $"Conta «{c.Nome}» criada — {Tipos.First(t => t.Tipo == tipoValor).Rotulo}, de {_selecao.Nome ?? ("pessoa " + _selecao.Id)}."
                + msg + GravarRemunerada(c.Id, true);
            NovaRemunerada = false;
            // Left open so the next account can be typed straight away.
            FormularioNovaAberto = true;
            UltimaCriada = Contas.FirstOrDefault(x => x.Conta.Id == c.Id);   // a conexão é oferecida abaixo
            NovoNome = ""; NovaInstituicao = "";
            LimparCamposCartao(); LimparCamposBanco(); LimparCamposEntrada();
            // Escolheu o Open Finance: a ligação da conta é aberta na hora.
            if (entrada.Forma == "of" && Navegar is not null
                && UltimaCriada is { PodeLigarAoOf: true })
                LigarAoOf(new[] { UltimaCriada.Conta.Id });
        }
        catch (Exception e) { Resultado = e.Message; }
    }

    /// <summary>Grava a forma de entrada escolhida. Uma conta já ligada ao Open Finance, com data
    /// gravada, mantém a data de onde já recebe.</summary>
    private string GravarEntrada(long contaId, string? forma, string? desdeIso)
    {
        // No decision means no write and no message. Forms other than Open Finance are written
        // with whatever date `LerEntrada` gave, which is null for them.
        if (forma is null) return "";
        ExigirEscrita();
        if (forma == "of")
        {
            // An account that is already linked and has a stored date gets the mode written with
            // no date, and is told how to bring earlier history. The date it already receives from
            // stays as it is.
            var ligadas = OpenFinanceViewModel.ContasLigadas(_conn);
            if (ligadas.Contains(contaId))
            {
                var atual = EntradaDaConta.DesdeParaTela(_conn, contaId);
                if (atual is { Length: > 0 })
                {
                    EntradaDaConta.Gravar(_conn, contaId, forma, null);
                    return " A conta já recebe o Open Finance desde " + atual + "; para trazer de antes, "
                           + "use «Conferir as ligações» na instituição dela e, no detalhe da conta, «Trazer o histórico desde».";
                }
            }
        }
        EntradaDaConta.Gravar(_conn, contaId, forma, desdeIso);
        return forma switch
        {
            "of" => " Os lançamentos chegam pelo Open Finance desde "
                    + BRABELIX.Vocabulario.DataDoDominio.ParaTela(desdeIso!) + ".",
            "arquivo" => " Os lançamentos chegam por arquivo, em Importar.",
            _ => " Os lançamentos são lançados à mão, no extrato da conta."
        };
    }

    /// <summary>O id no catálogo da instituição reconhecida pelo nome digitado, pelo código do Bacen.</summary>
    private long? IdDoBacenPeloNome(string? nome)
    {
        // Blank text or a name the recognizer does not know gives null. Otherwise the catalogue is
        // searched by code with leading zeros stripped on both sides, so "001" matches "1". An
        // all-zero code is excluded, and the lowest id wins.
        if (string.IsNullOrWhiteSpace(nome)) return null;
        var lido = ConciliacaoDoOpenFinance.InstituicaoNomeada(nome);
        if (lido is null) return null;
        try
        {
            return _conn.ExecuteScalar<long?>(
                "SELECT id FROM instituicao WHERE ltrim(codigo,'0') = ltrim(@c,'0') AND ltrim(@c,'0') <> '' ORDER BY id LIMIT 1",
                new { c = lido.Value.Item2 });                     // o catálogo antigo não tem a coluna
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
    }
    // Compartilhado: outras telas criam a conta por aqui, com as mesmas regras.
    public Conta Criar(string nome, string tipo, string moeda = "BRL", string? instituicao = null,
        int? diaFechamento = null, int? diaVencimento = null, decimal? limite = null, string? agencia = null, string? numero = null,
        long? instituicaoId = null)
    {
        // The duplicate rule is: an active account with the same trimmed name (case-insensitive),
        // the same type and the same owner. A null owner is compared as -1, so two ownerless
        // accounts with one name also collide. Archived accounts never block.
        ExigirEscrita();
        var dono = DonoDaEscolha();
        // A mesma conta (nome, tipo e titular) já ativa: recusa.
        if (_conn.ExecuteScalar<long>(
                "SELECT count(*) FROM conta WHERE ativa=1 AND lower(trim(nome))=lower(trim(@nome)) AND tipo=@tipo AND COALESCE(pessoa_id,-1)=COALESCE(@dono,-1)",
                new { nome, tipo, dono }) > 0)
            throw new InvalidOperationException("Já existe a conta «" + nome.Trim() + "» desse tipo para "
                + "essa pessoa. Use outro nome (a instituição ou a agência ajudam) ou edite a conta que já existe.");
        // The owner is read from the selection at insert time, the same source as the duplicate
        // check above.
        var conta = _contas.Inserir(Conta.Nova(nome, tipo, moeda, instituicao) with {
            DiaFechamento = diaFechamento, DiaVencimento = diaVencimento, Limite = limite,
            Agencia = agencia, Numero = numero, InstituicaoId = instituicaoId }, DonoDaEscolha());
        Recarregar();
        return conta;
    }
    /// <summary>
    /// Null when no person is selected. `Criar` then inserts with no owner, and the null and -1
    /// comparison applies.
    /// </summary>
    private long? DonoDaEscolha() => _selecao.Id;
    private ContaLinha? _ultimaCriada;
    public ContaLinha? UltimaCriada { get => _ultimaCriada; private set { if (SetProperty(ref _ultimaCriada, value)) { OnPropertyChanged(nameof(PodeLigarUltimaCriada)); OnPropertyChanged(nameof(RotuloLigarUltimaCriada)); } } }
    public bool EhOpenFinance => TipoPodeTerEntrada && EntradaDaConta.FormaDoIndice(_formaEscolhida) == "of";
    public bool PodeLigarUltimaCriada => UltimaCriada is { PodeLigarAoOf: true };
    /// <summary>
    /// The label names the institution only when the account's mode is Open Finance and it has an
    /// institution. Otherwise it offers a plain link action.
    /// </summary>
    public string RotuloLigarUltimaCriada =>
        UltimaCriada is { } u ? (EntradaDaConta.Ler(_conn, u.Conta.Id) == "of"
            && u.Conta.Instituicao is { Length: > 0 } instDaConta
                ? $"Autorizar «{instDaConta}» e ligar «{u.Conta.Nome}»"
                : $"Ligar «{u.Conta.Nome}» ao Open Finance agora") : "";
    /// <summary>
    /// Clears `UltimaCriada` after asking, so the offer below the form disappears.
    /// </summary>
    public RelayCommand LigarUltimaCriadaCommand => _cmdLigarUltimaCriada ??= new(() => { if (UltimaCriada is { } u) { LigarAoOf(new[] { u.Conta.Id }); UltimaCriada = null; } });
    public void LigarAoOf(IEnumerable<long> contas)
    {
        // The request reaches the Open Finance screen through static fields on
        // `OpenFinanceViewModel`, which it reads after `Navegar`. The institution requested is
        // that of the first listed account found in `Contas` that has a named institution.
        OpenFinanceViewModel.PedidoDeLigacao.Clear();
        OpenFinanceViewModel.PedidoDeLigacao.AddRange(contas);
        OpenFinanceViewModel.PedidoDeInstituicao = OpenFinanceViewModel.PedidoDeLigacao
            .Select(id => Contas.FirstOrDefault(l => l.Conta.Id == id)?.Conta)
            .Where(c => c is not null).Select(c => InstituicaoDaConta(c!))
            .FirstOrDefault(i => i != SemInstituicao);
        // `Navegar` returns null or empty on success and a text on failure. With no navigator, or
        // on failure, the user is told where to connect by hand, with the failure text appended.
        var falha = Navegar?.Invoke("tela.open-finance");
        if (Navegar is null || falha is { Length: > 0 })
            Resultado = "Use «Conectar ao Open Finance» (ou «Conferir as ligações») na instituição "
                        + "desta conta, aqui em Cadastros › Contas." + (falha is { Length: > 0 } ? " (" + falha + ")" : "");
    }

    public void DefinirDono(long contaId, long? pessoaId)
    {
        ExigirEscrita();
        _contas.DefinirDono(contaId, pessoaId);
        Recarregar();
    }

    /// <summary>
    /// The duplicate check excludes the account itself and takes the owner from the database, not
    /// from `c`, because an edit never changes the owner.
    /// </summary>
    public void Editar(Conta c)
    {
        ExigirEscrita();
        if (_conn.ExecuteScalar<long>(
                "SELECT count(*) FROM conta WHERE ativa=1 AND id<>@id AND lower(trim(nome))=lower(trim(@nome)) AND tipo=@tipo AND COALESCE(pessoa_id,-1)=COALESCE((SELECT pessoa_id FROM conta WHERE id=@id),-1)",
                new { id = c.Id, nome = c.Nome, tipo = c.Tipo }) > 0)
            throw new InvalidOperationException("Já existe outra conta «" + c.Nome.Trim() + "» desse tipo para essa pessoa. "
                + "Use outro nome (a instituição ou a agência ajudam).");
        // Com lançamentos, a moeda e o sentido (conta ou cartão) não mudam: o histórico mudaria de valor.
        var moedaAntiga = _conn.ExecuteScalar<string?>("SELECT moeda FROM conta WHERE id=@id", new { id = c.Id });
        // The currency comparison ignores case, so "usd" to "USD" is allowed. Any launch or stock
        // operation blocks a real currency change.
        if (moedaAntiga is not null && !string.Equals(moedaAntiga, c.Moeda, StringComparison.OrdinalIgnoreCase)
            && _conn.ExecuteScalar<long>(
                "SELECT (SELECT count(*) FROM lancamento WHERE conta_id=@id) + (SELECT count(*) FROM operacao WHERE conta_id=@id)",
                new { id = c.Id }) > 0)
            throw new InvalidOperationException($"A conta «{c.Nome.Trim()}» já tem lançamentos em {moedaAntiga}: a moeda não muda "
                + $"(o histórico inteiro passaria a valer em {c.Moeda}). Crie uma conta nova em {c.Moeda}.");
        var tipoAntigo = _conn.ExecuteScalar<string?>("SELECT tipo FROM conta WHERE id=@id", new { id = c.Id });
        // Only a crossing between card and non-card is blocked when there is history. Current to
        // savings, for example, is allowed.
        if (tipoAntigo is not null && (tipoAntigo == "cartao") != (c.Tipo == "cartao")
            && _conn.ExecuteScalar<long>(
                "SELECT (SELECT count(*) FROM lancamento WHERE conta_id=@id) + (SELECT count(*) FROM operacao WHERE conta_id=@id)",
                new { id = c.Id }) > 0)
            throw new InvalidOperationException($"A conta «{c.Nome.Trim()}» já tem lançamentos: ela não passa de "
                + $"{(tipoAntigo == "cartao" ? "cartão de crédito" : "conta")} a {(c.Tipo == "cartao" ? "cartão de crédito" : "conta")} "
                + "(o histórico mudaria de sentido). Crie uma conta nova do tipo certo.");
        _contas.Atualizar(c);
        Recarregar();
    }

    public void ExcluirLinha(ContaLinha linha)
    {
        // Editing of this account ends first, so the form cannot later save into a deleted row.
        if (_emEdicao?.Conta.Id == linha.Conta.Id) EmEdicao = null;
        _recusaNaLinha = null;
        _confirmandoJunto = null;
        try
        {
            // Launches or scheduled items rule out a plain delete. The refusal stored in
            // `_recusaNaLinha` carries the measurement, and `Recarregar` draws it on the row
            // together with the "delete together" option when allowed.
            if (_contas.TemLancamentos(linha.Conta.Id) || _contas.TemPrevistos(linha.Conta.Id))
            {
                var medida = new ExclusaoDeContaJunto(_conn).Medir(linha.Conta.Id);
                var porque = medida.Lancamentos > 0
                    ? "Com lançamentos ela não pode ser excluída sozinha: o histórico dela é dado da declaração."
                    : "Com agenda apontando para ela (compromissos ou séries), ela não pode ser excluída sozinha.";
                // Three ways out. If joint deletion is not allowed, only archiving is offered. If
                // it is allowed and the account is active, archiving or deleting together. If it
                // is allowed and the account is already archived, only deleting together.
                var saida = !medida.PodeExcluirJunto
                    ? " «Excluir junto» não serve aqui: " + medida.Impedimento + ". Arquive-a: ela some das escolhas e o passado "
                      + "fica de pé (use «Arquivar» nesta mesma linha)."
                    : linha.Conta.Ativa
                        ? " Arquive-a para guardar o passado (ela some das escolhas e o passado fica de pé, pelo «Arquivar» nesta "
                          + "mesma linha), ou use «Excluir junto» para apagar a conta e o que falta, de vez."
                        : " Ela já está arquivada e o passado fica de pé; para apagar a conta e o que falta, de vez, use «Excluir junto».";
                var recusa = $"Não dá para excluir «{linha.Conta.Nome}»: {medida.Verbo} {medida.Falta}. {porque}{saida}";
                Resultado = recusa;
                _recusaNaLinha = (linha.Conta.Id, recusa, medida.PodeExcluirJunto, medida);
                return;
            }
            // Other tables that still point at the account block deletion. The refusal has no
            // joint option, because `JuntaLiga` is false.
            var quem = QuemUsaAConta(linha.Conta.Id);
            if (quem is { Length: > 0 })
            {
                var recusa = $"«{linha.Conta.Nome}» não pode ser excluída: {quem} apontam para ela. Arquive-a (ela some das "
                    + "escolhas e o histórico fica) ou mova esses registros para outra conta antes.";
                Resultado = recusa;
                _recusaNaLinha = (linha.Conta.Id, recusa, false, null);
            }
            else
            {
                Excluir(linha.Conta.Id);
                Resultado = "«" + linha.Conta.Nome + "» excluída.";
            }
        }
        catch (Exception e) { Resultado = e.Message; }
    }

    /// <summary>
    /// Used only to add a warning to the joint-deletion question that the other side of each
    /// transfer changes too.
    /// </summary>
    private bool TemTransferencia(long contaId) =>
        _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM lancamento WHERE conta_id=@contaId AND transferencia_id IS NOT NULL", new { contaId }) > 0;

    public void ExcluirJunto(ContaLinha linha)
    {
        try
        {
            ExigirEscrita();
            // Returns how many launches and agenda items were removed. The message lists only the
            // non-zero counts.
            var (lancamentos, compromissos) = new ExclusaoDeContaJunto(_conn).Excluir(linha.Conta.Id);
            _recusaNaLinha = null;
            _confirmandoJunto = null;
            var partes = new List<string>();
            if (lancamentos > 0) partes.Add(Plural.De(lancamentos, "lançamento", "lançamentos"));
            if (compromissos > 0) partes.Add(Plural.De(compromissos, "compromisso da agenda", "compromissos da agenda"));
            Resultado = $"«{linha.Conta.Nome}» excluída, com {string.Join(" e ", partes)}.";
        }
        catch (Exception e)
        {
            _confirmandoJunto = null;
            // A domain refusal shows its own message; any other error becomes a database message
            // that says nothing was deleted. The row keeps its refusal with `JuntaLiga` false, so
            // the "delete together" button disappears while the measurement is kept.
            var falha = e is InvalidOperationException ? e.Message : "Nada foi excluído: " + MensagemDeErroDaBase.Para(e, "gravação");
            Resultado = falha;
            if (_recusaNaLinha is { } r && r.Id == linha.Conta.Id)
                _recusaNaLinha = (r.Id, falha, false, r.Medida);
        }
    }

    /// <summary>Os registros de outras tabelas que apontam para a conta, por extenso.</summary>
    private string QuemUsaAConta(long contaId)
    {
        var partes = new List<string>();
        foreach (var tabela in NomesDosVinculos.Keys
                     .Where(t => _conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info(@t) WHERE name='conta_id'", new { t }) > 0)
                     .ToList())
        {
            var n = _conn.ExecuteScalar<long>("SELECT count(*) FROM \"" + tabela + "\" WHERE conta_id=@contaId", new { contaId });
            if (n == 0) continue;
            var (um, varios) = NomesDosVinculos[tabela];
            partes.Add(Plural.De((int)n, um, varios));
        }
        return string.Join(", ", partes);
    }

    public void Arquivar(long id)
    {
        ExigirEscrita();
        _contas.DefinirAtiva(id, false, null);
        Recarregar();
    }

    public void Reativar(long id)
    {
        ExigirEscrita();
        _contas.DefinirAtiva(id, true, null);
        Recarregar();
    }

    public void OcultarLinha(ContaLinha linha)
    {
        try
        {
            ExigirEscrita();
            // Toggles the account's hidden flag. The message states that a hidden account still
            // counts in the consolidated total.
            var ocultar = !linha.Conta.Oculta;
            _contas.DefinirOculta(linha.Conta.Id, ocultar);
            Resultado = ocultar
                ? "«" + linha.Nome + "» OCULTA: some da lateral e das escolhas, mas continua SOMADA no consolidado — o cockpit diz «oculta»."
                : "«" + linha.Nome + "» volta a aparecer na lateral e nas escolhas.";
            Recarregar();
        }
        catch (Exception e) { Resultado = e.Message; }
    }

    public void ArquivarLinha(ContaLinha linha)
    {
        // Archiving is one of the ways out that a refusal offers, so that row's refusal and any
        // joint question are cleared first.
        if (_recusaNaLinha?.Id == linha.Conta.Id)
        {
            _recusaNaLinha = null;
            _confirmandoJunto = null;
        }
        try
        {
            ExigirEscrita();
            Arquivar(linha.Conta.Id);
            Resultado = "«" + linha.Conta.Nome + "» arquivada — some das escolhas de lançamento novo, e o passado fica de pé. "
                + "Ela CONTINUA no saldo consolidado, e o total declara que ela entrou (esconder é arrumação, não muda patrimônio). "
                + "«Reativar» a traz de volta.";
        }
        catch (Exception e) { Resultado = e.Message; }
    }

    public void ReativarLinha(ContaLinha linha)
    {
        try
        {
            ExigirEscrita();
            Reativar(linha.Conta.Id);
            Resultado = "«" + linha.Conta.Nome + "» reativada — volta às escolhas de lançamento novo (ela nunca saiu do total).";
        }
        catch (Exception e) { Resultado = e.Message; }
    }

    public bool Excluir(long id)
    {
        ExigirEscrita();
        // Returns false without deleting when the account has launches or schedule. Only these two
        // are checked here.
        if (_contas.TemLancamentos(id) || _contas.TemPrevistos(id)) return false;
        _contas.Excluir(id);
        // Drops the "link to Open Finance" offer when it was for this account.
        if (UltimaCriada?.Conta.Id == id) UltimaCriada = null;   // não oferece ligar a conta que saiu
        Recarregar();
        return true;
    }

    public RelayCommand<ContaLinha> LigarAoOfCommand { get; }
    public RelayCommand<ContaLinha> DesligarDoOfCommand { get; }
    public Func<string, string?>? Navegar { get; set; }
    public bool Vazio => Contas.Count == 0;
    public bool FormularioNovaAberto
    {
        get => _formularioNovaAberto;
        set { if (SetProperty(ref _formularioNovaAberto, value)) OnPropertyChanged(nameof(FormularioVisivel)); }
    }
    /// <summary>
    /// The form is forced open when there are no accounts at all, so the first one can be created.
    /// </summary>
    public bool FormularioVisivel => FormularioNovaAberto || EstaEditando || Vazio;
    /// <summary>
    /// Counts only rows whose account is active.
    /// </summary>
    public string QuantasFmt => Plural.De(Contas.Count(c => c.Conta.Ativa), "conta ativa", "contas ativas");
    public string SaldoConsolidadoFmt => _extrato.SaldoConsolidadoDeHoje(_hojeIso).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    public string MensagemVazio => "Nenhuma conta cadastrada. Crie a primeira para começar a lançar.";
    public ContaLinha? Selecionada
    {
        get => _selecionada;
        set
        {
            // `Selecionado` carries the chosen account as a generic item for other panels, and the
            // lives text follows the selected row.
            SetProperty(ref _selecionada, value);
            OnPropertyChanged(nameof(Selecionado));
            OnPropertyChanged(nameof(VidasDaSelecionadaTxt));
        }
    }
    public string VidasDaSelecionadaTxt => _selecionada?.HistoricoDeVidas ?? "";
    public ItemSelecionado? Selecionado =>
        _selecionada is null ? null : new ItemSelecionado("conta", _selecionada.Conta.Id, _selecionada.Nome, null);
    public IReadOnlyList<string> RotulosDeMoeda => BRABELIX.Vocabulario.CatalogoDeMoedas.Semente.Select(m => m.Rotulo).ToList();
    // A moeda pode ser outra que não o real: criar a conta sem moeda deixaria o lançamento
    // gravado com o padrão, sem escolha da pessoa.
    public int MoedaEscolhida
    {
        // The combo works by catalogue index, while the stored value is the currency code, so both
        // directions go through the catalogue.
        get => BRABELIX.Vocabulario.CatalogoDeMoedas.IndiceDe(_novaMoeda);
        set => NovaMoeda = BRABELIX.Vocabulario.CatalogoDeMoedas.IsoDe(value);
    }
    public ContasViewModel Sobre(ItemSelecionado? sobre)
    {
        // Only "grupo" items filter the list; an id of 0 means the group of accounts with no
        // owner. Returning `this` lets the caller chain.
        if (sobre is { Tipo: "grupo" } g)
            FiltrarGrupo(g.Id != 0 ? g.Id : (long?)null, g.Rotulo);
        return this;
    }
    public void FiltrarGrupo(long? dono, string nome)
    {
        // The group is found by owner and name in the patrimony tree. A group that is not found
        // gives an empty id set, so the list shows nothing and the total reads "R$ 0,00".
        var g = ArvoreDoPatrimonio.Projetar(_conn, _hojeIso)
            .Where(e => e.PessoaId == dono)
            .SelectMany(e => e.Grupos).FirstOrDefault(grupo => grupo.Nome == nome);
        _filtroGrupo = (dono, nome, g is null ? new HashSet<long>() : g.Contas.Select(c => c.Id).ToHashSet(), g?.TotalFmt ?? "R$ 0,00");
        Recarregar();
    }
    public bool TemFiltro => _filtroGrupo is not null;
    public string FiltroGrupoTxt => _filtroGrupo is { } f
        ? $"Grupo {f.Nome} — {(f.Dono is { } d ? (Pessoas.FirstOrDefault(p => p.Id == d)?.Nome ?? $"pessoa {d}") : "não vinculadas")}: {Plural.De(Contas.Count, "conta", "contas")} · total {f.Total}"
        : "";
    private RelayCommand? _cmdLimparFiltroCommand;
    public RelayCommand LimparFiltroCommand => _cmdLimparFiltroCommand ??= new(() => { _filtroGrupo = null; Recarregar(); });
    private static string VozDa(System.Collections.Generic.IReadOnlyList<BRABELIX.App.Services.PontoDaSerie> serie, string moeda)
        => BRABELIX.App.Services.Graficos.DescreverLinhaCurta(serie, v => BRABELIX.App.Services.DinheiroDaConta.NaMoeda(v, moeda));
    // Só o cartão tem fatura: as outras linhas não perguntam.
    private BRABELIX.Data.Services.CartaoDesenhado? DesenhoDoCartao(long contaId)
    {
        // A database error gives no drawing, so a card whose invoice cannot be drawn is still
        // listed.
        try { return new BRABELIX.Data.Services.FaturaCartaoService(_conn).Desenho(contaId, _hojeIso); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
    }
    public void Recarregar()
    {
        // A seleção sobrevive ao recarregar: salvar, alterar e arquivar recriam a lista.
        var idSel = _selecionada?.Conta.Id;
        Contas.Clear();
        // Balances are fetched in one batch and indexed by account id. The lookup below falls back
        // to a single query per account.
        var hoje = _extrato.SaldosPorContaDeHoje(_hojeIso).ToDictionary(s => s.Conta.Id);
        // De quem é cada conta, pela árvore do patrimônio (só quando a conta é de uma pessoa).
        var deQuem = ArvoreDoPatrimonio.Projetar(_conn, _hojeIso)
            .SelectMany(e => e.Grupos.SelectMany(g => g.Contas).Select(c => (Conta: c.Id, Dono: e.PessoaId, Rotulo: e.Rotulo)))
            .GroupBy(x => x.Conta)
            .ToDictionary(g => g.Key, g => g.First().Dono is not null ? g.First().Rotulo : null);
        var ligadas = OpenFinanceViewModel.ContasLigadas(_conn);
        var logos = LogosDasInstituicoes.Ler(_conn);
        // Each line covers 90 days ending today and starts from the batch balances.
        var series = LinhaCurtaDoSaldo.Series(_conn, hoje.ToDictionary(kv => kv.Key, kv => kv.Value.Saldo), _hojeIso, 90);
        foreach (var c in _contas.Listar().Where(c => _filtroGrupo is not { } f || f.Ids.Contains(c.Id)))
        {
            // Conta sem saldo calculado no lote cai aqui, sozinha.
            var saldo = hoje.TryGetValue(c.Id, out var s) ? s.Saldo : _extrato.SaldoContaDeHoje(c.Id, _hojeIso);
            var recusa = _recusaNaLinha is { } rz && rz.Id == c.Id ? rz.Razao : null;
            var juntaLiga = _recusaNaLinha is { } rj && rj.JuntaLiga && rj.Id == c.Id;
            var confirmando = _confirmandoJunto == c.Id;
            // The final question appears only on the row being confirmed, and only when its stored
            // refusal has a measurement to name what will be deleted.
            var perguntaJunto = confirmando && _recusaNaLinha is { } rm && rm.Medida is { } medida && rm.Id == c.Id
                ? $"Excluir «{c.Nome}» e {medida.Falta}, de vez? Não há como desfazer."
                  + (TemTransferencia(c.Id) ? " As transferências saem das duas contas: a outra conta também muda." : "")
                : null;
            Contas.Add(new ContaLinha(c, saldo, PodeEscreverAgora, s?.SaldoBrl, s?.Cotacao,
                _excluirPendente == c.Id ? "Excluir «" + c.Nome + "»? Ela não tem lançamentos nem "
                    + "agenda — sai de vez." : null,
                deQuem.TryGetValue(c.Id, out var rotulo) ? rotulo : null,
                ligadas.Contains(c.Id),
                recusa,
                juntaLiga,
                perguntaJunto,
                confirmando ? "Sim, excluir a conta e o que falta" : null,
                logos.DaConta(c.Id),
                series.TryGetValue(c.Id, out var serie) ? Graficos.LinhaCurta(serie, VozDa(serie, c.Moeda), Graficos.LarguraDaLinhaCurta, Graficos.AlturaDaLinhaCurta) : null,
                serie is null ? "" : VozDa(serie, c.Moeda),
                c.Tipo == "cartao" ? DesenhoDoCartao(c.Id) : null));
        }
        // Re-sorting and adding headers must come before the duplicate warning and the selection
        // restore, because both read the final `Contas`.
        AgruparPorInstituicao();
        AvisoContasRepetidas = MontarAvisoContasRepetidas();
        // The selection is found again by id. If the account is no longer listed, `Selecionada`
        // becomes null.
        if (idSel is { } sel)
            Selecionada = Contas.FirstOrDefault(l => l.Conta.Id == sel);
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(QuantasFmt));
        OnPropertyChanged(nameof(SaldoConsolidadoFmt));
        OnPropertyChanged(nameof(FormularioVisivel));
        OnPropertyChanged(nameof(PodeCriarConta));       // a seleção não liga por eventos
        OnPropertyChanged(nameof(MotivoCriar));
        OnPropertyChanged(nameof(MensagemVazio));
        OnPropertyChanged(nameof(TemFiltro));
        OnPropertyChanged(nameof(FiltroGrupoTxt));
    }
    /// <summary>As pessoas ativas do cadastro, pelo nome.</summary>
    public IReadOnlyList<PessoaParaEscolha> Pessoas
    {
        get
        {
            // Queried on every read, and any error yields an empty list. Only active people
            // appear, sorted by name.
            try
            {
                return _conn.Query<PessoaParaEscolha>(
                    "SELECT id AS Id, nome AS Nome FROM pessoa WHERE estado_ciclo='ativa' ORDER BY nome").ToList();
            }
            catch { return Array.Empty<PessoaParaEscolha>(); }
        }
    }
    public IReadOnlyList<string> NomesDeDono => Pessoas.Select(p => p.Nome).ToList();
    // O índice no combo de titular é o da pessoa da seleção compartilhada — a mesma escolha da lateral.
    public int DonoEscolhido
    {
        get
        {
            // Gives -1 when no one is selected, or when the selected person is not among the
            // active people.
            var achada = Pessoas.Select((p, idx) => (p, idx)).FirstOrDefault(x => x.p.Id == _selecao.Id);
            if (!_selecao.Id.HasValue) return -1;
            return achada.p is not null ? achada.idx : -1;
        }
        set
        {
            var pessoas = Pessoas;
            // Any index outside the list clears the shared selection; for example, -1 from an
            // emptied combo clears it. A valid index sets it for every screen that shares the
            // selection.
            if (value < 0 || value >= pessoas.Count) _selecao.Limpar();
            else _selecao.Definir(pessoas[value].Id, pessoas[value].Nome);
            AvisarSelecao();
        }
    }
    private void AvisarSelecao()
    {
        // Raises every property derived from the selected person. It is also the handler attached
        // to `_selecao.Mudou` in the constructor.
        foreach (var n in new[] { nameof(DonoEscolhido), nameof(TemPessoaSelecionada),
            nameof(ExplicacaoDoDono), nameof(PodeCriarConta), nameof(MotivoCriar),
            nameof(MostraTrocaDeDono), nameof(VozDaTrocaDeDono) })
            OnPropertyChanged(n);
    }
    public string ExplicacaoDoDono =>
        (!_selecao.Tem
            ? "Escolha o titular da conta no campo «Titular» (ou clique numa pessoa na lateral). "
              + "O titular é o que a declaração precisa saber."
            : $"A conta nasce de «{_selecao.Nome ?? $"pessoa {_selecao.Id}"}». Trocar aqui é o "
              + "mesmo que clicar na pessoa na lateral — é a mesma escolha.")
        + " " + RecadoDaContaConjunta;
    public bool TemPessoaSelecionada => _selecao.Tem;
    /// <summary>
    /// Requires writing to be allowed, plus either an edit in progress or a selected person.
    /// </summary>
    public bool PodeCriarConta => PodeEscreverAgora && (EstaEditando || _selecao.Tem);
    public string MotivoCriar
    {
        get
        {
            if (!PodeEscreverAgora) return MotivoDaEscrita;
            if (!EstaEditando && !_selecao.Tem)
                return Pessoas.Count == 0
                    ? "Cadastre uma pessoa primeiro (Cadastros › Pessoas e dependentes) — a conta nasce DELA."
                    : "Escolha o titular da conta: a conta nasce dela.";
            return "";
        }
    }
    public IReadOnlyList<string> RotulosDeTipo => Tipos.Select(t => t.Rotulo).ToList();
    // Grupos da lista, na ordem do negócio: contas e cartões; bolsa e aplicações; exterior;
    // dinheiro; bens e veículos; o resto. Mapeamento pelo tipo.
    public static (int Ordem, string Titulo) GrupoDaLista(string tipo) =>
        tipo switch
        {
            "corrente" or "poupanca" => (0, "Contas e poupanças"),
            "cartao" => (1, "Cartões"),
            "corretora" or "investimento" => (2, "Investimentos"),
            "exterior" => (3, "Exterior"),
            "dinheiro" => (4, "Dinheiro"),
            "imovel" or "veiculo" => (5, "Bens"),
            _ => (6, "Outras")
        };
    private void AgruparPorTipo()
    {
        // `OrderBy` is stable, so rows keep their earlier order within a group. Only the first row
        // of each group gets the title.
        var ordenadas = Contas.OrderBy(l => GrupoDaLista(l.Conta.Tipo).Ordem).ToList();
        Contas.Clear();
        string? ultimo = null;
        foreach (var l in ordenadas)
        {
            var (_, titulo) = GrupoDaLista(l.Conta.Tipo);
            Contas.Add(titulo == ultimo ? l : l with { TituloDoGrupo = titulo });
            ultimo = titulo;
        }
    }

    public static string IconeDoTipo(string tipo) => tipo switch
    {
        "corrente" or "poupanca" => "🏦",
        "cartao" => "💳",
        "corretora" => "📈",
        "investimento" => "💰",
        "exterior" => "🌎",
        "dinheiro" => "👛",
        "imovel" => "🏠",
        "veiculo" => "🚗",
        _ => "📁"
    };

    /// <summary>As instituições do catálogo que casam com o nome digitado.</summary>
    public ObservableCollection<Instituicao> InstituicoesSugeridas { get; } = new();

    public static string InstituicaoDaConta(Conta c)
    {
        // Trimmed before the check, so "  " counts as no institution and the grouping uses the
        // trimmed name.
        var inst = c.Instituicao?.Trim();
        return inst is { Length: > 0 } ? inst : SemInstituicao;
    }

    /// <summary>
    /// Exterior is included here, though `TipoPodeTerEntrada` does not offer the entry choice for
    /// it.
    /// </summary>
    public static bool TipoRecebeOpenFinance(string tipo) => tipo is "corrente" or "poupanca" or "cartao" or "exterior";

    /// <summary>«3 contas», ou, com mais de uma moeda, «3 contas · 2 em reais e 1 em dólar».</summary>
    public static string SubtituloDoGrupo(IReadOnlyList<Conta> contas)
    {
        // Example: two accounts in reais and one in dollars give "3 contas · 2 em reais e 1 em
        // dólar". Reais always come first, then other currencies in ordinal order. With a single
        // currency only the total is returned.
        var total = Plural.De(contas.Count, "conta", "contas");
        var porMoeda = contas
            .GroupBy(c => OpenFinanceViewModel.MoedaNormal(c.Moeda))
            .OrderBy(g => g.Key == "BRL" ? 0 : 1)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
        if (porMoeda.Count <= 1) return total;
        var partes = porMoeda.Select(g => $"{g.Count()} {EmMoeda(g.Key)}").ToList();
        return total + " · " + (partes.Count == 2
            ? partes[0] + " e " + partes[1]
            : string.Join(", ", partes.Take(partes.Count - 1)) + " e " + partes[^1]);
    }

    // A lista agrupada por instituição (as sem instituição por último), com um cabeçalho por grupo.
    private readonly List<CabecalhoDaInstituicao> _cabecalhos = new();
    private void AgruparPorInstituicao()
    {
        // Named institutions come before "Sem instituição", sorted in pt-BR order ignoring case
        // and accents, then by type group within each institution.
        var ordenadas = Contas
            .OrderBy(l => InstituicaoDaConta(l.Conta) == SemInstituicao ? 1 : 0)
            .ThenBy(l => InstituicaoDaConta(l.Conta),
                StringComparer.Create(CultureInfo.GetCultureInfo("pt-BR"), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace))
            .ThenBy(l => GrupoDaLista(l.Conta.Tipo).Ordem)
            .ToList();
        Contas.Clear();
        _cabecalhos.Clear();
        string? anterior = null;
        foreach (var l in ordenadas)
        {
            var inst = InstituicaoDaConta(l.Conta);
            // The first row of each institution carries the title and a header that holds all of
            // that institution's accounts. The header list is rebuilt from scratch, so the
            // situations are refreshed right after.
            if (inst != anterior)
            {
                var doGrupo = ordenadas.Where(x => InstituicaoDaConta(x.Conta) == inst).Select(x => x.Conta).ToList();
                var cab = new CabecalhoDaInstituicao(inst, inst != SemInstituicao, doGrupo);
                _cabecalhos.Add(cab);
                Contas.Add(l with { TituloDoGrupo = inst, Grupo = cab });
            }
            else Contas.Add(l);
            anterior = inst;
        }
        AtualizarSituacoesDoOf();
    }
    public IReadOnlyList<CabecalhoDaInstituicao> Cabecalhos => _cabecalhos;

    public static bool DaConexao(string instituicao, string conector) =>
        OpenFinanceViewModel.MesmaInstituicao(instituicao, conector) || OpenFinanceViewModel.DaMesmaInstituicao(instituicao, conector);

    public Func<IReadOnlyList<ItemOf>>? ConexoesConhecidas { get; set; }
    private IReadOnlyList<ItemOf> Conexoes()
    {
        // An injected provider wins; otherwise the last list kept statically by
        // `OpenFinanceViewModel`. A null list becomes empty.
        IReadOnlyList<ItemOf>? lista = ConexoesConhecidas is { } f ? f() : OpenFinanceViewModel.UltimasConexoes;
        return lista ?? Array.Empty<ItemOf>();
    }
    public Func<(int, int)?>? ContagemDoOf { get; set; }
    private (int, int)? Contagem() => ContagemDoOf is { } f ? f() : OpenFinanceViewModel.UltimaContagem;

    private Action? _pararDeOuvir;
    private AndamentoDaAtualizacao _andamento = new(null);
    public AndamentoDaAtualizacao Andamento
    {
        get => _andamento;
        set
        {
            // The same instance is ignored, so listeners are not rewired.
            if (ReferenceEquals(_andamento, value)) return;
            _andamento = value;
            OuvirOAndamento();
            AtualizarSituacoesDoOf();
        }
    }

    public void AtualizarSituacoesDoOf()
    {
        var conexoes = Conexoes();
        var andamento = Andamento;
        foreach (var cab in _cabecalhos)
        {
            var daInstituicao = conexoes.Where(i => DaConexao(cab.Nome, i.Conector)).ToList();
            // `Conectada` needs a named institution and at least one matching connection, matched
            // by `DaConexao` on the connector name.
            cab.Conectada = cab.TemInstituicao && daInstituicao.Count > 0;
            cab.AvisoDaPluggy = AvisoDaPluggy.Frase(daInstituicao.SelectMany(i => i.Incidentes ?? Array.Empty<IncidenteOf>()).ToList());
            var doAndamento = andamento.Conexoes.Count > 0 ? andamento.SituacaoDe(conector => DaConexao(cab.Nome, conector)) : null;
            // Priority order: no institution gives an empty situation; live progress wins next; no
            // connection says "not connected" only when the header can be linked; any connection
            // in an error-like status asks for a gesture; otherwise the last update time is shown.
            // Example: status "outdated" uppercases to a match.
            cab.Situacao = !cab.TemInstituicao ? ""
                : doAndamento is not null ? doAndamento
                : daInstituicao.Count == 0 ? (cab.PodeLigar ? "Não conectada ao Open Finance" : "")
                : daInstituicao.Any(i => (i.Status ?? "").ToUpperInvariant()
                        is "LOGIN_ERROR" or "WAITING_USER_INPUT" or "INVALID_CREDENTIALS" or "OUTDATED" or "ERROR")
                    ? "Conectada · pede um gesto"
                    : "Conectada · " + QuandoAtualizou(daInstituicao);
        }
        foreach (var n in new[] { nameof(ConexoesOfFmt), nameof(ConexoesOfNota), nameof(SituacaoDoOf), nameof(SeloDoOf),
                                  nameof(AtualizandoOf), nameof(ParadoOf), nameof(PercentualDoOf), nameof(TemOpenFinance) })
            OnPropertyChanged(n);
    }

    private string QuandoAtualizou(IReadOnlyList<ItemOf> conexoes)
    {
        // Each timestamp is parsed with the invariant culture, treated as UTC when it has no
        // offset, and converted to local time. `Max` over nullable values ignores failed parses;
        // if all fail, the result is null.
        var ultima = conexoes
            .Select(i => DateTimeOffset.TryParse(i.AtualizadoEm, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var quando)
                ? quando.ToLocalTime() : (DateTimeOffset?)null)
            .Where(d => d.HasValue)
            .Max();
        if (ultima is not { } u) return "ainda sem atualização";
        // Compared with the screen's fixed day. Example: an update today at 09:15 gives "em dia às
        // 09:15"; any other day shows day, month and time.
        return u.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == _hojeIso
            ? "em dia às " + u.ToString("HH:mm", CultureInfo.InvariantCulture)
            : "atualizada em " + u.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// `Item1` is the number of connections in use and `Item2` the plan total. Without a count, the
    /// connections are simply counted.
    /// </summary>
    public string ConexoesOfFmt => Contagem() is { } c
        ? $"{c.Item1} de {c.Item2} em uso"
        : Plural.De(Conexoes().Count, "conectada", "conectadas");

    public string ConexoesOfNota
    {
        get
        {
            var nomes = Conexoes().Select(i => i.Conector).Where(n => n is { Length: > 0 })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var quais = nomes.Count == 0 ? "nenhuma instituição conectada"
                : nomes.Count == 1 ? nomes[0]
                : string.Join(", ", nomes.Take(nomes.Count - 1)) + " e " + nomes[^1];
            if (Contagem() is not { } c) return quais + " · o plano aparece depois de «Atualizar tudo»";
            // Free slots are the total minus those in use, never below zero. Example: 3 of 5 gives
            // "2 livres".
            return $"{Math.Max(0, c.Item2 - c.Item1)} livres no seu plano · {quais}";
        }
    }

    public bool TemOpenFinance => Conexoes().Count > 0 || _cabecalhos.Any(c => c.PodeLigar);
    public bool AtualizandoOf => Andamento.EmCurso;
    public bool ParadoOf => !AtualizandoOf;
    public string SeloDoOf => AtualizandoOf ? "Atualizando" : Conexoes().Count != 0 ? "Em dia" : "Sem conexão";
    public double PercentualDoOf => Andamento.Percentual ?? 0;

    public string SituacaoDoOf
    {
        get
        {
            var andamento = Andamento;
            // During an update, or once progress holds at least one ready connection, the progress
            // sentence replaces the per-institution summary.
            if (andamento.EmCurso || (andamento.Conexoes.Count > 0 && andamento.Prontas > 0))
                return "Open Finance: " + andamento.Frase();
            var conectadas = _cabecalhos.Where(c => c.Conectada).Select(c => c.Nome).ToList();
            var faltam = _cabecalhos.Where(c => !c.Conectada && c.PodeLigar).Select(c => c.Nome).ToList();
            static string Lista(List<string> l) =>
                l.Count == 1 ? l[0] : string.Join(", ", l.Take(l.Count - 1)) + " e " + l[^1];
            return "Open Finance: "
                + (conectadas.Count == 0
                    ? "nenhuma instituição conectada ainda."
                    : Lista(conectadas) + (conectadas.Count == 1 ? " conectada." : " conectadas."))
                + (faltam.Count == 0
                    ? ""
                    : " " + Lista(faltam) + (faltam.Count == 1 ? " ainda não está conectada." : " ainda não estão conectadas."));
        }
    }

    public Func<Task>? AtualizarOpenFinance { get; set; }
    public Action? CancelarOpenFinance { get; set; }

    private RelayCommand<CabecalhoDaInstituicao>? _cmdAbrirInstituicao;
    public RelayCommand<CabecalhoDaInstituicao> AbrirInstituicaoNoOfCommand => _cmdAbrirInstituicao ??= new(cab =>
    {
        // Clears any pending account ids, so the Open Finance screen opens on the institution
        // alone.
        if (cab is null || !cab.TemInstituicao) return;
        OpenFinanceViewModel.PedidoDeLigacao.Clear();
        OpenFinanceViewModel.PedidoDeInstituicao = cab.Nome;
        var falha = Navegar?.Invoke("tela.open-finance");
        if (Navegar is null || falha is { Length: > 0 })
            Resultado = "Não deu para abrir o Open Finance de " + cab.Nome + " agora."
                        + (falha is { Length: > 0 } ? " (" + falha + ")" : "");
    });

    private AsyncRelayCommand? _cmdAtualizarOf;
    public AsyncRelayCommand AtualizarTudoDoOfCommand => _cmdAtualizarOf ??= new(async () =>
    {
        if (AtualizarOpenFinance is null)
        {
            Resultado = "O «Atualizar tudo» do Open Finance não está disponível nesta sessão.";
            return;
        }
        // Any failure except out-of-memory becomes a message. The header situations are refreshed
        // after either outcome.
        try { await AtualizarOpenFinance(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Resultado = "A atualização parou: " + MensagemDeErroDaBase.Para(e, "gravação");
        }
        AtualizarSituacoesDoOf();
    });

    private RelayCommand? _cmdCancelarOf;
    public RelayCommand CancelarOfCommand => _cmdCancelarOf ??= new(() => CancelarOpenFinance?.Invoke());

    // Uma conexão pronta atualiza só os saldos das contas dela, sem recriar a lista.
    public void QuandoOAndamentoMuda(AndamentoDaAtualizacao.Conexao conexao)
    {
        // Header situations are refreshed on every event; balances only when a connection reaches
        // the ready phase.
        AtualizarSituacoesDoOf();
        if (conexao.Fase != AndamentoDaAtualizacao.Fase.Pronta) return;
        var saldos = _extrato.SaldosPorContaDeHoje(_hojeIso).ToDictionary(s => s.Conta.Id);
        for (var i = 0; i < Contas.Count; i++)
        {
            var linha = Contas[i];
            // Only rows of the institution that just finished, with a balance in the new batch,
            // are touched. Unchanged rows are skipped, so no needless replace notifications reach
            // the list.
            if (!DaConexao(InstituicaoDaConta(linha.Conta), conexao.Instituicao)
                || !saldos.TryGetValue(linha.Conta.Id, out var s)) continue;
            if (s.Saldo == linha.Saldo && s.SaldoBrl == linha.SaldoBrl) continue;
            Contas[i] = linha with { Saldo = s.Saldo, SaldoBrl = s.SaldoBrl, Cotacao = s.Cotacao };
        }
        OnPropertyChanged(nameof(SaldoConsolidadoFmt));
    }

    /// <summary>
    /// The order here defines the combo indices behind `TipoEscolhido`. Editing maps the stored
    /// type by value, so reordering does not change saved accounts. Types missing from this list
    /// are kept on edit through `_tipoOriginalForaDoCombo`.
    /// </summary>
    public static readonly (string Tipo, string Rotulo)[] Tipos =
    [
        ("corrente", "Conta corrente"),
        ("poupanca", "Poupança"),
        ("cartao", "Cartão de crédito"),
        ("corretora", "Corretora / investimentos"),
        ("investimento", "Aplicação"),
        ("exterior", "Conta no exterior"),
        ("dinheiro", "Dinheiro em espécie")
    ];

    // Tabelas que apontam para a conta, com o nome por extenso (singular, plural).
    private static readonly Dictionary<string, (string Um, string Varios)> NomesDosVinculos = new(StringComparer.Ordinal)
    {
        ["operacao"] = ("operação da bolsa", "operações da bolsa"),
        ["aplicacao_financeira"] = ("aplicação", "aplicações"),
        ["compra_parcelada"] = ("compra parcelada", "compras parceladas"),
        ["contrato_financiamento"] = ("financiamento", "financiamentos"),
        ["cripto_operacao"] = ("operação de cripto", "operações de cripto"),
        ["aplicacao_exterior"] = ("aplicação no exterior", "aplicações no exterior")
    };
}
