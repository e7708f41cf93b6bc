using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dapper;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Services;

/// <summary>
/// A única fonte da verdade sobre QUAIS categorias estão expostas na própria máquina e QUAIS
/// estão escondidas — porque a lista que a pessoa vê não é a mesma nas duas máquinas.
///
/// A lista é POR COMPUTADOR, não por empresa. Esconder categoria não mexe em lançamento, não
/// mexe em saldo e não muda nenhum relatório: só tira a categoria da lista (ativa = 0).
///
/// As folhas de <see cref="Codigos"/> e os ramos protegidos nunca se escondem, e só se esconde
/// despesa ou receita da árvore pessoal (V2-01 a V2-16) sem uso.
///
/// As categorias da empresa (V2-17, V2-18, V2-19) só se escondem enquanto não há empresa e
/// ninguém as usou. Quando a empresa passa a existir, <see cref="QuandoNasceAEmpresa"/> volta a
/// mostrá-las todas.
///
/// Onde é guardada: na preferência <see cref="Chave"/>, como a lista ordenada dos ids
/// escondidos, gravada no mesmo comando da troca.
/// </summary>
public sealed class ListaCurtaDeCategorias
{
    public const string Chave = "categorias.lista-curta.escondidas";

    private readonly SqliteConnection _conn;
    public ListaCurtaDeCategorias(SqliteConnection conn) => _conn = conn;

    // Folhas que nunca se escondem, mesmo sem uso.
    public static readonly IReadOnlyList<string> Codigos = new[]
    {
        "V2-01-01-01", "V2-01-01-02",
        "V2-01-02-01", "V2-01-02-02",
        "V2-01-03-01", "V2-01-03-02",
        "V2-02-01-01",
        "V2-02-02-01",
        "V2-03-01-01",
        "V2-03-03-01",
        "V2-03-04-01",
        "V2-04-01-01",
        "V2-04-01-02",
        "V2-04-02-01",
        "V2-05-01-01",
        "V2-05-02-01",
        "V2-06-01-01",
        "V2-06-02-01",
        "V2-07-01-01",
        "V2-09-02-01",
        "V2-10-01-01",
        "V2-11-01-01",
        "V2-12-01-01",
        "V2-13-01-01",
        "V2-13-02-01",
        "V2-15-01-01",
        "V2-16-01-05",
    };

    // Ramos que nunca se escondem, nem as folhas nem os grupos abaixo deles.
    private static readonly string[] RamosProtegidos = { "V2-11-02", "V2-11-04", "V2-11-05", "V2-15-02" };

    /// <summary>
    /// Reads the stored hidden-id list. A missing table, an empty value or unparseable JSON all
    /// give an empty set, so an old or damaged base behaves as if nothing was hidden.
    /// </summary>
    public static IReadOnlySet<long> Escondidas(SqliteConnection conn)
    {
        string? json;
        try
        {
            // Numa base antiga sem a preferência, não há nada a ler — e muito menos a esconder.
            json = conn.ExecuteScalar<string?>(
                "SELECT valor FROM preferencia WHERE chave=@c", new { c = Chave });
        }
        catch (SqliteException)
        {
            return new HashSet<long>();
        }
        if (string.IsNullOrWhiteSpace(json)) return new HashSet<long>();
        try
        {
            // A JSON null deserializes to null, so it also falls back to an empty set rather than
            // throwing.
            return JsonSerializer.Deserialize<long[]>(json)?.ToHashSet() ?? new HashSet<long>();
        }
        catch (JsonException)
        {
            return new HashSet<long>();
        }
    }

    public SituacaoDasCategorias Situacao()
    {
        var escondidas = Escondidas(_conn);
        var total = _conn.ExecuteScalar<int>("SELECT COUNT(*) FROM categoria WHERE ativa = 1");
        // Only ids still inactive are counted as hidden, so categories reopened by hand after the
        // list was written do not inflate the count.
        return new SituacaoDasCategorias(escondidas.Count > 0,
            total, AindaEscondidas(escondidas).Count);
    }

    /// <summary>Limita pelo que ainda está ESCONDIDO: parte da lista pode ter sido reaberta depois.</summary>
    private List<long> AindaEscondidas(IReadOnlySet<long> escondidas)
    {
        if (escondidas.Count == 0) return new();
        // Intersecting with inactive rows drops ids that were reopened or deleted since the
        // preference was written.
        var existentes = _conn.Query<long>("SELECT id FROM categoria WHERE ativa = 0").ToHashSet();
        return escondidas.Where(existentes.Contains).ToList();
    }

