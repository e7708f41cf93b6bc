using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma opção da busca de categoria — uma linha da lista — que pode ser cabeçalho de grupo, a escolha
/// «sem categoria» ou uma categoria de fato. Só uma folha conta como escolha real de lançamento.
/// </summary>
public interface IOpcaoDeCategoria
{
    long? IdDaCategoria { get; }
    string TextoDaOpcao { get; }
    int NivelDaOpcao { get; }
    bool Selecionavel { get; }

    /// <summary>Pictograma da opção na lista, se tiver.</summary>
    string? IconeDaOpcao => null;
}

/// <summary>Um nó da hierarquia de categorias — o id interno, o pai e a natureza.</summary>
/// <param name="Id">O id interno da categoria.</param>
/// <param name="PaiId">O pai; <c>null</c> na raiz.</param>
/// <param name="Natureza">«receita»/«despesa» — a direção da categoria.</param>
/// <param name="Codigo">O código do plano (<c>V2-11-04</c>) — em branco em categoria criada na mão.</param>
public sealed record NoDeCategoria(long Id, long? PaiId, string Nome, string? Natureza, string? Codigo);

/// <summary>
/// A conta e o lançamento para os quais se escolhe a categoria. <c>null</c> em qualquer campo
/// significa «não importa» — e, portanto, nada esconde. <see cref="Sentido"/> segue o sinal do valor —
/// <c>«receita»</c> é receita, <c>«despesa»</c> é despesa, <c>null</c> não importa.
/// </summary>
/// <param name="CategoriaAtual">
/// A categoria que já está no lançamento que se edita — essa aparece sempre.
/// </param>
public sealed record ContextoDoLancamento(
    string? TipoDaConta = null,
    string? NaturezaDoDono = null,
    string? Sentido = null,
    long? CategoriaAtual = null)
{
    public const string Receita = "receita", Despesa = "despesa";

    /// <summary>
    /// Zero and null carry no direction, so they hide and reorder nothing; for example, -12.50
    /// gives «despesa».
    /// </summary>
    public static string? SentidoDoValor(decimal? valor)
        => valor is null || valor.Value == 0 ? null : valor.Value > 0 ? Receita : Despesa;
}

/// <summary>
/// O resultado de filtrar a hierarquia. <see cref="Mostra"/> e <see cref="Bloco"/> dizem, categoria a
/// categoria, se ela aparece e em que bloco de organização.
/// </summary>
/// <remarks>
/// Em que bloco cada categoria entra: 0 o sentido certo (ou indiferente), 1 o sentido contrário.
/// </remarks>
public sealed class PertinenciaDeCategorias
{
    public ContextoDoLancamento Contexto { get; }
    public int QuantasOcultas { get; }
    public bool Restringe => QuantasOcultas > 0;

    /// <summary>
    /// Por que as escondidas sumiram — uma cláusula por restrição, todas as que se aplicaram. Vem
    /// vazio quando nada foi escondido.
    /// </summary>
    public string Motivo { get; }
    private readonly IReadOnlySet<long> _pertinentes;
    private readonly IReadOnlyDictionary<long, int> _bloco;

    internal PertinenciaDeCategorias(IReadOnlySet<long> pertinentes, IReadOnlyDictionary<long, int> bloco, int ocultas, string motivo, ContextoDoLancamento contexto)
    {
        _pertinentes = pertinentes;
        _bloco = bloco;
        QuantasOcultas = ocultas;
        Motivo = motivo;
        Contexto = contexto;
    }

    /// <summary>Sem restrição nenhuma.</summary>
    public static readonly PertinenciaDeCategorias Todas =
        new(new HashSet<long>(), new Dictionary<long, int>(), 0, "", new ContextoDoLancamento());

    /// <summary>Se a categoria entra na lista. Na raiz é sempre mostrada.</summary>
    public bool Mostra(long? id)
        => id is not long i || !_bloco.ContainsKey(i) || _pertinentes.Contains(i);

    /// <summary>
    /// Em que bloco de organização a categoria aparece. Sem id vale -1; uma categoria que não está na
    /// hierarquia calculada vale 0.
    /// </summary>
    public int Bloco(long? id) => id is not long i ? -1 : _bloco.TryGetValue(i, out var b) ? b : 0;
}

/// <summary>
/// Decide o que uma conta NÃO pode escolher. <c>null</c> em qualquer um dos campos significa «sei
/// nada a respeito» — e por isso esconde nada.
/// </summary>
public static class CategoriasPertinentes
{
    /// <summary>O lado do plano a partir do CÓDIGO — vale o prefixo mais longo.</summary>
    public static readonly IReadOnlyList<(string Prefixo, LadoDaCategoria Lado)> LadoPorCodigo =
    [
        ("V2-", LadoDaCategoria.PessoaFisica),
        ("V2-17", LadoDaCategoria.PessoaJuridica),
        ("V2-18", LadoDaCategoria.PessoaJuridica),
        ("V2-19", LadoDaCategoria.PessoaJuridica),
        ("V2-11-02", LadoDaCategoria.Ambos),
        ("V2-11-05", LadoDaCategoria.Ambos),
        ("V2-12", LadoDaCategoria.Ambos),
    ];

