namespace BRABELIX.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;
using Plural = BRABELIX.App.Services.Plural;

/// <summary>
/// Um nó da ÁRVORE de categorias (§13.8): o raiz (nível 1) fica na
/// coleção de cima, as filhas aninhadas por <see cref="Filhas"/>. Alimenta o <c>TreeView</c> da tela.
/// </summary>
public sealed class CategoriaNo
{
    /// <summary>As categorias-filhas deste nó.</summary>
    public System.Collections.ObjectModel.ObservableCollection<CategoriaNo> Filhas { get; } = new();

    public CategoriaNo(Categoria categoria, int nivel)
    {
        Categoria = categoria;
        Nivel = nivel;
    }

    public Categoria Categoria { get; }
    public long Id => Categoria.Id;
    public string Nome => Categoria.Nome;
    public bool Ativa => Categoria.Ativa;
    /// <summary>Nível na árvore, a partir de 1 (grupo).</summary>
    public int Nivel { get; }

    /// <summary>Veio da fábrica (tem código).</summary>
    public bool DaSemente => Categoria.Codigo is not null;

    /// <summary>
    /// O detalhe que vai no fim da LINHA: o tratamento fiscal em PORTUGUÊS CLARO (o vocabulário da casa, §1.4),
    /// «não-consumo» quando a natureza é essa, e «OCULTA» quando não aparece mais no lançamento novo.
    /// Categoria comum, sem traço nenhum, sai sem detalhe.
    /// </summary>
    public string Detalhe
    {
        get
        {
            var partes = new List<string>();
            if (Categoria.Tratamento is not null)
                partes.Add(TratamentoFiscal.Rotulo(Categoria.Tratamento));
            if (Categoria.Natureza == "nao_consumo")
                partes.Add("não-consumo (não infla o gasto do mês)");
            if (!Ativa)
                partes.Add("OCULTA");
            // Example: a hidden nao_consumo category without tratamento gives "· não-consumo (não
            // infla o gasto do mês) · OCULTA". A category with none of these traits gives "".
            return partes.Count == 0 ? "" : "· " + string.Join(" · ", partes);
        }
    }
}

/// <summary>
/// Uma linha da LISTA PLANA de categorias (§13.8) — o <c>ComboBox</c> da seleção.
/// <para>
/// <see cref="Rotulo"/> é a forma exata que aparece na lista da caixa: a hierarquia
/// desenhada com recuo (três espaços por nível) e o marcador «(oculta)» quando não está ativa.
/// <see cref="No"/> é o próprio <see cref="CategoriaNo"/>, de onde saem o Id, os filhos e o resto.
/// </para>
/// </summary>
/// <param name="No">O nó da árvore, de onde saem o Id e o resto da categoria.</param>
/// <param name="Rotulo">O rótulo exibido, já com o recuo e o marcador «(oculta)» se houver.</param>
public sealed record CategoriaParaSelecao(CategoriaNo No, string Rotulo)
{
    /// <summary>O rótulo exibido na caixa.</summary>
    public override string ToString() => Rotulo;

    /// <summary>O nome lido pela leitora de tela quando a caixa está recolhida — o próprio <see cref="Rotulo"/>.</summary>
    public string NomeAcessivel => Rotulo;
}

/// <summary>
/// Árvore COMPLETA de categorias (<c>categoria</c>, hierarquia PAI/FILHO): alimenta o
/// cadastro da tela Categorias — montar a árvore, criar raiz e subcategoria, renomear, excluir,
/// ocultar, reativar e aplicar o tratamento fiscal. As categorias de fábrica (com código) não podem
/// ser excluídas, só renomeadas ou ocultadas.
/// </summary>
public sealed class CategoriasViewModel : ViewModelBase
{
    private readonly CategoriaRepository _cats;
    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;

    /// <summary>A categoria marcada na árvore.</summary>
    private CategoriaNo? _selecionada;