    /// <summary>
    /// Esconde cada folha que não se usa, mais os grupos que sobram vazios — quem fica segura
    /// toda a cadeia de grupos acima dele.
    /// </summary>
    public int Ligar() => Atomico.Executar(_conn, "lista_curta", () =>
    {
        var todas = _conn.Query<(long Id, long? PaiId, string? Codigo, string Natureza, bool Ativa)>(
            "SELECT id, pai_id, codigo, natureza, ativa FROM categoria").ToList();
        var porId = todas.ToDictionary(i => i.Id);
        var usada = _conn.Query<long>(
            "SELECT categoria_id FROM lancamento WHERE categoria_id IS NOT NULL " +
            "UNION SELECT categoria_id FROM lancamento_parte WHERE categoria_id IS NOT NULL " +
            "UNION SELECT categoria_id FROM previsto WHERE categoria_id IS NOT NULL " +
            "UNION SELECT categoria_id FROM orcamento WHERE categoria_id IS NOT NULL " +
            "UNION SELECT categoria_id FROM recorrencia WHERE categoria_id IS NOT NULL").ToHashSet();

        // Sem empresa, o ramo da empresa só fica se tiver uso. Fora dele, só sai despesa ou
        // receita da árvore pessoal sem uso, fora da lista fixa e dos ramos protegidos.
        var semEmpresa = !TemEmpresa(_conn);
        var ficam = new HashSet<long>();
        foreach (var i in todas)
        {
            // With no company, a company-branch code stays only if used, ignoring the fixed list
            // and protected branches. Otherwise a category without a code, or not an expense or
            // income, always stays.
            bool fica =
                semEmpresa && i.Codigo is not null && DaEmpresa(i.Codigo)
                    ? usada.Contains(i.Id)
                    : i.Codigo is null
                      || (i.Natureza != "despesa" && i.Natureza != "receita")
                      || usada.Contains(i.Id)
                      || Codigos.Contains(i.Codigo)
                      || RamosProtegidos.Any(r => i.Codigo.StartsWith(r, StringComparison.Ordinal))
                      || !DaArvorePessoal(i.Codigo);

            if (fica)
            {
                int? p = null;
                long? atual = i.Id;
                // Walks up the parent chain marking each ancestor as kept. The walk stops as soon
                // as Add returns false, because an already-kept node has already secured
                // everything above it; this also ends any cycle in pai_id.
                while (atual is { } pId && ficam.Add(pId) && porId.TryGetValue(pId, out var pai))
                    atual = pai.PaiId; // quem fica segura os grupos acima dele
            }
        }

        // O que já estava escondido continua na lista; esta chamada só acrescenta.
        var escondidas = Escondidas(_conn).ToHashSet();

        // Only currently active categories are hidden here, so the returned count is the number
        // newly hidden by this call, not the size of the whole list.
        var aEscondida = (from i in todas where i.Ativa && !ficam.Contains(i.Id) select i.Id).ToList();
        foreach (var id in aEscondida)
            _conn.Execute("UPDATE categoria SET ativa = 0 WHERE id = @id", new { id });

        // Merging with the previous list keeps earlier hidden ids, so a later call to Desligar can
        // still reopen them.
        escondidas.UnionWith(aEscondida);
        // Written inside the same atomic block as the updates, so the flags and the stored list
        // change together or not at all.
        Gravar(escondidas);
        return aEscondida.Count;
    });

    /// <summary>
    /// Volta a mostrar o que a lista curta escondeu e ainda está escondido, e apaga a preferência.
    /// </summary>
    public int Desligar() => Atomico.Executar(_conn, "lista_completa", () =>
    {
        // Only ids that are both in the list and still inactive are reopened, so nothing the list
        // never hid gets switched back on.
        var escondidas = Escondidas(_conn);
        var aAbrir = AindaEscondidas(escondidas);
        foreach (var id in aAbrir)
            _conn.Execute("UPDATE categoria SET ativa = 1 WHERE id = @id", new { id });

        // The preference is removed even when nothing was reopened, leaving no stale list behind.
        _conn.Execute("DELETE FROM preferencia WHERE chave=@c", new { c = Chave });
        return aAbrir.Count;
    });

    /// <summary>
    /// Só se esconde o que é da árvore PESSOAL: código "V2-" com raiz numérica de 01 a 16.
    /// O ramo da empresa e os códigos mal-formados ficam de fora.
    /// </summary>
    private static bool DaArvorePessoal(string codigo) =>
        codigo.Length >= 5 && codigo.StartsWith("V2-", StringComparison.Ordinal)
        && int.TryParse(codigo.AsSpan(3, 2), out var raiz)
        && raiz is >= 1 and <= 16;

    /// <summary>
    /// O ramo do plano que é DA EMPRESA (V2-17 a V2-19).
    /// </summary>
    public static readonly IReadOnlyList<string> RamosDaEmpresa = new[] { "V2-17", "V2-18", "V2-19" };

    /// <summary>
    /// O código é de um ramo da empresa: a raiz inteira ou abaixo dela. Raiz + borda, para
    /// "V2-17" não pegar "V2-170…".
    /// </summary>
    public static bool DaEmpresa(string codigo) =>
        RamosDaEmpresa.Any(r => codigo.StartsWith(r, StringComparison.Ordinal)
                                && (codigo.Length == r.Length || codigo[r.Length] == '-'));