    /// <summary>As que ficam de fora numa corretora/conta de investimento — são do orçamento de casa.</summary>
    public static readonly IReadOnlyList<string> ForaDaCorretora =
    [
        "V2-01", "V2-02", "V2-03", "V2-04", "V2-05", "V2-06", "V2-07", "V2-08", "V2-09",
        "V2-18-01", "V2-18-02", "V2-18-04", "V2-18-05", "V2-18-06",
    ];

    /// <summary>Os tipos de conta tratados como corretora ou investimento.</summary>
    public static readonly IReadOnlySet<string> TiposDeAplicacao =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "corretora", "investimento" };

    /// <summary>
    /// The prefix must end at a segment boundary: "V2-1" does not match "V2-12", but "V2-12"
    /// matches "V2-12-03". A prefix that ends in '-' matches any continuation.
    /// </summary>
    private static bool Prefixa(string codigo, string prefixo)
        => codigo.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)
           && (codigo.Length == prefixo.Length || prefixo.EndsWith('-') || codigo[prefixo.Length] == '-');

    /// <summary>
    /// O código que <b>vale</b> para a categoria: o dela, ou o do pai mais próximo que o tenha.
    /// <c>null</c> quando nada da cadeia tem código.
    /// </summary>
    private static string? CodigoQueVale(NoDeCategoria no, IReadOnlyDictionary<long, NoDeCategoria> porId)
    {
        // Limite contra laço no grafo de pais.
        var atual = no;
        // Sixteen steps bound the walk up the parents, so a cycle among PaiId values cannot loop
        // forever; deeper chains give null.
        for (var guarda = 0; guarda < 16; guarda++)
        {
            if (!string.IsNullOrWhiteSpace(atual.Codigo)) return atual.Codigo!.Trim();
            if (atual.PaiId is not long pid || !porId.TryGetValue(pid, out var pai)) return null;
            atual = pai;
        }
        return null;
    }

    /// <summary>A que lado do plano a categoria pertence, pelo código — <see cref="LadoDaCategoria.Ambos"/> se nada diz.</summary>
    public static LadoDaCategoria Lado(NoDeCategoria no, IReadOnlyDictionary<long, NoDeCategoria> porId)
    {
        var codigo = CodigoQueVale(no, porId);
        if (codigo is null) return LadoDaCategoria.Ambos;
        var lado = LadoDaCategoria.Ambos;
        // The longest matching prefix wins. "V2-11-02-01" matches both "V2-" and "V2-11-02", so it
        // is Ambos; "V2-17-03" is PessoaJuridica.
        var mais = -1;
        foreach (var (prefixo, l) in LadoPorCodigo)
            if (prefixo.Length > mais && Prefixa(codigo, prefixo)) { lado = l; mais = prefixo.Length; }
        return lado;
    }

    /// <summary>
    /// This returns the topmost ancestor reachable within sixteen steps, or the node itself when
    /// its parent is missing from the tree.
    /// </summary>
    private static NoDeCategoria Raiz(NoDeCategoria no, IReadOnlyDictionary<long, NoDeCategoria> porId)
    {
        var atual = no;
        for (var guarda = 0; guarda < 16; guarda++)
        {
            if (atual.PaiId is not long pid || !porId.TryGetValue(pid, out var pai)) break;
            atual = pai;
        }
        return atual;
    }

    public static PertinenciaDeCategorias Calcular(IEnumerable<NoDeCategoria> arvore, ContextoDoLancamento contexto)
    {
        // Duplicate ids keep the first row, so ToDictionary cannot throw on repeats.
        var lista = arvore.GroupBy(n => n.Id).Select(g => g.First()).ToList();
        var porId = lista.ToDictionary(n => n.Id);
        // A parent id that points outside the tree does not count, so that node's parent is still
        // treated as a leaf.
        var temFilha = lista.Where(n => n.PaiId is long pid && porId.ContainsKey(pid))
                            .Select(n => n.PaiId!.Value).ToHashSet();

        var ladoDaConta = (contexto.NaturezaDoDono ?? "").Trim().ToLowerInvariant() switch
        {
            "juridica" => LadoDaCategoria.PessoaJuridica,
            "fisica" => LadoDaCategoria.PessoaFisica,
            _ => LadoDaCategoria.Ambos,
        };
        var ehAplicacao = contexto.TipoDaConta is { } t && TiposDeAplicacao.Contains(t.Trim());

        bool Pertinente(NoDeCategoria no)
        {
            var lado = Lado(no, porId);
            // A category is hidden for its side only when both the account and the category are
            // specific and they differ; Ambos on either side never hides.
            if (ladoDaConta != LadoDaCategoria.Ambos && lado != LadoDaCategoria.Ambos && lado != ladoDaConta)
                return false;
            if (ehAplicacao && CodigoQueVale(no, porId) is { } c && ForaDaCorretora.Any(p => Prefixa(c, p)))
                return false;
            return true;
        }

        var pertinentes = new HashSet<long>();
        var ocultas = 0;
        // Only leaves are judged and counted; parents become visible only through a shown
        // descendant, so a group with no pertinent leaf disappears.
        foreach (var no in lista.Where(n => !temFilha.Contains(n.Id)))
        {
            // The current category is kept even when it is not pertinent, and it is not counted as
            // hidden.
            if (Pertinente(no) || no.Id == contexto.CategoriaAtual) MarcarComRaizes(no);
            else ocultas++;
        }

        // A categoria já escolhida aparece sempre — esconder o que está no lançamento seria mentir.
        if (contexto.CategoriaAtual is long atual && porId.TryGetValue(atual, out var noAtual))
            MarcarComRaizes(noAtual);

        // O bloco de cada categoria: 0 quando o sentido bate (ou não importa), 1 quando é o contrário.
        // Cada uma segue a natureza da sua raiz; sem natureza na raiz, vale a dela própria.
        var bloco = new Dictionary<long, int>();
        var sentido = (contexto.Sentido ?? "").Trim().ToLowerInvariant();
        foreach (var n in lista)
        {
            // A root without a valid nature falls back to the node's own; if neither is «receita»
            // or «despesa», the node is compared as an empty string and goes to block 1 whenever a
            // direction is given.
            var natureza = (Raiz(n, porId).Natureza ?? "").Trim().ToLowerInvariant();
            if (natureza is not (ContextoDoLancamento.Receita or ContextoDoLancamento.Despesa))
                natureza = (n.Natureza ?? "").Trim().ToLowerInvariant();
            // With no valid direction, everything goes to block 0, so no reordering happens.
            bloco[n.Id] = sentido is not (ContextoDoLancamento.Receita or ContextoDoLancamento.Despesa) || natureza == sentido ? 0 : 1;
        }

        var motivos = new List<string>();
        if (ladoDaConta == LadoDaCategoria.PessoaJuridica)
            motivos.Add("Só as categorias da empresa: a conta é de pessoa jurídica.");
        else if (ladoDaConta == LadoDaCategoria.PessoaFisica)
            motivos.Add("Sem as categorias da empresa: a conta é de pessoa física.");
        if (ehAplicacao)
            motivos.Add("Sem as despesas de casa (moradia, alimentação, saúde e outras): a conta é de corretora ou de investimento.");
        // The reason stays empty when nothing was hidden, even if restrictions applied, so an
        // empty text always matches Restringe being false.
        var motivo = ocultas == 0 || motivos.Count == 0 ? "" : string.Join(" ", motivos);

        return new PertinenciaDeCategorias(pertinentes, bloco, ocultas, motivo, contexto);

        void MarcarComRaizes(NoDeCategoria no)
        {
            var cur = no;
            // Add returns false on an id already marked, which stops the climb early because
            // ancestors already shared are marked too.
            for (var guarda = 0; guarda < 16 && pertinentes.Add(cur.Id); guarda++)
            {
                if (cur.PaiId is not long pid || !porId.TryGetValue(pid, out var pai)) break;
                cur = pai;
            }
        }
    }

    /// <summary>A árvore inteira de categorias.</summary>
    public static IReadOnlyList<NoDeCategoria> LerArvore(SqliteConnection conn)
        => conn.Query<NoDeCategoria>(
            "SELECT id AS Id, pai_id AS PaiId, nome AS Nome, natureza AS Natureza, codigo AS Codigo FROM categoria").AsList();

    public static (string? Tipo, string? Natureza) LerConta(SqliteConnection conn, long? contaId)
    {
        // With no account, both fields are null, so Calcular applies no restriction by side or by
        // account type.
        if (contaId is not long id) return (null, null);
        // p.natureza é a NATUREZA do dono (Pessoa.natureza), não a da categoria do plano.
        var row = conn.QueryFirstOrDefault<(string? Tipo, string? Natureza)>(
            "SELECT c.tipo, p.natureza FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE c.id = @id",
            new { id });
        return (row.Tipo, row.Natureza);
    }

    public static PertinenciaDeCategorias Para(SqliteConnection conn, long? contaId,
        string? sentido = null, long? categoriaAtual = null, IReadOnlyList<NoDeCategoria>? arvore = null)
    {
        var (tipo, natureza) = LerConta(conn, contaId);
        // Passing a tree already read avoids a query for every call.
        return Calcular(arvore ?? LerArvore(conn), new ContextoDoLancamento(tipo, natureza, sentido, categoriaAtual));
    }
}
