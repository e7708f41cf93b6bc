using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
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

/// <summary>
/// A caixa «Para revisar»: o que a importação (Open Finance ou arquivo) gravou e pede uma decisão —
/// o lançamento sem categoria, o crédito de empréstimo sem contrato, a compra ou venda de cripto sem
/// a operação registrada — e, junto, os avisos do Open Finance.
///
/// A leitura roda na criação e a cada Recarregar, e cada comando termina numa frase em
/// <see cref="Voz"/>.
///
/// Conexão aberta pelo chamador (compartilhada); escreve pelos repositórios, um comando de cada vez.
/// </summary>
public sealed class ARevisarViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly ARevisarRepository _repo;
    private readonly RegraDeCategoriaRepository _regras;
    private readonly IReadOnlyList<CategoriaARevisar> _categorias;

    /// <summary>A árvore de categorias, lida na primeira vez que uma linha pergunta quais categorias
    /// cabem nela.</summary>
    private IReadOnlyList<NoDeCategoria>? _arvore;

    public const string FiltroTodos = "todos";
    public const string FiltroSemCategoria = "sem-categoria";
    public const string FiltroFaturas = "faturas";
    public const string FiltroEmprestimos = "emprestimos";

    public const string NomeDaTela = "Para revisar";

    /// <summary>Quantos grupos de descrição repetida a caixa mostra de uma vez. O que passar dele
    /// aparece como «E mais N», e o próximo lote entra quando estes saem.</summary>
    public const int TetoDeGrupos = 30;

    /// <summary>Quantos grupos de descrição existiam e ficaram de fora pelo teto.</summary>
    private int _gruposAlemDoTeto;

    public const string MensagemVazio = "Nada a revisar. O que a importação grava (Open Finance ou arquivo) e pede uma decisão entra aqui: o lançamento sem categoria e o crédito de empréstimo sem contrato, e a compra ou venda de cripto da corretora sem a operação registrada. Transferência entre as suas contas e pagamento de fatura não entram: o dinheiro só trocou de conta.";

    private CommunityToolkit.Mvvm.Input.RelayCommand<GrupoARevisarVM>? _cmdCategorizarGrupo;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdDesfazerOGrupo;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdAbrirEmprestimo;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdCadastrarEmprestimo;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdCancelarEmprestimo;
    private bool _emLote;
    private int _errosNoLote;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdRevisado;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdParecidas;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdVisiveis;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdEhFatura;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdEhEmprestimo;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdTrazerSemCategoria;
    private CategoriaARevisar? _categoriaDoLote;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdCategorizarMarcadas;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdAbrirTransferencia;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdConfirmarTransferencia;
    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdCancelarTransferencia;
    private Dictionary<long, (string? tratamento, string? codigo)>? _tratamentoDaCategoria;
    private bool? _dividendoNoLoteDisponivel;
    private bool? _jcpNoLoteDisponivel;
    private DividendoDoLancamento.EmpresaOpcao? _empresaDoLote;
    private readonly Func<string, string?>? _navegar;
    private HashSet<long>? _comOperacaoDeCripto;

    private List<ItemARevisarVM> _todos = new();
    private readonly Dictionary<long, (string?, string?)> _contas = new();
    private readonly Dictionary<(long, string, long?), PertinenciaDeCategorias> _pertinencias = new();
    private string _filtro = FiltroTodos;
    private string _erroDoLote = "";
    private List<ItemARevisarVM> _marcados = new();
    private readonly Dictionary<long, SugestaoDePar?> _parSugerido = new();

    public ARevisarViewModel(SqliteConnection conn, string? hojeIso = null, Func<string, string?>? navegar = null)
    {
        _conn = conn;
        _repo = new ARevisarRepository(conn);
        _regras = new RegraDeCategoriaRepository(conn);
        _navegar = navegar;
        ATratar = new ATratarViewModel(conn, navegar, hojeIso);
        ATratar.PropertyChanged += AoMudarATratar;

        // Só as folhas da árvore recebem lançamento; o rótulo é o caminho inteiro desde a raiz.
        var ativas = new CategoriaRepository(conn).Listar().Where(c => c.Ativa).ToList();
        var porId = ativas.ToDictionary(c => c.Id);
        var temFilha = ativas.Where(c => c.PaiId.HasValue).Select(c => c.PaiId!.Value).ToHashSet();

        // A parent that is not active is missing from porId, so the path stops there. This also
        // ends the recursion when there is no parent.
        string Caminho(Categoria c) =>
            c.PaiId is { } pai && porId.TryGetValue(pai, out var p) ? Caminho(p) + " › " + c.Nome : c.Nome;

        _categorias = ativas
            .Where(c => !temFilha.Contains(c.Id))
            .Select(c => new CategoriaARevisar(c.Id, Caminho(c)))
            .OrderBy(c => c.Rotulo, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        Recarregar();
    }

    /// <summary>Quais categorias cabem num lançamento da conta, no sentido dado; lembrado por
    /// conta, sentido e categoria atual. Se a leitura falhar, todas cabem.</summary>
    public PertinenciaDeCategorias PertinenciaPara(long contaId, string sentido, long? atual)
    {
        // The cache key includes the current category, because the fit is computed against that
        // category too. The cache is never cleared, so it lasts as long as this view model.
        if (_pertinencias.TryGetValue((contaId, sentido, atual), out var pertinencia)) return pertinencia;
        try
        {
            _arvore ??= CategoriasPertinentes.LerArvore(_conn);
            // The account is read once per id and kept in _contas. Its two fields are passed to
            // ContextoDoLancamento in this order.
            if (!_contas.TryGetValue(contaId, out var conta))
                _contas[contaId] = conta = CategoriasPertinentes.LerConta(_conn, contaId);
            pertinencia = CategoriasPertinentes.Calcular(_arvore, new ContextoDoLancamento(conta.Item1, conta.Item2, sentido, atual));
        }
        catch (Exception)
        {
            // If reading the tree or the account fails, every category is treated as fitting, and
            // that answer is cached too. It is not retried later.
            pertinencia = PertinenciaDeCategorias.Todas;
        }
        return _pertinencias[(contaId, sentido, atual)] = pertinencia;
    }

    // ---- Filtros -----------------------------------------------------

    public string Filtro
    {
        get => _filtro;
        set
        {
            if (SetProperty(ref _filtro, value))
                Filtrar();
        }
    }

    public bool SoTodos
    {
        get => _filtro == FiltroTodos;
        set { if (value) Filtro = FiltroTodos; }
    }

    public bool SoSemCategoria
    {
        get => _filtro == FiltroSemCategoria;
        set { if (value) Filtro = FiltroSemCategoria; }
    }

    public bool SoFaturas
    {
        get => _filtro == FiltroFaturas;
        set { if (value) Filtro = FiltroFaturas; }
    }

    public bool SoEmprestimos
    {
        get => _filtro == FiltroEmprestimos;
        set { if (value) Filtro = FiltroEmprestimos; }
    }

    public string RotuloTodos => $"Todos ({_todos.Count})";

    public string RotuloSemCategoria => $"Sem categoria ({_todos.Count(i => i.SemCategoria)})";

    private int QuantasFaturas => _todos.Count(i => i.EhPagamentoDeFatura || i.ParecePagamentoDeFatura);

    private int QuantosEmprestimos => _todos.Count(i => i.EhEmprestimoSemContrato);

    public string RotuloFaturas => $"Parece fatura de cartão ({QuantasFaturas})";

    public string RotuloEmprestimos => $"Empréstimo sem contrato ({QuantosEmprestimos})";

    public bool TemFiltroFaturas => QuantasFaturas > 0 || SoFaturas;

    public bool TemFiltroEmprestimos => QuantosEmprestimos > 0 || SoEmprestimos;

    public bool Vazio => _todos.Count == 0;

    public bool FiltroEscondeTudo => !Vazio && Itens.Count == 0;

    public string Titulo
    {
        get
        {
            int lancamentos = QuantosPendentes;
            int avisos = ATratar.Total;
            if (lancamentos == 0 && avisos == 0)
                return $"{NomeDaTela} — nada pendente";
            if (avisos == 0)
                return $"{NomeDaTela} — {Plural.De(lancamentos, "lançamento", "lançamentos")}";
            if (lancamentos == 0)
                return $"{NomeDaTela} — {Plural.De(avisos, "aviso do Open Finance", "avisos do Open Finance")}";
            return $"{NomeDaTela} — {Plural.De(lancamentos, "lançamento", "lançamentos")} e {Plural.De(avisos, "aviso do Open Finance", "avisos do Open Finance")}";
        }
    }

    // ---- Avisos do Open Finance, na mesma caixa -----------------------

    public ATratarViewModel ATratar { get; }

    public bool TemATratar => !ATratar.Vazio || ATratar.Voz.Length > 0;

    public string TituloDoATratar => $"Avisos do Open Finance ({ATratar.Total})";

    private void NotificarATratar()
    {
        foreach (var p in new[] { nameof(TemATratar), nameof(TituloDoATratar), nameof(Titulo), nameof(ResumoTxt), nameof(TemResumo) })
            OnPropertyChanged(p);
    }

    private void AoMudarATratar(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Total" or "Vazio" or "Voz")
            NotificarATratar();
    }

    public int QuantosSemCategoria => _todos.Count(i => i.SemCategoria);

    public int TransferenciasParaConfirmar => ATratar.Itens.Count(i => i.Item.Tipo == "transferencia-unida");

    public bool TemResumo => QuantosSemCategoria + TransferenciasParaConfirmar > 0;

    public string ResumoTxt =>
        Plural.De(QuantosSemCategoria, "sem categoria", "sem categoria") + " · " +
        Plural.De(TransferenciasParaConfirmar, "transferência para confirmar", "transferências para confirmar");

    // ---- Grupos de descrição repetida ---------------------------------

    public bool TemGrupos => Grupos.Count > 0;

    public string TituloDosGrupos =>
        "Categorizar por descrição (" + Plural.De(Grupos.Count + _gruposAlemDoTeto, "descrição que se repete", "descrições que se repetem") + ")";

    public string GruposAlemDoTetoTxt =>
        _gruposAlemDoTeto != 0
            ? "E mais " + Plural.De(_gruposAlemDoTeto, "descrição repetida", "descrições repetidas") + ": categorize estas e as próximas aparecem."
            : "";

    public bool TemGruposAlemDoTeto => _gruposAlemDoTeto > 0;

    private void MontarGrupos()
    {
        // Groups are built only from rows without a category whose normalized description is not
        // empty and appears at least twice. Larger groups come first, and ties are ordered by key
        // with ordinal comparison, so the order is stable.
        var grupos = _todos
            .Where(i => i.SemCategoria)
            .Select(i => (item: i, chave: RegraDeCategoriaRepository.Normalizar(i.Linha.Descricao)))
            .Where(x => x.chave.Length > 0)
            .GroupBy(x => x.chave, StringComparer.Ordinal)
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
        // Example: 42 groups and a cap of 30 → 12 beyond the cap, which the "E mais 12" line
        // shows. With 30 groups or fewer the count is 0.
        _gruposAlemDoTeto = Math.Max(0, grupos.Count - TetoDeGrupos);
        Grupos.Clear();
        foreach (var g in grupos.Take(TetoDeGrupos))
            Grupos.Add(new GrupoARevisarVM(g.Key, g.Select(x => x.item).ToList(), _categorias));
        // These properties read Grupos, _gruposAlemDoTeto and _todos, which were just replaced, so
        // the bindings are notified after the swap.
        foreach (var p in new[] { nameof(TemGrupos), nameof(TituloDosGrupos), nameof(GruposAlemDoTetoTxt), nameof(TemGruposAlemDoTeto), nameof(QuantosSemCategoria), nameof(ResumoTxt), nameof(TemResumo) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Categoriza o grupo inteiro de uma vez: regra para a descrição e o que ela tiver sem
    /// categoria vai para a categoria escolhida. O mecanismo é o de
    /// <see cref="CategorizarAsMarcadasCommand"/>, mais a regra — a descrição é o que ensina o que
    /// a usuária quis dizer. Uma descrição genérica (que só diz como o dinheiro andou) não vira regra.
    ///
    /// O desfazer volta o que foi feito: os lançamentos para a caixa, sem categoria, e a regra
    /// para o jeito que estava antes (sobrescritos pela escolha voltam; os criados somem).
    /// </summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<GrupoARevisarVM> CategorizarGrupoCommand =>
        _cmdCategorizarGrupo ??= new CommunityToolkit.Mvvm.Input.RelayCommand<GrupoARevisarVM>(grupo =>
        {
            if (grupo is null) return;
            var cat = grupo.Categoria;
            if (cat is null)
            {
                Voz = $"Escolha a categoria do grupo «{grupo.Chave}» e clique de novo.";
                return;
            }
            if (Barrado(out var motivo)) { Voz = motivo!; return; }
            try
            {
                // As linhas que estavam na caixa sem categoria.
                var daCaixa = grupo.Itens.Where(i => i.SemCategoria).Select(i => i.Id).ToList();

                // Antes da regra, cada conta com a categoria como ela está hoje: o desfazer volta
                // a regra a esse estado (e apaga a que foi criada).
                var regrasDeAntes = grupo.ChaveGenerica
                    ? new List<(long? conta, long? categoria)>()
                    : grupo.Itens.Select(i => ContaDaLinha(i.Id)).Distinct()
                        .Select(k => (conta: k, categoria: _regras.CategoriaDe(grupo.Chave, k))).ToList();

                // Aplicar returns how many rows it changed, and this count is what the message
                // reports as "received". With an empty list the repository is not called at all.
                int aplicadas = daCaixa.Count > 0 ? _regras.Aplicar(daCaixa, cat.Id) : 0;

                int porRegra = 0;
                var doExtrato = new List<long>();
                if (!grupo.ChaveGenerica)
                {
                    // Regra nas contas de cada linha.
                    foreach (var k in grupo.Itens.Select(i => ContaDaLinha(i.Id)).Distinct())
                        _regras.Definir(grupo.Chave, cat.Id, k);

                    // Os outros lançamentos do extrato com a mesma descrição e sem categoria
                    // também recebem a categoria.
                    var daChave = _regras.SemCategoriaComAChave(grupo.Chave, grupo.Itens.Select(i => (long?)i.Id).FirstOrDefault());
                    porRegra = daChave.Count > 0 ? _regras.Aplicar(daChave, cat.Id) : 0;
                    doExtrato = daChave.ToList();
                }

                // Saem da caixa só as que ficaram com categoria; o resto fica.
                var prontas = Dapper.SqlMapper.Query<long>(_conn,
                    "SELECT id FROM lancamento WHERE id IN (SELECT value FROM json_each(@ids)) AND categoria_id IS NOT NULL",
                    new { ids = JsonSerializer.Serialize(daCaixa) }).ToList();
                int aposCategorizar = _repo.MarcarRevisado(prontas);

                // The undo record is built only after every write has gone through. If anything
                // above throws, the previous undo is kept as it was and this partial run cannot be
                // undone from here.
                _grupoParaDesfazer = new GrupoCategorizado(grupo.Chave, cat.Id, prontas, doExtrato, regrasDeAntes);
                OnPropertyChanged(nameof(PodeDesfazerOGrupo));
                OnPropertyChanged(nameof(RotuloDoDesfazerOGrupo));

                Recarregar();
                Voz = $"«{grupo.Chave}»: {Plural.De(aplicadas, "linha recebeu", "linhas receberam")} «{cat.Rotulo}» e " +
                      $"{(aposCategorizar == 1 ? "saiu" : "saíram")} da caixa." +
                      (grupo.ChaveGenerica
                          ? " A descrição só diz como o dinheiro andou, não para quem foi: ela não virou regra."
                          : " Regra guardada: as próximas importações já chegam com essa categoria.") +
                      (porRegra > 0 ? $" {Plural.De(porRegra, "outro lançamento do extrato", "outros lançamentos do extrato")} com a mesma descrição também." : "") +
                      (Vazio ? " Nada mais a revisar." : "");
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Voz = $"Não deu para categorizar o grupo: {e.Message}";
            }
        });

    /// <summary>O grupo que o último botão deixou pronto para desfazer, com como ele ficou antes.
    /// Só em memória.</summary>
    private GrupoCategorizado? _grupoParaDesfazer;

    private sealed record GrupoCategorizado(
        string Chave,
        long Categoria,
        IReadOnlyList<long> DaCaixa,
        IReadOnlyList<long> DoExtrato,
        IReadOnlyList<(long? conta, long? categoria)> RegrasDeAntes);

    public bool PodeDesfazerOGrupo => _grupoParaDesfazer is not null;

    public string RotuloDoDesfazerOGrupo =>
        _grupoParaDesfazer is null ? "" : $"Desfazer «{_grupoParaDesfazer.Chave}»";

    /// <summary>Desfaz a categorização do grupo: os lançamentos que a caixa cedeu voltam para a
    /// caixa sem categoria, os do extrato voltam a não ter categoria, e cada regra volta ao que
    /// era (a sobrescrita volta a de antes; a criada some). Tudo numa gravação só.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand DesfazerOGrupoCommand =>
        _cmdDesfazerOGrupo ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            var g = _grupoParaDesfazer;
            if (g is null) return;
            if (Barrado(out var motivo)) { Voz = motivo!; return; }
            try
            {
                // The update, the rule restores and the reopen all run inside Atomico.Executar, so
                // a failure midway does not leave the rules and the rows out of step.
                int reabertas = Atomico.Executar(_conn, "desfazer_grupo_a_revisar", () =>
                {
                    // The WHERE clause clears only rows that still hold the category the group
                    // gave. A row that the user recategorized in the meantime keeps its new
                    // category.
                    var ids = g.DaCaixa.Concat(g.DoExtrato).ToList();
                    Dapper.SqlMapper.Execute(_conn,
                        "UPDATE lancamento SET categoria_id=NULL WHERE categoria_id=@cat AND id IN (SELECT value FROM json_each(@ids))",
                        new { cat = g.Categoria, ids = JsonSerializer.Serialize(ids) });
                    // Rules are restored in the order they were recorded. A rule that existed
                    // before gets its old category back through Definir, and a rule this run
                    // created is removed.
                    foreach (var (conta, categoria) in g.RegrasDeAntes)
                        if (categoria is { } c) _regras.Definir(g.Chave, c, conta);
                        else _regras.Remover(g.Chave, conta);
                    // Only the inbox rows are reopened. Statement rows in DoExtrato lose their
                    // category but do not come back into the inbox.
                    return _repo.Reabrir(g.DaCaixa);
                });
                // The undo record is cleared only after the atomic block succeeds. If the block
                // fails, the button stays available and the user can try again.
                _grupoParaDesfazer = null;
                OnPropertyChanged(nameof(PodeDesfazerOGrupo));
                OnPropertyChanged(nameof(RotuloDoDesfazerOGrupo));
                Recarregar();
                Voz = $"«{g.Chave}»: desfeito. {Plural.De(reabertas, "linha voltou", "linhas voltaram")} para a caixa, sem categoria, e a regra voltou a ser a de antes.";
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Voz = "Não deu para desfazer: " + MensagemDeErroDaBase.Para(e, "gravação");
            }
        });

    public ColecaoEmLote<ItemARevisarVM> Itens { get; } = new();

    public ObservableCollection<GrupoARevisarVM> Grupos { get; } = new();

    private string _voz = "";
    public string Voz
    {
        get => _voz;
        private set => SetProperty(ref _voz, value);
    }

    /// <summary>Relê a fila; conserva o filtro que a usuária escolheu.</summary>
    public void Recarregar()
    {
        // Os créditos que já têm empréstimo cadastrado.
        IReadOnlySet<long> comEmprestimo;
        // If the loan service query fails, no credit is treated as having a loan, and the inbox
        // still loads.
        try { comEmprestimo = new EmprestimoPeloExtratoService(_conn).CreditosComEmprestimo(); }
        catch (SqliteException) { comEmprestimo = new HashSet<long>(); }

        // The cached pairs and the crypto set must be refreshed before the rows are built, because
        // each row asks them during construction.
        EsquecerParesECripto();
        _todos = _repo.Pendentes()
            .Select(l => new ItemARevisarVM(l, this, _categorias) { EmprestimoCadastrado = comEmprestimo.Contains(l.Id) })
            .ToList();
        Filtrar();
        MontarGrupos();
    }

    // ---- Empréstimos bancários sem contrato, para cadastrar pela caixa ----

    private long? _idDoEmprestimoRecebido;
    private bool _idDoEmprestimoLido;

    /// <summary>O id da categoria Empréstimo bancário recebido na base aberta (lido uma vez).</summary>
    internal long? IdDoEmprestimoRecebido
    {
        get
        {
            // The query runs only once. A missing category or a read error both leave null, and
            // neither is retried.
            if (_idDoEmprestimoLido) return _idDoEmprestimoRecebido;
            _idDoEmprestimoLido = true;
            try
            {
                _idDoEmprestimoRecebido = _conn.ExecuteScalar<long?>(
                    "SELECT id FROM categoria WHERE codigo=@c AND ativa=1", new { c = "V2-11-02-06" });
            }
            catch (SqliteException) { _idDoEmprestimoRecebido = null; }
            return _idDoEmprestimoRecebido;
        }
    }

    /// <summary>Abre o cadastro do empréstimo na própria linha (os campos já com um chute inicial).
    /// Fecha o da outra linha que estava aberto.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> AbrirCadastroDeEmprestimoCommand =>
        _cmdAbrirEmprestimo ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null || !item.PodeCadastrarEmprestimo) return;
            // Only one row can have the loan form open at a time.
            foreach (var outro in _todos.Where(i => i.EmCadastroDeEmprestimo && !ReferenceEquals(i, item)))
                outro.EmCadastroDeEmprestimo = false;
            item.PrepararCadastroDeEmprestimo();
            item.EmCadastroDeEmprestimo = true;
            Voz = $"Registrar o empréstimo de «{item.Descricao}»: confira o valor contratado (o do contrato pode ser maior que o crédito, pelo IOF e a tarifa), " +
                  $"informe o número de parcelas, a taxa mensal e o 1º vencimento.";
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> CancelarCadastroDeEmprestimoCommand =>
        _cmdCancelarEmprestimo ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null) return;
            item.EmCadastroDeEmprestimo = false;
            Voz = "Nada foi cadastrado.";
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> CadastrarEmprestimoCommand =>
        _cmdCadastrarEmprestimo ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null) return;
            try { ExigirEscrita(); }
            catch (Exception e) { Voz = e.Message; return; }

            // The value must read as money and be greater than zero. The number of installments
            // accepts digits only (NumberStyles.None), so signs, spaces inside and separators are
            // rejected, and it must be 1 or more. The rate is only checked for being filled in and
            // is passed to the service as trimmed text.
            var lidoValor = DinheiroDigitado.Ler(item.EmpValorTxt, false);
            if (!lidoValor.EhOk || lidoValor.Valor <= 0)
            { Voz = (lidoValor.Mensagem ?? "Informe o valor contratado.") + " Nada foi cadastrado."; return; }
            if (!int.TryParse(item.EmpParcelasTxt.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int parcelas) ||
                parcelas < 1)
            { Voz = "Informe o número de parcelas do contrato (ex.: 12). Nada foi cadastrado."; return; }
            if (string.IsNullOrWhiteSpace(item.EmpTaxaTxt))
            { Voz = "Informe a taxa mensal do contrato (ex.: 1,99, em % ao mês). Nada foi cadastrado."; return; }
            var primeiroVenc = DataDoDominio.LerParaIso(item.EmpPrimeiroVencimentoTxt);
            if (primeiroVenc is null)
            { Voz = "Informe o 1º vencimento (dd/mm/aaaa). Nada foi cadastrado."; return; }

            try
            {
                var contrato = new EmprestimoPeloExtratoService(_conn)
                    .Cadastrar(item.Id, lidoValor.Valor, parcelas, item.EmpTaxaTxt.Trim(), primeiroVenc);
                item.EmCadastroDeEmprestimo = false;
                Recarregar();
                Voz = $"Empréstimo «{contrato.Descricao}» registrado: {Plural.De(parcelas, "parcela mensal", "parcelas mensais")} a partir de {DataDoDominio.ParaTela(primeiroVenc)}, " +
                      $"nos compromissos da Agenda. O crédito fica fora da receita do mês (é dívida). " +
                      $"Quando a instituição mandar o contrato pelo Open Finance, ele se liga a este, sem criar outro. " +
                      $"Confira em Investimentos › Financiamento (SAC/PRICE).";
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or SqliteException)
            {
                Voz = "Não deu para cadastrar: " + e.Message;
            }
        });

    private void Filtrar()
    {
        // Any unknown filter value falls through to the last case and shows all rows.
        Itens.Trocar(_todos.Where(i => _filtro switch
        {
            FiltroSemCategoria => i.SemCategoria,
            FiltroFaturas => i.EhPagamentoDeFatura || i.ParecePagamentoDeFatura,
            FiltroEmprestimos => i.EhEmprestimoSemContrato,
            _ => true,
        }));
        // The filter-dependent labels are recomputed together, because a reload changes both the
        // rows and the counts.
        foreach (var p in new[] { nameof(Vazio), nameof(Titulo), nameof(FiltroEscondeTudo), nameof(SoTodos), nameof(SoSemCategoria), nameof(SoEmprestimos), nameof(SoFaturas), nameof(RotuloTodos), nameof(RotuloSemCategoria), nameof(RotuloEmprestimos), nameof(RotuloFaturas), nameof(TemFiltroFaturas), nameof(TemFiltroEmprestimos) })
            OnPropertyChanged(p);
    }

    // ---- Categorizar uma linha ---------------------------------------

    internal bool Categorizar(ItemARevisarVM item, CategoriaARevisar categoria)
    {
        if (Barrado(out var motivo)) { Voz = motivo!; return false; }
        try
        {
            int atualizadas = _regras.Aplicar(new[] { item.Id }, categoria.Id);
            // In batch mode a zero count is left as it is, so the batch can tell "kept its
            // category" apart from "failed". Outside a batch, Aplicar changing nothing falls back
            // to TrocarCategoria.
            if (atualizadas == 0 && !_emLote)
            {
                // Aplicar não mudou nada: tenta trocar a categoria; se nem isso muda, a linha é
                // de uma transferência, e a categoria é a da transferência.
                if (_regras.TrocarCategoria(item.Id, categoria.Id) == 0)
                {
                    Voz = $"«{item.Descricao}» não mudou: a categoria de uma transferência é a da transferência.";
                    return false;
                }
            }
            Voz = $"«{item.Descricao}» agora é «{categoria.Rotulo}». «Aplicar às parecidas» faz o mesmo com as outras de mesma descrição e lembra para as próximas.";
            OnPropertyChanged(nameof(RotuloSemCategoria));
            foreach (var p in new[] { nameof(QuantosSemCategoria), nameof(ResumoTxt), nameof(TemResumo), nameof(Titulo) })
                OnPropertyChanged(p);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Voz = $"Não deu para categorizar: {e.Message}";
            // Errors are counted only inside a batch. The batch compares this counter before and
            // after each row to tell an error from a silent refusal.
            if (_emLote) { _errosNoLote++; _erroDoLote = e.Message; }
            return false;
        }
    }

    // ---- Revisado: sai da fila sem decidir nada ---------------------

    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> RevisadoCommand =>
        _cmdRevisado ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null) return;
            try { ExigirEscrita(); }
            catch (Exception e) { Voz = e.Message; return; }
            _repo.MarcarRevisado(new[] { item.Id });
            Recarregar();
            Voz = $"«{item.Descricao}» revisado."
                  + (Vazio ? " Nada mais a revisar." : "");
        });

    /// <summary>Marca como revisado o que está visível e categorizado; o que está sem categoria
    /// fica na caixa.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand MarcarVisiveisCommand =>
        _cmdVisiveis ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try { ExigirEscrita(); }
            catch (Exception e) { Voz = e.Message; return; }
            // Counting and selection use only the visible items (Itens), so the current filter
            // limits what gets marked.
            var semCategoria = Itens.Count(i => i.SemCategoria);
            var ids = Itens.Where(i => !i.SemCategoria).Select(i => i.Id).ToList();
            if (ids.Count == 0)
            {
                Voz = semCategoria > 0
                    ? $"Os {semCategoria} visíveis ainda estão sem categoria: escolha a categoria na linha (ou «Aplicar às parecidas») — eles ficam na caixa até ter uma."
                    : "Nada visível para marcar.";
                return;
            }
            int n = _repo.MarcarRevisado(ids);
            Recarregar();
            Voz = $"{Plural.De(n, "lançamento revisado", "lançamentos revisados")}."
                  + (semCategoria > 0 ? $" {Plural.De(semCategoria, "ficou", "ficaram")} na caixa porque ainda {(semCategoria == 1 ? "está" : "estão")} sem categoria." : "")
                  + (Vazio ? " Nada mais a revisar." : "");
        });

    /// <summary>Diz, sem mexer na base, que o movimento é pagamento de fatura de cartão — para isso o
    /// cartão precisa estar cadastrado como conta BRABELIX: a importação da fatura faz a ligação.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> EhPagamentoDeFaturaCommand =>
        _cmdEhFatura ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null) return;
            Voz = $"«{item.Descricao}» é pagamento de fatura: não recebe categoria. Ligue o cartão ao Open Finance em Cadastros › Contas, no botão «Ligar ao Open Finance» da linha dele (ou cadastre-o lá e importe a fatura): o pagamento se une à fatura e sai da lista. Até lá, deixe-o sem categoria.";
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> EhEmprestimoRecebidoCommand =>
        _cmdEhEmprestimo ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null) return;
            // This reads the category on every click, unlike IdDoEmprestimoRecebido. The category
            // must also be one of the offered leaves, so an inactive category or one that has
            // children is rejected.
            var id = _conn.ExecuteScalar<long?>(
                "SELECT id FROM categoria WHERE codigo='V2-11-02-06' AND ativa=1");
            var cat = id is { } i ? _categorias.FirstOrDefault(c => c.Id == i) : null;
            if (cat is null)
            {
                Voz = "A categoria «empréstimo bancário recebido» não está ativa nesta base: reative-a em Cadastros › Categorias.";
                return;
            }
            // The setter writes and may refuse. The message is set only if the category actually
            // stuck; otherwise the message the setter produced stays.
            item.Categoria = cat;
            if (item.Categoria?.Id == cat.Id)
                Voz = $"«{item.Descricao}» agora é «{cat.Rotulo}»: fica fora da receita do mês (é dívida). "
                    + "As parcelas que você pagar entram como amortização e juros.";
            // Sai do filtro «Empréstimos»: a categoria já foi dada.
            Filtrar();
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand TrazerSemCategoriaCommand =>
        _cmdTrazerSemCategoria ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try { ExigirEscrita(); }
            catch (Exception e) { Voz = e.Message; return; }
            var agora = DateTimeOffset.UtcNow.ToString("O");
            // The current UTC time goes to the repository in round-trip "O" format.
            int n = _repo.TrazerSemCategoria(agora);
            Recarregar();
            // The filter is set after the reload, so the rows brought back are the ones shown.
            Filtro = FiltroSemCategoria;
            Voz = n == 0
                ? "Nenhum lançamento do extrato está sem categoria fora da caixa."
                : $"{Plural.De(n, "lançamento sem categoria voltou", "lançamentos sem categoria voltaram")} para a caixa — o filtro «Sem categoria» mostra.";
        });

    private long? ContaDaLinha(long lancamentoId) =>
        _conn.ExecuteScalar<long?>("SELECT conta_id FROM lancamento WHERE id=@lancamentoId", new { lancamentoId });

    /// <summary>
    /// A categoria escolhida numa linha vira regra para a descrição, é aplicada às outras sem
    /// categoria com a mesma descrição e passa a valer para as próximas importações
    /// (<see cref="RegraDeCategoriaRepository"/>).
    /// </summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> AplicarAsParecidasCommand =>
        _cmdParecidas ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            var cat = item?.Categoria;
            if (cat is null) { Voz = "Escolha primeiro a categoria na linha e depois «Aplicar às parecidas»."; return; }
            try { ExigirEscrita(); }
            catch (Exception e) { Voz = e.Message; return; }
            try
            {
                // The rule uses the same normalization as the groups, so a rule made here and a
                // group key match for the same text.
                var descricao = RegraDeCategoriaRepository.Normalizar(item!.Linha.Descricao);
                if (descricao.Length == 0) { Voz = "Esta linha não tem descrição para comparar."; return; }
                // The rule is scoped to this row's account, which may be null.
                _regras.Definir(descricao, cat.Id, ContaDaLinha(item.Id));
                var irmas = _regras.SemCategoriaComAChave(descricao, item.Id);
                int aplicadas = irmas.Count > 0 ? _regras.Aplicar(irmas, cat.Id) : 0;
                Recarregar();
                Voz = $"Regra guardada: «{item.Descricao}» → «{cat.Rotulo}»"
                      + (aplicadas > 0 ? $"; {Plural.De(aplicadas, "outro lançamento categorizado", "outros lançamentos categorizados")}." : ".")
                      + " As próximas importações já chegam com essa categoria.";
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Voz = $"Não deu para aplicar: {e.Message}";
            }
        });

    // ---- Marcados em lote ------------------------------------------
    // O VM recebe a coleção de marcados da View (a caixinha na grade) e aplica a
    // categoria em lote. Cada linha continua podendo receber a sua.

    public void DefinirMarcados(IEnumerable<ItemARevisarVM> itens)
    {
        // Distinct removes a view model that appears more than once, so the count and the batch do
        // not count it twice.
        _marcados = itens.Distinct().ToList();
        foreach (var p in new[] { nameof(QuantosMarcados), nameof(TemMarcados), nameof(MarcadosFmt) })
            OnPropertyChanged(p);
    }

    public IReadOnlyList<ItemARevisarVM> Marcados => _marcados;

    public int QuantosMarcados => _marcados.Count;

    public bool TemMarcados => _marcados.Count > 0;

    public string MarcadosFmt =>
        Plural.De(_marcados.Count, "linha marcada", "linhas marcadas");

    public IReadOnlyList<CategoriaARevisar> CategoriasDoLote => _categorias;

    public CategoriaARevisar? CategoriaDoLote
    {
        get => _categoriaDoLote;
        set
        {
            // Choosing another batch category refreshes the company list, because only dividend
            // and JCP categories ask for a company.
            if (SetProperty(ref _categoriaDoLote, value))
                NotificarEmpresaDoLote();
        }
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand CategorizarAsMarcadasCommand =>
        _cmdCategorizarMarcadas ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            if (_marcados.Count == 0)
            { Voz = "Marque as linhas primeiro: a caixa de cada linha, ou Ctrl e Shift com o clique."; return; }
            var cat = CategoriaDoLote;
            if (cat is null) { Voz = "Escolha a categoria em «Categorizar as marcadas como» e clique de novo."; return; }
            if (Barrado(out var motivo)) { Voz = motivo!; return; }
            int pulados = 0, jaEstavam = 0;
            // Linhas que o lote de fato tentou gravar.
            var tentadas = new HashSet<long>();
            // Antes do lote: depois do Recarregar os itens marcados não existem mais.
            var marcadosIds = _marcados.Select(m => m.Id).ToList();
            var avisoDeEmpresa = "";
            _errosNoLote = 0;
            _erroDoLote = "";
            foreach (var item in _marcados.ToList())
            {
                // Items that do not ask for a category, such as transfers and card payments, are
                // counted as skipped and never touched.
                if (!item.PedeCategoria) { pulados++; continue; }                 // transferência, pagamento de fatura: sem categoria
                if (item.Categoria?.Id == cat.Id) { jaEstavam++; continue; }       // já tem esta
                tentadas.Add(item.Id);
                var antes = _errosNoLote;
                // _emLote must be set while the setter runs, because the setter calls Categorizar,
                // and Categorizar uses the flag to skip the swap fallback and count errors. The
                // finally block makes sure the flag is reset even if the setter throws.
                _emLote = true;
                try { item.Categoria = cat; }      // o setter aplica e grava
                finally { _emLote = false; }
                // Não ficou e não deu erro: a voz da linha diz o porquê.
                if (item.Categoria?.Id != cat.Id && _errosNoLote == antes)
                    avisoDeEmpresa = $" {Voz}";
            }
            Recarregar();
            // Success is counted from the reloaded data, not from the setter, so it reflects what
            // was actually written to the base.
            var receberam = _todos.Count(i => tentadas.Contains(i.Id) && i.Linha.CategoriaId == cat.Id);
            // Errors are capped by the rows that did not receive the category. The rest fall into
            // semGravar. Example: 5 tried, 3 received, 4 errors counted → erraram = min(4, 2) = 2
            // and semGravar = 0.
            var erraram = Math.Min(_errosNoLote, tentadas.Count - receberam);
            var semGravar = tentadas.Count - receberam - erraram;
            Voz =
                $"{Plural.De(receberam, "linha recebeu", "linhas receberam")} a categoria «{cat.Rotulo}»."
                + (jaEstavam > 0 ? $" {Plural.De(jaEstavam, "já estava", "já estavam")} nela." : "")
                + (pulados > 0 ? $" {Plural.De(pulados, "ficou como estava", "ficaram como estavam")}: transferência e pagamento de fatura não recebem categoria." : "")
                + (semGravar > 0 ? $" {Plural.De(semGravar, "ficou", "ficaram")} com a categoria que já tinha: aqui a categoria só se grava em quem está sem categoria; para trocar, use a célula Categoria do extrato." + avisoDeEmpresa : "")
                + (erraram <= 0 ? "" : $" {Plural.De(erraram, "linha não foi gravada", "linhas não foram gravadas")} por um erro ({_erroDoLote}): {(erraram == 1 ? "ela continua" : "elas continuam")} sem categoria; clique de novo para tentar.")
                + DividendoDoLote(marcadosIds, cat)
                + " As linhas seguem na caixa até «Marcar como revisado».";
        });

    // ---- Contagem ----------------------------------------------------

    /// <summary>
    /// Pendentes da caixa, para a contagem no rodapé das telas, sem instanciar a VM completa.
    /// </summary>
    public static int Contar(SqliteConnection conn)
    {
        // The footer count is cached under this key by MemoriaDaBase. Any failure shows 0 instead
        // of breaking the footer.
        try { return MemoriaDaBase.Lembrar(conn, "rodape.a-revisar", () => new ARevisarRepository(conn).Contar()); }
        catch { return 0; }
    }

    // ---- Transferência entre as minhas contas ------------------------
    // Para o banco que não manda a outra ponta: marcar uma linha como transferência sem sair da
    // caixa. A usuária escolhe a outra conta; o serviço acha a ponta existente e une, ou cria a
    // ponta na mesma data.

    private IReadOnlyList<OpcaoDeOutraConta>? _todasAsOutras;

    /// <summary>As outras contas do BRABELIX para a caixa oferecer, ativas e na mesma moeda da linha,
    /// com o nome, o tipo da conta e a pessoa dona dela. Lista inteira lida e ordenada uma vez; por
    /// linha só filtra a da própria conta e a outra moeda.</summary>
    internal IReadOnlyList<OpcaoDeOutraConta> OpcoesDeOutraConta(long contaId)
    {
        if (_todasAsOutras is null)
        {
            try
            {
                IReadOnlyDictionary<long, string> pessoas = ParDoCompromisso.PessoaDeCadaConta(_conn);
                _todasAsOutras = new ContaRepository(_conn).Listar()
                    .Where(c => c.Ativa)
                    .OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase)
                    .Select(c => new OpcaoDeOutraConta(c.Id,
                        c.Nome.Trim() + " · " + ParDoCompromisso.TipoDaConta(c.Tipo) + (pessoas.TryGetValue(c.Id, out var n) ? " · de " + n : ""),
                        c.Tipo, c.Moeda))
                    .ToList();
            }
            catch (SqliteException) { _todasAsOutras = Array.Empty<OpcaoDeOutraConta>(); }
        }
        // A moeda vem da opção da própria conta (uma conta inativa não é encontrada e não filtra nada).
        string? moeda = _todasAsOutras.FirstOrDefault(o => o.Id == contaId)?.Moeda;
        // The line's own account is always excluded. Currency is compared ignoring case, and if
        // the line's currency is unknown, no currency filtering is done.
        return _todasAsOutras
            .Where(o => o.Id != contaId && (moeda is null || string.Equals(o.Moeda, moeda, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>Linhas que a caixa ainda pede alguma coisa: faltando categoria ou o
    /// cadastro do empréstimo.</summary>
    public int QuantosPendentes => _todos.Count(i => i.SemCategoria || i.EhEmprestimoSemContrato);

    /// <summary>Fecha a faixa de transferência de qualquer outra linha e abre a da própria, com a
    /// lista das outras contas para escolher.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> AbrirTransferenciaCommand =>
        _cmdAbrirTransferencia ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null || !item.PodeMarcarTransferencia) return;
            foreach (var outro in _todos.Where(i => i.EmTransferencia && !ReferenceEquals(i, item)))
                outro.EmTransferencia = false;
            item.EmTransferencia = true;
            Voz = item.OpcoesDeOutraConta.Count == 0
                ? "Não há outra conta do BRABELIX nesta moeda para ser o outro lado: cadastre-a em Cadastros › Contas."
                : $"«{item.Descricao}»: escolha a outra conta do BRABELIX. Se a linha do outro lado já está lá (o mesmo valor, até 3 dias), " +
                  "as duas se unem; senão, ela é criada lá, na mesma data.";
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> CancelarTransferenciaCommand =>
        _cmdCancelarTransferencia ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null) return;
            item.EmTransferencia = false;
            item.OutraContaEscolhida = null;
            Voz = "Nada foi gravado.";
        });

    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> ConfirmarTransferenciaCommand =>
        _cmdConfirmarTransferencia ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null) return;
            var escolha = item.OutraContaEscolhida;
            if (escolha is null) { Voz = $"Escolha a outra conta de «{item.Descricao}» e clique de novo."; return; }
            if (Barrado(out var motivo)) { Voz = motivo!; return; }

            try
            {
                var outro = new TransferenciaPelaRevisaoService(_conn).Marcar(item.Id, escolha.Id);
                // Both legs are marked reviewed, including one the service may have just created,
                // so neither of them shows up in the inbox.
                _repo.MarcarRevisado(new[] { item.Id, outro.OutroId });
                Recarregar();
                // Amounts are formatted with pt-BR and "N2", for example 1234.5 becomes 1.234,50.
                var moedaBr = CultureInfo.GetCultureInfo("pt-BR");
                var dataTela = DataDoDominio.ParaTela(outro.OutraData);
                var que = escolha.Tipo == "cartao"
                    ? $"«{item.Descricao}» é pagamento da fatura de «{escolha.Rotulo}»"
                    : $"«{item.Descricao}» é transferência com «{escolha.Rotulo}»";
                var efeito = outro.UniuAExistente
                    ? $": unida à linha de {dataTela} que já estava lá ({outro.OutroValor.ToString("N2", moedaBr)})"
                    : $": a linha do outro lado foi criada lá, em {dataTela} ({outro.OutroValor.ToString("N2", moedaBr)})";
                Voz = que + efeito + ". O dinheiro só trocou de conta (fica fora das despesas e das receitas), e a linha saiu da lista."
                      + (Vazio ? " Nada mais a revisar." : "");
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or SqliteException)
            {
                Voz = "Não deu para unir: " + e.Message;
            }
        });

    // ---- Dividendo e JCP no lote ---------------------------------------

    private bool DividendoNoLoteDisponivel =>
        _dividendoNoLoteDisponivel ??= new DividendoDoLancamento(_conn).Disponivel;

    private bool JcpNoLoteDisponivel =>
        _jcpNoLoteDisponivel ??= new DividendoDoLancamento(_conn).JcpDisponivel;

    /// <summary>O tipo de distribuição (dividendo, JCP) da categoria, ou null se ela não for uma.</summary>
    private string? TipoDaDistribuicaoDaCategoria(long categoriaId)
    {
        try
        {
            // The categories are read once and cached for this view model. A read error returns
            // null, so no category is treated as a distribution.
            _tratamentoDaCategoria ??= _conn.Query<(long id, string? tratamento, string? codigo)>("SELECT id, tratamento, codigo FROM categoria")
                .ToDictionary(x => x.id, x => (x.tratamento, x.codigo));
        }
        catch (SqliteException) { return null; }
        if (!_tratamentoDaCategoria.TryGetValue(categoriaId, out var t)) return null;
        // The category code is passed only when JCP is available, so without it a JCP category is
        // not recognized from its code.
        return DividendoDoLancamento.TipoDaCategoria(t.tratamento, JcpNoLoteDisponivel ? t.codigo : null);
    }

    public bool MostraEmpresaDoLote =>
        DividendoNoLoteDisponivel && CategoriaDoLote is { } cat && TipoDaDistribuicaoDaCategoria(cat.Id) is not null;

    public IReadOnlyList<DividendoDoLancamento.EmpresaOpcao> EmpresasDoLote { get; private set; } =
        Array.Empty<DividendoDoLancamento.EmpresaOpcao>();

    public DividendoDoLancamento.EmpresaOpcao? EmpresaDoLote
    {
        get => _empresaDoLote;
        set => SetProperty(ref _empresaDoLote, value);
    }

    public bool LoteSemEmpresaCadastrada => MostraEmpresaDoLote && EmpresasDoLote.Count == 0;

    private void NotificarEmpresaDoLote()
    {
        // When the company picker is hidden, the chosen company is cleared through the field,
        // without calling SetProperty. The loop below then notifies the change.
        if (MostraEmpresaDoLote)
            EmpresasDoLote = new DividendoDoLancamento(_conn).Opcoes().Where(o => !o.EhCadastrar).ToList();
        else
            _empresaDoLote = null;
        foreach (var p in new[] { nameof(MostraEmpresaDoLote), nameof(EmpresasDoLote), nameof(EmpresaDoLote), nameof(LoteSemEmpresaCadastrada) })
            OnPropertyChanged(p);
    }

    /// <summary>Liga as linhas marcadas que receberam uma categoria de dividendo ou JCP à empresa
    /// escolhida para o lote, e diz o que ficou ligado, o que falhou e o que ficou sem empresa.</summary>
    private string DividendoDoLote(IEnumerable<long> marcadas, CategoriaARevisar cat)
    {
        if (!DividendoNoLoteDisponivel) return "";
        var tipo = TipoDaDistribuicaoDaCategoria(cat.Id);
        if (tipo is null) return "";

        var dividendo = new DividendoDoLancamento(_conn);
        var lancamentos = new LancamentoRepository(_conn);
        var empresa = MostraEmpresaDoLote ? EmpresaDoLote : null;
        int ligadas = 0, jaRegistradas = 0, semEmpresa = 0, doExterior = 0;
        var falhas = new List<string>();
        foreach (var id in marcadas.Distinct())
        {
            var l = lancamentos.Obter(id);
            // A row is skipped if it no longer exists, did not keep this category, or is not a
            // credit (value less than or equal to zero).
            if (l is null || l.CategoriaId != cat.Id || l.Valor <= 0) continue;
            if (DividendoDoExterior.EhContaDoExterior(_conn, l.ContaId)) { doExterior++; continue; }
            var ligacao = dividendo.DaLinha(id);
            // A row already linked with the same type is left out of every count, including
            // "linked".
            if (ligacao is not null && ligacao.Tipo == tipo) continue;
            if (empresa is null || empresa.Id <= 0) { semEmpresa++; continue; }
            // A row whose competence date cannot be read is skipped silently and is not counted
            // anywhere. The first 10 characters of Data are taken as the date.
            if (DividendoDoLancamento.LerCompetencia(null, l.Data.Substring(0, 10), out int ano, out int mes) is not null) continue;
            try
            {
                var resultado = dividendo.Ligar(id, empresa.Id, ano, mes, tipo);
                ligadas++;
                // Achada still counts as linked. It only adds the note that the row was already
                // recorded.
                if (resultado.Achada) jaRegistradas++;
            }
            catch (InvalidOperationException e)
            {
                falhas.Add("«" + (l.Descricao ?? "").Trim() + "»: " + e.Message);
            }
        }

        bool jcp = tipo == "jcp";
        // The company is not null whenever ligadas > 0, because rows without a company were
        // counted as semEmpresa and never reached Ligar.
        var ligadasTxt = ligadas <= 0 ? "" :
            $" {Plural.De(ligadas, "linha ficou ligada", "linhas ficaram ligadas")} a «{empresa!.Nome}» em IRPF › Dividendo de PJ ({(jcp ? "JCP" : "lucros")}, "
            + "cada uma pelo valor dela, na competência do mês do recebimento)"
            + (jaRegistradas > 0 ? "; " + Plural.De(jaRegistradas, "já estava registrada", "já estavam registradas") + " lá e só " + (jaRegistradas == 1 ? "foi ligada" : "foram ligadas") : "")
            + ".";
        var falhasTxt = falhas.Count <= 0 ? "" :
            " Não " + (falhas.Count == 1 ? "foi ligada" : "foram ligadas") + ": " + string.Join("; ", falhas);
        var semEmpresaTxt = semEmpresa <= 0 ? "" :
            $" {Plural.De(semEmpresa, "linha ficou", "linhas ficaram")} na categoria {(jcp ? "de JCP" : "de dividendos de empresa")} sem dizer de qual empresa veio: "
            + "marque-as, escolha «De qual empresa (para todas)» e clique de novo, ou edite cada uma no Extrato (Editar).";
        return ligadasTxt + falhasTxt + semEmpresaTxt
            + (doExterior > 0 ? " " + Plural.De(doExterior, "linha é", "linhas são") + " de conta do exterior: o dividendo de lá diz a aplicação, não a empresa — edite no Extrato (Editar) e escolha «Qual aplicação»." : "");
    }

    // ---- Operação de cripto que ficou faltando e par que se anula ------

    /// <summary>Esquece as sugestões de par e relê quais lançamentos já têm operação de cripto.</summary>
    private void EsquecerParesECripto()
    {
        _parSugerido.Clear();
        try
        {
            // Any crypto operation with a transaction id marks that transaction as done. If the
            // read fails, no transaction counts as having an operation.
            _comOperacaoDeCripto = _conn.Query<long>(
                "SELECT lancamento_id FROM cripto_operacao WHERE lancamento_id IS NOT NULL").ToHashSet();
        }
        catch (SqliteException) { _comOperacaoDeCripto = new HashSet<long>(); }
    }

    /// <summary>Compra ou venda de cripto (não a corretagem) que ainda não tem a operação registrada.</summary>
    internal bool EhCriptoSemOperacao(long lancamentoId, string descricao)
    {
        if (!SementeDeSugestoes.EhMovimentoDeCripto(RegraDeCategoriaRepository.Normalizar(descricao))
            || CorretagemDaCripto.EhCorretagemDeCripto(descricao))
            return false;
        // This covers a row asking before the first Recarregar has filled the set.
        if (_comOperacaoDeCripto is null) EsquecerParesECripto();
        return !_comOperacaoDeCripto!.Contains(lancamentoId);
    }

    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdRegistrarCripto;

    private CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>? _cmdParSemEfeito;

    /// <summary>A sugestão de contraparte desta linha (ou null), lembrada até a próxima recarga.</summary>
    internal SugestaoDePar? ParSugeridoDe(long lancamentoId)
    {
        if (_parSugerido.TryGetValue(lancamentoId, out var s)) return s;
        try { s = new ParQueSeAnulaService(_conn).Sugestoes(lancamentoId).FirstOrDefault(); }
        catch (SqliteException) { s = null; }
        // Null results, including a failed read, are cached too, so there is no new query until
        // the next reload clears the cache.
        return _parSugerido[lancamentoId] = s;
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> RegistrarOperacaoDeCriptoCommand =>
        _cmdRegistrarCripto ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            if (item is null || !item.PodeRegistrarOperacaoDeCripto) return;
            if (_navegar is null)
            {
                Voz = "Esta tela não tem navegador: abra Investimentos › Criptos e registre a operação.";
                return;
            }
            // A non-null return from the navigator is an error message and is shown as it is.
            var resultado = _navegar(PseudoRota.CriptoDaLinha(item.Id));
            Voz = resultado is null
                ? $"Registrar a operação de «{item.Descricao}»: Investimentos › Criptos abriu com a data, o ativo e o valor da linha. Digite a quantidade e a custódia."
                : resultado;
        });

    /// <summary>Marca o par como sem efeito: as duas saem da receita, da despesa e desta caixa.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM> MarcarParSemEfeitoCommand =>
        _cmdParSemEfeito ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ItemARevisarVM>(item =>
        {
            var sugestao = item?.ParSugerido;
            if (sugestao is null) return;
            try { ExigirEscrita(); }
            catch (Exception e) { Voz = e.Message; return; }
            try
            {
                new ParQueSeAnulaService(_conn).Casar(sugestao.LancamentoId, sugestao.OutroId);
                // The message is set before Recarregar. Exceptions from the reload other than the
                // two caught types still leave this message on screen.
                Voz = $"«{item!.Descricao}» e «{sugestao.OutraDescricao}» ficaram como par que se anula (sem efeito): as duas saíram das receitas e despesas e desta caixa.";
                Recarregar();
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException)
            { Voz = e.Message; }
        });
}

// OpcaoDeOutraConta, declared here a second time, stands once in OpcaoDeOutraConta.cs (with its ToString).