    /// <summary>O item escolhido na caixa de seleção plana.</summary>
    private CategoriaParaSelecao? _selecionadaViaCombo;

    /// <summary>A opção da caixa de tratamento fiscal que significa «sem tratamento» (grava NULL).</summary>
    public const string SemTratamento = "(sem tratamento fiscal)";

    /// <summary>A mensagem da última operação.</summary>
    private string _resultado = null!;

    /// <summary>O teto do campo Nome (§13.8).</summary>
    public const int LimiteDoNome = 50;

    /// <summary>A árvore (§13.8), nós aninhados — o <c>TreeView</c> da tela liga aqui.</summary>
    public ObservableCollection<CategoriaNo> Arvore { get; } = new ObservableCollection<CategoriaNo>();

    /// <summary>As categorias ativas, disponíveis para lançamento novo.</summary>
    public ObservableCollection<Categoria> DisponiveisParaNovo { get; } = new ObservableCollection<Categoria>();

    public CategoriasViewModel(SqliteConnection conn)
    {
        _conn = conn;
        // PodeCriarCategoria and MotivoCriar depend on PodeEscreverAgora, which lives in the base
        // class. This handler forwards its change notification so the button and its reason
        // refresh when the write mode changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeCriarCategoria));
                OnPropertyChanged(nameof(MotivoCriar));
            }
        };
        _cats = new CategoriaRepository(conn);
        CriarCommand = new RelayCommand(() => Criar());
        RenomearCommand = new RelayCommand(Renomear);
        ExcluirCommand = new RelayCommand(Excluir);
        OcultarCommand = new RelayCommand(() => DefinirOculta(true));
        ReativarCommand = new RelayCommand(() => DefinirOculta(false));
        AplicarTratamentoCommand = new RelayCommand(AplicarTratamento);
        Recarregar();
    }

    public bool Vazio => Arvore.Count == 0;

    /// <summary>A CONTAGEM que o cabeçalho mostra: conta os NÓS da árvore (raízes e filhas recursivamente).</summary>
    public string QuantosFmt => Plural.De(ContarNos(Arvore), "categoria", "categorias");

    private static int ContarNos(System.Collections.Generic.IEnumerable<CategoriaNo> nos)
    {
        var n = 0;
        foreach (var no in nos)
            n += 1 + ContarNos(no.Filhas);
        return n;
    }

    /// <summary>O aviso da lista vazia.</summary>
    public string MensagemVazio =>