    /// <summary>
    /// Há empresa (pessoa jurídica) nesta base? Se a consulta falhar, conta como se houvesse.
    /// </summary>
    public static bool TemEmpresa(SqliteConnection conn)
    {
        try
        {
            // EXISTS returns 0 or 1 in SQLite, so comparing with 1 gives the boolean.
            return conn.ExecuteScalar<long>(
                "SELECT EXISTS(SELECT 1 FROM pessoa WHERE natureza = 'juridica')") == 1;
        }
        catch (SqliteException)
        {
            return true; // em dúvida, não esconde o ramo da empresa
        }
    }

    /// <summary>
    /// Volta a mostrar as categorias da empresa que a lista curta escondeu e tira-as da lista.
    /// </summary>
    public static int QuandoNasceAEmpresa(SqliteConnection conn)
    {
        var escondidas = Escondidas(conn);
        // With no stored list there is nothing this class hid, so company categories hidden some
        // other way are left untouched.
        if (escondidas.Count == 0) return 0;
        var daEmpresa = conn.Query<(long Id, string Codigo)>(
                "SELECT id, codigo FROM categoria WHERE codigo IS NOT NULL")
            .Where(c => escondidas.Contains(c.Id) && DaEmpresa(c.Codigo))
            .Select(c => c.Id).ToList();
        if (daEmpresa.Count == 0) return 0;

        int aberta = 0;
        foreach (var id in daEmpresa)
            aberta += conn.Execute("UPDATE categoria SET ativa = 1 WHERE id = @id AND ativa = 0", new { id });

        // The ids that are not company ids are kept; if none remain, the preference is deleted
        // instead of storing an empty array.
        var restantes = escondidas.Where(id => !daEmpresa.Contains(id)).ToList();
        if (restantes.Count == 0)
            conn.Execute("DELETE FROM preferencia WHERE chave=@c", new { c = Chave });
        else
            GravarEm(conn, restantes);
        return aberta;
    }

    private void Gravar(IEnumerable<long> ids) => GravarEm(_conn, ids);
    /// <summary>
    /// Upsert on chave keeps a single row per key and refreshes its timestamp in ISO 8601
    /// round-trip format.
    /// </summary>
    private static void GravarEm(SqliteConnection conn, IEnumerable<long> ids)
    {
        conn.Execute(
            "INSERT INTO preferencia(chave, valor, atualizado_em) VALUES(@c, @v, @agora) " +
            "ON CONFLICT(chave) DO UPDATE SET valor=excluded.valor, atualizado_em=excluded.atualizado_em",
            new
            {
                c = Chave,
                // Ordenada: a mesma escolha grava sempre o mesmo texto.
                v = JsonSerializer.Serialize(ids.OrderBy(x => x).ToArray()),
                agora = DateTimeOffset.UtcNow.ToString("O"),
            });
    }

    /// <summary>
    /// Para uma conta sem tratamento que a lista curta escondeu, o primeiro grupo acima dela que
    /// está à mostra. <c>null</c> em todo o resto: conta que não existe, conta com tratamento,
    /// conta que não está na lista, ou cadeia sem nenhum grupo à mostra.
    /// </summary>
    public static long? GrupoAVistaDe(SqliteConnection conn, string codigo)
    {
        var escondidas = Escondidas(conn);
        if (escondidas.Count == 0) return null;
        // With no matching row, the default tuple has Id 0, which is treated below as not found.
        var (id, pai, tratamento) = conn.QueryFirstOrDefault<(long Id, long? PaiId, string? Tratamento)>(
            "SELECT id, pai_id, tratamento FROM categoria WHERE codigo=@codigo", new { codigo });
        // Accounts that carry a tratamento are excluded, as are accounts not on the stored list.
        if (id == 0 || !escondidas.Contains(id) || !string.IsNullOrEmpty(tratamento))
            return null; // só para o que está ESCONDIDO e sem tratamento
        // Climbs until it finds an active ancestor. It returns null if the chain breaks on a
        // missing id or reaches the root. No guard against a pai_id cycle exists on this path.
        while (pai is { } pId)
        {
            var (paiId, paiPai, paiAtiva) = conn.QueryFirstOrDefault<(long Id, long? PaiId, bool Ativa)>(
                "SELECT id, pai_id, ativa FROM categoria WHERE id=@p", new { p = pId });
            if (paiId == 0) return null;
            if (paiAtiva) return paiId;
            pai = paiPai;
        }
        return null; // chegou ao topo sem achar grupo à mostra
    }
}

/// <summary>A lista de categorias hoje: curta ou completa, quantas à vista e quantas escondidas.</summary>
public sealed record SituacaoDasCategorias(bool ListaCurta, int AVista, int Escondidas);