"Nenhuma categoria cadastrada. Se você acabou de atualizar o BRABELIX, feche e abra de novo — a árvore que vem de fábrica é semeada na abertura da base.";

    /// <summary>A categoria marcada na árvore.</summary>
    public CategoriaNo? Selecionada
    {
        get => _selecionada;
        set
        {
            // SetProperty returns false when the same node is assigned again. In that case the
            // edit boxes are not reloaded and nothing is re-announced.
            if (!SetProperty(ref _selecionada, value)) return;
            // Escolher uma já cadastrada carrega o nome e o tratamento dela nas caixas de edição.
            if (value is not null)
            {
                Nome = value.Nome;
                Tratamento = value.Categoria.Tratamento ?? SemTratamento;   // sem tratamento: a opção da caixa que diz isso
            }
            foreach (var nome in new[]
            {
                nameof(TemSelecao), nameof(AlvoDoNovo), nameof(PodeCriarFilha),
                nameof(PodeCriarCategoria), nameof(MotivoCriar), nameof(RotuloDaSelecao),
            })
                OnPropertyChanged(nome);
        }
    }

    /// <summary>
    /// A seleção feita pelo <c>ComboBox</c> plano da tela (§13.8) — trocar aqui seleciona o MESMO nó da árvore.
    /// </summary>
    public CategoriaParaSelecao? SelecionadaViaCombo
    {
        get => _selecionadaViaCombo;
        set
        {
            if (!SetProperty(ref _selecionadaViaCombo, value)) return;
            // A null from the combo box, for example while its list is being refilled, does not
            // clear the tree selection.
            if (value is not null)
                Selecionada = value.No;
        }
    }

    /// <summary>O TEXTO do filtro da caixa de seleção (§13.8) — rebate em <see cref="RefiltrarSelecao"/>.</summary>
    private string _filtroDeCategoria = "";

    /// <summary>
    /// O filtro da caixa de seleção da categoria (§13.8) — casa pelo NOME, sem diferenciar caixa alta.
    /// </summary>
    public string FiltroDeCategoria
    {
        get => _filtroDeCategoria;
        set
        {
            if (SetProperty(ref _filtroDeCategoria, value))
                RefiltrarSelecao();
        }
    }

    /// <summary>
    /// As categorias QUE COUBERAM no filtro — o ITEMSSOURCE da <c>ComboBox</c>, limitado a 40 itens.
    /// </summary>
    public ObservableCollection<CategoriaParaSelecao> FiltradasParaSelecao { get; } = new();

    /// <summary>
    /// A lista PLANA de seleção (§13.8, com a hierarquia de pais→filhos) — a lista-mãe que
    /// <see cref="RefiltrarSelecao"/> casa com o texto do filtro da tela. Atualizada a cada
    /// <see cref="Recarregar"/>.
    /// </summary>
    public ObservableCollection<CategoriaParaSelecao> TodasParaSelecao { get; } = new();

    /// <summary>
    /// Rebate o texto do filtro na lista de <see cref="FiltradasParaSelecao"/>: ignora caixa alta e
    /// busca a partir de QUALQUER lugar do nome. Texto em branco mostra as primeiras, até 40 itens.
    /// </summary>
    private void RefiltrarSelecao()
    {
        FiltradasParaSelecao.Clear();
        var filtro = (_filtroDeCategoria ?? "").Trim();
        foreach (var c in TodasParaSelecao)
        {
            // The filter matches on the bare name, not on Rotulo. Leading indentation and the
            // «(oculta)» marker therefore never affect a match, and hidden categories still show
            // up.
            if (filtro.Length > 0 && !c.No.Nome.Contains(filtro, System.StringComparison.OrdinalIgnoreCase))
                continue;
            FiltradasParaSelecao.Add(c);
            // The list is capped at 40 items. With an empty filter, these are the first 40 in tree
            // order.
            if (FiltradasParaSelecao.Count >= 40) break;
        }
        OnPropertyChanged(nameof(FiltradasParaSelecao));
    }

    /// <summary>
    /// Monta <see cref="TodasParaSelecao"/> pela ordem da árvore (§13.8): o nome de cada
    /// nó recua três espaços por nível (raiz sem recuo). <see cref="Recarregar"/> chama isto logo
    /// depois de reconstruir a árvore.
    /// </summary>
    private void RecarregarSelecaoPlana()
    {
        void Desce(CategoriaNo no)
        {
            // Three spaces per level below the root. Example: level 1 gets 0 spaces, level 2 gets
            // 3 and level 3 gets 6.
            var recuo = new string(' ', (no.Nivel - 1) * 3);
            TodasParaSelecao.Add(new CategoriaParaSelecao(
                No: no, Rotulo: recuo + no.Nome + (no.Ativa ? "" : " (oculta)")));
            foreach (var filho in no.Filhas) Desce(filho);
        }
        // The list is cleared before the recursive walk, so each node appears exactly once, in
        // depth-first order (parent before its children).
        TodasParaSelecao.Clear();
        foreach (var raiz in Arvore) Desce(raiz);
        OnPropertyChanged(nameof(TodasParaSelecao));
        RefiltrarSelecao();
    }

    public bool TemSelecao => Selecionada is not null;

    /// <summary>
    /// O nó selecionado ainda aceita um filho: a interface limita a árvore a três níveis.
    /// </summary>
    public bool PodeCriarFilha => Selecionada is { Nivel: <= 2 };

    /// <summary>A linha que diz o QUE a seleção É (§13.8); aparece no Modo Escrita.</summary>
    public string RotuloDaSelecao => Selecionada is { } s
        ? $"Selecionada: {s.Nome}" + (s.DaSemente ? " (veio de fábrica)" : " (criada por você)")
        : "Nada selecionado: a nova categoria nasce como grupo (primeiro nível).";

    /// <summary>ONDE a nova categoria vai nascer (§13.8).</summary>
    public string AlvoDoNovo
    {
        get
        {
            if (Selecionada is { } s)
            {
                if (!PodeCriarFilha)
                    return $"«{s.Nome}» já está no terceiro nível: a árvore vai até três níveis, então não dá para criar abaixo dela.";
                return $"Nasce dentro de «{s.Nome}».";
            }
            return "Nasce como grupo.";
        }
    }

    // As naturezas do dropdown — o valor SEM acento é o do banco: «despesa», «receita» e «nao_consumo».
    private string _nome = "";
    private string _natureza = "despesa";

    /// <summary>O nome em edição — usado para criar uma categoria nova ou renomear a selecionada.</summary>
    public string Nome
    {
        get => _nome;
        set
        {
            if (SetProperty(ref _nome, value))
            {
                OnPropertyChanged(nameof(PodeCriarCategoria));
                OnPropertyChanged(nameof(MotivoCriar));
            }
        }
    }

    /// <summary>Se o nome digitado é EXATAMENTE o da categoria selecionada (ignora caixa alta e espaços).</summary>
    private bool NomeEhODaSelecionada =>
        Selecionada is { } s && string.Equals((Nome ?? "").Trim(), s.Nome.Trim(), System.StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// O botão «Criar a categoria» liga quando se pode escrever, há NOME, o lugar aceita um filho e o
    /// nome não é o da própria categoria selecionada; o porquê do botão inerte está em <see cref="MotivoCriar"/>.
    /// </summary>
    public bool PodeCriarCategoria =>
        PodeEscreverAgora && (Nome ?? "").Trim().Length > 0 && (Selecionada is null || PodeCriarFilha) && !NomeEhODaSelecionada;

    /// <summary>O motivo do botão «Criar a categoria» estar desligado; vazio quando ele está ligado.</summary>
    public string MotivoCriar =>
        !PodeEscreverAgora ? MotivoDaEscrita
        : (Nome ?? "").Trim().Length == 0 ? "Digite o nome da categoria — o botão «Criar a categoria» liga quando houver nome."
        : NomeEhODaSelecionada ? $"«{Selecionada!.Nome.Trim()}» é o nome da categoria selecionada — para criar uma nova dentro dela, digite outro nome; para trocar este, use «Renomear»."
        : (Selecionada is not null && !PodeCriarFilha) ? AlvoDoNovo
        : "";

    /// <summary>A natureza da categoria nova: «despesa», «receita» ou «nao_consumo».</summary>
    public string Natureza { get => _natureza; set => SetProperty(ref _natureza, value); }

    /// <summary>
    /// As naturezas na ordem em que aparecem na caixa. O VALOR SEM ACENTO é o do banco.
    /// </summary>
    public IReadOnlyList<string> Naturezas { get; } = new[] { "despesa", "receita", "nao_consumo" };

    /// <summary>Os tratamentos fiscais da caixa: «(sem tratamento fiscal)» seguido dos do
    /// <b>vocabulário da casa</b> (<see cref="TratamentoFiscal.Conhecidos"/>, §1.4).</summary>
    public IReadOnlyList<string> Tratamentos { get; } = new[] { SemTratamento }
        .Concat(TratamentoFiscal.Conhecidos).ToList();

    /// <summary>O TRATAMENTO FISCAL em edição (§13.8). Escolher uma categoria carrega o tratamento dela;
    /// «Aplicar tratamento» grava o valor na selecionada.</summary>
    private string _tratamento = SemTratamento;
    public string Tratamento { get => _tratamento; set => SetProperty(ref _tratamento, value); }

    /// <summary>A mensagem da última operação.</summary>
    public string Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    public RelayCommand CriarCommand { get; }
    public RelayCommand RenomearCommand { get; }
    public RelayCommand ExcluirCommand { get; }
    public RelayCommand OcultarCommand { get; }
    public RelayCommand ReativarCommand { get; }
    public RelayCommand AplicarTratamentoCommand { get; }

    /// <summary>O aviso de nome acima do <see cref="LimiteDoNome"/>.</summary>
    private static string VozDoLimiteDoNome(string nome) =>
        $"O nome tem {nome.Length} caracteres, e o limite é {LimiteDoNome}: encurte. Nada foi gravado.";

    /// <summary>
    /// Cria a categoria com o texto de «Nova categoria» (§13.8): COM uma linha selecionada, dentro
    /// dela; SEM nada, como grupo no nível raiz. Nasce ATIVA. Nomes duplicados no MESMO pai e na mesma
    /// natureza (sem diferenciar caixa alta) são recusados de antemão. O tratamento escolhido entra na
    /// mesma gravação.
    /// </summary>
    public Categoria? Criar()
    {
        ExigirEscrita(); // Categorias is DB writes too (see ExigirEscrita)
        var nome = (Nome ?? "").Trim();
        if (nome.Length == 0) { Resultado = "Digite o nome da categoria."; return null; }
        if (Selecionada is not null && !PodeCriarFilha)
        {
            Resultado = AlvoDoNovo;
            return null;
        }
        if (NomeEhODaSelecionada) { Resultado = MotivoCriar; return null; }
        // The length limit is checked last among the cheap checks. Example: a 51-character name is
        // refused here with its length in the message, and nothing is written.
        if (nome.Length > LimiteDoNome) { Resultado = VozDoLimiteDoNome(nome); return null; }
        try
        {
            // Se o lado receita/não-receita da caixa difere do da mãe, vale a natureza da mãe.
            var natureza = Selecionada is { Categoria: { Natureza: var nm } } && (nm == "receita") != (Natureza == "receita")
                ? Selecionada.Categoria.Natureza : Natureza;
            var paiDoNovo = Selecionada?.Id;
            // The duplicate check runs after the natureza has been settled, so it compares against
            // the natureza that will actually be stored. For a root, paiDoNovo is null, and null
            // == null matches the other roots. Stored names are trimmed before the
            // case-insensitive comparison.
            var duplicada = _cats.Listar().Any(c => c.PaiId == paiDoNovo && c.Natureza == natureza
                && string.Equals(c.Nome.Trim(), nome, System.StringComparison.CurrentCultureIgnoreCase));
            if (duplicada)
            {
                Resultado = $"Já existe «{nome}» nesse mesmo lugar da árvore. Escolha outro nome.";
                return null;
            }
            var categoria = _cats.Inserir(Categoria.Nova(nome, natureza, Selecionada?.Id) with
            {
                Tratamento = Tratamento is null or SemTratamento ? null : Tratamento,
            });
            Resultado = Selecionada is null
                ? $"«{nome}» criada como grupo."
                : $"«{nome}» criada dentro de «{Selecionada.Nome}».";
            // Nome is cleared but the selection is kept. Recarregar restores it by id, so the next
            // creation lands in the same place.
            Nome = "";
            Recarregar();
            return categoria;
        }
        catch (SqliteException ex)
        {
            // The early duplicate check and the insert are separate steps. A UNIQUE failure from
            // the database is therefore still turned into the same "already exists" message. Any
            // other SQLite error is shown as it is.
            Resultado = ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                ? $"Já existe «{nome}» nesse mesmo lugar da árvore."
                : "Não foi possível criar: " + ex.Message;
            return null;
        }
    }

    /// <summary>Renomeia a categoria selecionada com o texto da caixa de nome, recusando nome repetido no mesmo pai e natureza (§13.8).</summary>
    public void Renomear()
    {
        ExigirEscrita(); // Categorias is DB writes too (see ExigirEscrita)
        if (Selecionada is not { } atual)
        {
            Resultado = "Selecione a categoria que quer renomear.";
            return;
        }
        var novo = (Nome ?? "").Trim();
        if (novo.Length == 0)
        {
            Resultado = "Digite o novo nome.";
            return;
        }
        if (novo.Length > LimiteDoNome)
        {
            Resultado = VozDoLimiteDoNome(novo);
            return;
        }
        // COALESCE(pai_id,-1) on both sides makes two roots, whose pai_id is NULL, compare as
        // siblings. A plain = against NULL would never match. The row being renamed is excluded by
        // id, so renaming to the same name with different letter case is not counted as a
        // duplicate.
        var duplicada = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM categoria WHERE id<>@id AND lower(trim(nome))=lower(@nome) "
            + "AND natureza=(SELECT natureza FROM categoria WHERE id=@id) "
            + "AND COALESCE(pai_id,-1)=COALESCE((SELECT pai_id FROM categoria WHERE id=@id),-1)",
            new { id = atual.Id, nome = novo.ToLowerInvariant() }) > 0;
        if (duplicada)
        {
            Resultado = $"Já existe «{novo}» nesse mesmo lugar da árvore. Escolha outro nome.";
            return;
        }
        try
        {
            _cats.Renomear(atual.Id, novo);
        }
        catch (SqliteException ex) when (ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase))
        {
            Resultado = $"Já existe «{novo}» nesse mesmo lugar da árvore. Escolha outro nome.";
            return;
        }
        Resultado = $"«{atual.Nome}» agora se chama «{novo}».";
        Recarregar();
    }

    /// <summary>
    /// Exclui a categoria selecionada (§13.8). Recusa as de fábrica (com código), as que algo usa
    /// (<see cref="CategoriaRepository.QuemUsa"/>) e as que têm categorias dentro — para essas, a
    /// saída é «Ocultar a categoria».
    /// </summary>
    public void Excluir()
    {
        ExigirEscrita(); // Categorias is DB writes too (see ExigirEscrita)
        if (Selecionada is not { } atual)
        {
            Resultado = "Selecione a categoria que quer excluir.";
            return;
        }
        // A non-empty Codigo marks a factory category. Those are refused before any usage query
        // runs.
        if (!string.IsNullOrEmpty(atual.Categoria.Codigo))
        {
            Resultado =
$"«{atual.Nome}» é categoria DE FÁBRICA ({atual.Categoria.Codigo}) — ela não se exclui: "
            + "o BRABELIX a usa por código (o plano fiscal, o split do financiamento). Para tirá-la das escolhas de lançamento novo, use «Ocultar a categoria» — o passado continua explicado.";
            // The tree is reloaded even though nothing was written, so the display reflects the
            // current database.
            Recarregar();
            return;
        }
        var referentes = _cats.QuemUsa(atual.Id);
        var temFilhas = _cats.TemFilhas(atual.Id);
        // Both the blockers are gathered into one message, joined with ", e ", instead of stopping
        // at the first one found.
        if (referentes.Count > 0 || temFilhas)
        {
            var resumo = new List<string>();
            if (referentes.Count > 0)
                resumo.Add("há " + string.Join(", ", referentes) + " apontando para ela");
            if (temFilhas)
                resumo.Add("ela tem categorias dentro");
            Resultado =
$"«{atual.Nome}» NÃO foi excluída porque está em uso — {string.Join(", e ", resumo)}. "
            + "Excluir apagaria o rótulo do que já aconteceu. Para tirá-la das listas de lançamento novo, use «Ocultar a categoria» — o passado continua explicado.";
            Recarregar();
            return;
        }
        try
        {
            _cats.Excluir(atual.Id);
            Resultado = $"«{atual.Nome}» excluída — ela não era usada por nada.";
            // The selection is cleared before Recarregar. Otherwise Recarregar would look for the
            // deleted id, which would fail anyway. Clearing it through the property also refreshes
            // the properties that depend on the selection.
            Selecionada = null;
            Recarregar();
        }
        catch (Exception ex)
        {
            Resultado = $"«{atual.Nome}» não pôde ser excluída: {ex.Message}";
        }
    }

    /// <summary>
    /// Oculta a categoria selecionada (<c>ativa = 0</c>) ou reativa (§3.23 item 7): ela
    /// deixa de aparecer nas escolhas de lançamento novo, mas continua existindo — o passado segue explicado.
    /// </summary>
    public void DefinirOculta(bool oculta)
    {
        // Unlike the other commands, a refusal from ExigirEscrita is shown in Resultado here
        // instead of escaping from the command.
        try
        {
            ExigirEscrita();
        }
        catch (Exception ex)
        {
            Resultado = ex.Message;
            return;
        }
        if (Selecionada is not { } atual)
        {
            Resultado = "Selecione a categoria primeiro.";
            return;
        }
        // Hiding stores ativa = 0 and reactivating stores ativa = 1. The row and everything that
        // points to it are left untouched.
        _cats.DefinirAtiva(atual.Id, !oculta);
        Resultado = oculta
            ? $"«{atual.Nome}» ocultada: some do lançamento novo, continua nos antigos."
            : $"«{atual.Nome}» está de volta às listas.";
        Recarregar();
    }

    /// <summary>Muda o tratamento fiscal da categoria selecionada para o valor da caixa (§13.8).</summary>
    public void AplicarTratamento()
    {
        ExigirEscrita(); // Categorias is DB writes too (see ExigirEscrita)
        if (Selecionada is not { } atual)
        {
            Resultado = "Selecione a categoria primeiro.";
            return;
        }
        try
        {
            // The same «sem tratamento» → NULL mapping used by Criar. An ArgumentException from
            // the repository becomes the user's message.
            _cats.DefinirTratamento(atual.Id, Tratamento is SemTratamento ? null : Tratamento);
            Resultado = $"«{atual.Nome}»: {TratamentoFiscal.Rotulo(Tratamento is SemTratamento ? null : Tratamento)}.";
            Recarregar();
        }
        catch (System.ArgumentException ex)
        {
            Resultado = ex.Message;
        }
    }

    /// <summary>
    /// Reconstrói a árvore aninhada (§13.8) — após criar, renomear ou ocultar — e restaura a
    /// SELEÇÃO pelo id, sem recarregar as caixas de edição.
    /// </summary>
    public void Recarregar()
    {
        // The selection id is captured before Arvore is cleared, because the node objects are all
        // rebuilt. It is restored by id afterwards; if that id no longer exists, the selection
        // becomes null.
        var selecionadoId = Selecionada?.Id;
        Arvore.Clear();
        DisponiveisParaNovo.Clear();
        var linhas = _cats.Listar();
        var porId = linhas.ToDictionary(c => c.Id);
        // Every node's level is worked out before any node is linked. NivelDe climbs through
        // porId, the flat dictionary of rows, so it does not depend on the order in which Listar
        // returns parents and children.
        var nos = linhas.ToDictionary(c => c.Id, c => new CategoriaNo(c, NivelDe(c)));
        foreach (var l in linhas)
        {
            // A row whose parent id is not among the loaded rows is not dropped. It is added to
            // the top of the tree, which matches the level 1 that NivelDe gives it.
            if (l.PaiId is { } paiId && nos.TryGetValue(paiId, out var paiNo))
                paiNo.Filhas.Add(nos[l.Id]);
            else
                Arvore.Add(nos[l.Id]); // pais desconhecidos entram no topo
            // Hidden categories stay in the tree and in the flat list, but only active ones go
            // into DisponiveisParaNovo.
            if (l.Ativa)
                DisponiveisParaNovo.Add(l);
        }
        // Writes the field directly instead of going through Selecionada. The setter would copy
        // the node's name and tratamento into the edit boxes and wipe what the user typed. The
        // notification for Selecionada is raised a few lines below instead.
        _selecionada = selecionadoId is { } id && nos.TryGetValue(id, out var escolhido) ? escolhido : null;
        RecarregarSelecaoPlana();
        foreach (var nome in new[]
        {
            nameof(Vazio), nameof(QuantosFmt), nameof(Selecionada),
            nameof(TemSelecao), nameof(AlvoDoNovo), nameof(PodeCriarFilha),
            nameof(RotuloDaSelecao),
            nameof(PodeCriarCategoria), nameof(MotivoCriar),
        })
            OnPropertyChanged(nome);

        // O nível FÍSICO de um nó: quantos pais o ligam a uma raiz da tabela, independente da
        // natureza. Sobe pelo dicionário por PaiId, com guarda de dez níveis contra ciclos.
        int NivelDe(BRABELIX.Data.Domain.Categoria c)
        {
            var nivel = 1;
            var atual = c;
            // Climbs one parent at a time and stops at ten, so a cycle in pai_id cannot loop
            // forever. A root has level 1, its child level 2 and a grandchild level 3. A parent id
            // that is not in the table ends the climb, so that row counts as level 1.
            while (atual.PaiId is { } pai && porId.TryGetValue(pai, out var paiCat) && nivel < 10)
            {
                atual = paiCat; nivel++;
            }
            return nivel;
        }
    }

    /// <summary>Cria uma categoria RAIZ — <em>grupo</em> (<c>pai_id NULL</c>) — com o nome e natureza dados.</summary>
    /// <param name="nome">O nome do grupo.</param>
    /// <param name="natureza">A natureza: <c>"despesa"</c> | <c>"receita"</c> | <c>"nao_consumo"</c>.</param>
    /// <returns>A categoria gravada.</returns>
    public Categoria CriarRaiz(string nome, string natureza)
    {
        ExigirEscrita(); // Categorias is DB writes too (see ExigirEscrita)
        var categoria = _cats.Inserir(Categoria.Nova(nome, natureza, null));
        Recarregar();
        return categoria;
    }

    /// <summary>
    /// Cria uma SUBcategoria sob <paramref name="paiId"/> (§13.8).
    /// </summary>
    /// <param name="nome">O nome da subcategoria.</param>
    /// <param name="natureza">A natureza.</param>
    /// <param name="paiId">O id da categoria-mãe.</param>
    /// <returns>A subcategoria gravada.</returns>
    public Categoria CriarFilha(string nome, string natureza, long paiId)
    {
        ExigirEscrita(); // Categorias is DB writes too (see ExigirEscrita)
        var categoria = _cats.Inserir(Categoria.Nova(nome, natureza, paiId));
        Recarregar();
        return categoria;
    }

    /// <summary>Renomeia uma categoria (inclusive as de fábrica).</summary>
    /// <param name="id">O id da categoria.</param>
    /// <param name="nome">O novo nome.</param>
    public void Renomear(long id, string nome) { ExigirEscrita(); _cats.Renomear(id, nome); Recarregar(); }

    /// <summary>
    /// <b>Desativa</b> uma categoria (§13.8, item 7 de §3.23): ela deixa de aparecer nas escolhas de
    /// lançamento novo, e o passado segue explicado.
    /// </summary>
    /// <param name="id">O id da categoria.</param>
    public void Desativar(long id) { ExigirEscrita(); _cats.DefinirAtiva(id, false); Recarregar(); }

    /// <summary>Reativa uma categoria desativada — volta a aparecer nas listas.</summary>
    /// <param name="id">O id da categoria.</param>
    public void Reativar(long id) { ExigirEscrita(); _cats.DefinirAtiva(id, true); Recarregar(); }
}
