using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

// O orçamento: o que foi gasto em uma categoria, em um mês, e o teto de cada uma.
public sealed class OrcamentoService
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;
    private const string PrefixoSobra = "orc.sobra.";
    private const int MesesDaCadeia = 12;

    public OrcamentoService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        // Without an executor, a TimedExecutor built with null is used, so _timing is never null.
        _conn = conn; _timing = timing ?? new TimedExecutor(null);
    }

    // O realizado de uma categoria em um mês: tudo que caiu nela, ou numa subcategoria dela.
    // A soma é feita aqui, sobre as linhas.
    public decimal RealizadoDaCategoria(long categoriaId, int ano, int mes)
        => RealizadoDaCategoria(categoriaId, ano, mes, VisaoDoOrcamento.Familia);

    public decimal RealizadoDaCategoria(
        long categoriaId, int ano, int mes, VisaoDoOrcamento visao)
        => _timing.Run("Orcamento.Realizado", () =>
        {
            // The year is padded to four digits and the month to two, to match the first seven
            // characters of the stored text date. Month 3 must become "03".
            var prefixo = $"{ano:D4}-{mes:D2}";
            var valores = _conn.Query<decimal>(@"
                WITH RECURSIVE sub(id) AS (
                  SELECT @categoriaId
                  UNION ALL SELECT c.id FROM categoria c JOIN sub s ON c.pai_id = s.id)
                SELECT l.valor FROM lancamento_por_parte l
                LEFT JOIN categoria c ON c.id = l.categoria_id
                WHERE l.categoria_id IN (SELECT id FROM sub) AND "
                + visao.SqlNaoEhTroca("l", "c") + @" AND substr(l.data,1,7)=@prefixo AND "
                + visao.SqlContas("l.data", "l.conta_id"), new { categoriaId, prefixo });
            decimal t = 0;
            foreach (var v in valores) t += v;   // SUM do SQLite erraria o decimal; aqui é exato
            return t;
        });

    // Os lançamentos do mês que ficam fora da lente do calendário: quantos e quanto somam.
    public (int Quantos, decimal Total) DescartadosDoMes(int ano, int mes)
        => DescartadosDoMes(ano, mes, VisaoDoOrcamento.Familia);

    public (int Quantos, decimal Total) DescartadosDoMes(
        int ano, int mes, VisaoDoOrcamento visao)
        => _timing.Run("Orcamento.Descartados", () =>
        {
            var prefixo = $"{ano:D4}-{mes:D2}";
            var valores = _conn.Query<decimal>(
                "SELECT valor FROM lancamento WHERE substr(data,1,7)=@prefixo AND "
                + visao.SqlSoContas("conta_id") + " AND NOT "
                + DataCalendario.SqlLente("data"), new { prefixo }).ToList();
            decimal t = 0;
            foreach (var v in valores) t += v;
            return (valores.Count, t);
        });

    // Os lançamentos do mês parados sem categoria (e fora de transferência).
    public (int Quantos, decimal Total) SemCategoriaDoMes(int ano, int mes)
        => SemCategoriaDoMes(ano, mes, VisaoDoOrcamento.Familia);

    public (int Quantos, decimal Total) SemCategoriaDoMes(
        int ano, int mes, VisaoDoOrcamento visao)
        => _timing.Run("Orcamento.SemCategoria", () =>
        {
            var prefixo = $"{ano:D4}-{mes:D2}";
            var valores = _conn.Query<decimal>(
                "SELECT valor FROM lancamento WHERE categoria_id IS NULL AND transferencia_id IS NULL"
                + " AND substr(data,1,7)=@prefixo AND " + visao.SqlContas("data", "conta_id"),
                new { prefixo }).ToList();
            decimal t = 0;
            foreach (var v in valores)
                // Só o que saiu entra no total.
                if (v < 0) t -= v;
            return (valores.Count, t);
        });

    // A quem pertence o "sem categoria" do mês: a conta que mais lançou sem classificar (o menor id
    // como desempate), quantos lançamentos ela tem e em quantas contas o "sem categoria" aparece.
    public (long? ContaId, string Nome, int Quantos, int DeOutrasContas) ContaDoSemCategoriaDoMes(
        int ano, int mes)
        => _timing.Run<(long? ContaId, string Nome, int Quantos, int DeOutrasContas)>("Orcamento.SemCategoriaConta", () =>
        {
            var prefixo = $"{ano:D4}-{mes:D2}";
            var grupos = _conn.Query<(long ContaId, string Nome)>(
                "SELECT l.conta_id AS ContaId, k.nome AS Nome"
                + " FROM lancamento l JOIN conta k ON k.id = l.conta_id"
                + " WHERE l.categoria_id IS NULL AND l.transferencia_id IS NULL"
                + " AND substr(l.data,1,7)=@prefixo AND "
                + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id"), new { prefixo })
                .GroupBy(x => (x.ContaId, x.Nome)).ToList();
            // With no uncategorized entries the result is (null, "", 0, 0).
            if (grupos.Count == 0) return (null, "", 0, 0);
            var grupo = grupos
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key.ContaId)   // desempate por id: SQLite não garante ordem sem ORDER BY
                .First();
            // The last value counts every account in the result, the chosen one included.
            return (grupo.Key.ContaId, grupo.Key.Nome, grupo.Count(), grupos.Count);
        });

    // O orçamento do mês, categoria a categoria, com o realizado. Os tetos da mesma categoria
    // somam-se numa linha só, com a lista dos donos.
    public IReadOnlyList<LinhaOrcamento> Grade(int ano, int mes)
        => Grade(ano, mes, VisaoDoOrcamento.Familia);

    public IReadOnlyList<LinhaOrcamento> Grade(int ano, int mes, VisaoDoOrcamento visao)
        => _timing.Run("Orcamento.Grade", () =>
        {
            // Within a category, rows with a person come before the row without one. GroupBy keeps
            // that order, so Donos and DeQuem list owners in it.
            var dados = _conn.Query<(long CategoriaId, string Categoria, string Orcado,
                    long? PessoaId, string? Pessoa)>(
                "SELECT o.categoria_id AS CategoriaId,"
                + " CASE WHEN c.ativa = 0 THEN c.nome || ' (arquivada)' ELSE c.nome END AS Categoria,"
                + " o.valor_orcado AS Orcado, o.pessoa_id AS PessoaId, p.nome AS Pessoa"
                + " FROM orcamento o JOIN categoria c ON c.id=o.categoria_id"
                + " LEFT JOIN pessoa p ON p.id = o.pessoa_id"
                + " WHERE o.ano=@ano AND o.mes=@mes AND " + visao.SqlLinhas("o")
                + " ORDER BY c.nome, o.pessoa_id IS NULL, p.nome", new { ano, mes }).ToList();

            var linhas = new List<LinhaOrcamento>();
            foreach (var g in dados.GroupBy(o => (o.CategoriaId, o.Categoria)))
            {
                decimal orcado = 0;
                // valor_orcado is text. A value that does not parse throws and aborts the whole
                // grid.
                foreach (var o in g) orcado += decimal.Parse(o.Orcado, CultureInfo.InvariantCulture);
                bool leva = LevaSobra(g.Key.CategoriaId);
                var donos = g.Select(o => o.PessoaId).ToList();
                var linha = new LinhaOrcamento(
                    g.Key.CategoriaId, g.Key.Categoria, orcado,
                    RealizadoDaCategoria(g.Key.CategoriaId, ano, mes, visao))
                {
                    LevaSobra = leva,
                    SobraTrazida = leva ? SobraTrazida(g.Key.CategoriaId, ano, mes, visao) : 0,
                    Donos = donos,
                    DeQuem = DeQuemPorExtenso(g.Select(o => o.Pessoa).ToList()),
                };
                linhas.Add(linha);
            }
            return linhas;
        });

    // O dono de cada teto, por extenso: "A", "A e B", "A, B e C".
    private static string DeQuemPorExtenso(IReadOnlyList<string?> nomes)
    {
        // A null or blank name becomes "sem pessoa", so ["A", null, "B"] gives "A, sem pessoa e
        // B". An empty list gives "".
        var limpos = nomes.Select(n => string.IsNullOrWhiteSpace(n) ? "sem pessoa" : n!.Trim()).ToList();
        if (limpos.Count > 1)
            return string.Join(", ", limpos.Take(limpos.Count - 1)) + " e " + limpos[^1];
        return limpos.FirstOrDefault() ?? "";
    }

    // O Painel da aba: a grade do mês, o ranking das despesas sem teto e as contas da faixa do topo.
    public PainelDoOrcamento Painel(int ano, int mes)
        => Painel(ano, mes, VisaoDoOrcamento.Familia);

    public PainelDoOrcamento Painel(int ano, int mes, VisaoDoOrcamento visao)
        => _timing.Run("Orcamento.Painel", () =>
        {
            var grade = Grade(ano, mes, visao);
            // This holds every category, of every nature. Filtering by nature happens later.
            var despesas = _conn.Query<(long Id, long? Pai, string Nome, string Natureza, long Ativa)>(
                "SELECT id, pai_id, nome, natureza, ativa FROM categoria").ToList();
            // Only children of expense nature are linked, so the descent from a capped category
            // passes only through expense categories.
            var filhodeQuem = despesas.Where(c => c.Natureza == "despesa" && c.Pai != null)
                .ToLookup(c => c.Pai!.Value, c => c.Id);
            // As categorias com teto e toda a descendência delas ficam fora do ranking.
            var cobertas = new HashSet<long>();
            // Desce a árvore inteira por fila.
            var fila = new Queue<long>(grade.Select(l => l.CategoriaId));
            while (fila.Count > 0)
            {
                long idFilha = fila.Dequeue();
                // Add returns false for an id already seen, so a repeated node or a cycle in
                // pai_id is not walked again. A lookup with no children gives an empty sequence.
                if (cobertas.Add(idFilha))
                    foreach (long netoOuFilho in filhodeQuem[idFilha]) fila.Enqueue(netoOuFilho);
            }
            string fim = $"{ano:D4}-{mes:D2}";
            var porCategoria = new Dictionary<long, decimal>();
            foreach (var (catId, val) in _conn.Query<(long CategoriaId, decimal valor)>(
                "SELECT l.categoria_id, l.valor FROM lancamento_por_parte l"
                + " LEFT JOIN categoria c ON c.id = l.categoria_id"
                + " WHERE l.categoria_id IS NOT NULL AND " + visao.SqlNaoEhTroca("l", "c")
                + " AND substr(l.data,1,7)=@prefixo AND " + visao.SqlContas("l.data", "l.conta_id"),
                new { prefixo = fim }))
            {
                porCategoria[catId] = (porCategoria.TryGetValue(catId, out var t)
                    ? t : 0) + val;
            }

            // Ranking das despesas sem teto: as arquivadas só aparecem se tiveram gasto no mês.
            var ranking = despesas
                .Where(c => c.Natureza == "despesa" && !cobertas.Contains(c.Id))
                .Select(c => (Categoria: c, Gasto: porCategoria.TryGetValue(c.Id, out var t) ? t : 0))
                .Where(x => x.Categoria.Ativa != 0 || x.Gasto != 0)
                .Select(x => new LinhaOrcamento(
                    x.Categoria.Id,
                    x.Categoria.Ativa == 0 ? x.Categoria.Nome + " (arquivada)" : x.Categoria.Nome,
                    0,
                    x.Gasto) { TemTeto = false })
                .OrderByDescending(l => l.Gasto)
                .ThenBy(l => l.Categoria, StringComparer.CurrentCulture)
                .ToList();
            // Only lines with a negative cap are kept, and LinhasDeCima drops the ones nested
            // under another cap, so the same spending is not added twice.
            var semTeto = LinhasDeCima(grade.Where(l => l.Orcado < 0).ToList());
            return new PainelDoOrcamento(grade, ranking, semTeto.Sum(l => -l.Disponivel),
                semTeto.Sum(l => l.Gasto), ranking.Sum(l => l.Gasto),
                ranking.Count(l => l.Gasto > 0));
        });

    // As linhas cuja categoria não tem nenhum ancestral com teto entre as próprias linhas, para a
    // soma não contar o mesmo gasto duas vezes.
    public IReadOnlyList<LinhaOrcamento> LinhasDeCima(IReadOnlyList<LinhaOrcamento> linhas)
    {
        var pai = _conn.Query<(long Id, long? Pai)>("SELECT id AS Id, pai_id AS Pai FROM categoria")
            .ToDictionary(x => x.Id, x => x.Pai);
        var comTeto = linhas.Select(l => l.CategoriaId).ToHashSet();

        bool TemAncestralComTeto(long id)
        {
            var atual = pai.GetValueOrDefault(id);
            // The walk stops after 20 steps, so a cycle cannot loop forever. Ancestors deeper than
            // 20 levels are not seen. An id absent from the table yields no ancestor.
            for (int passos = 0; atual is { } p && passos < 20; passos++)
            {
                if (comTeto.Contains(p)) return true;
                atual = pai.GetValueOrDefault(p);
            }
            return false;
        }

        return linhas.Where(l => !TemAncestralComTeto(l.CategoriaId)).ToList();
    }

    // Se a categoria leva a sobra do mês anterior para o seguinte.
    public bool LevaSobra(long categoriaId)
        => _conn.ExecuteScalar<string?>(
            "SELECT valor FROM preferencia WHERE chave=@k",
            new { k = PrefixoSobra + categoriaId }) == "1";

    public void DefinirLevaSobra(long categoriaId, bool leva)
        => _timing.Run("Orcamento.Sobra", () => new Repositories.PreferenciaRepository(_conn, null).Definir(
            PrefixoSobra + categoriaId, leva ? "1" : "0"));

    // O teto de UM mês, somado nas linhas da visão. Ausência é `null` — não um teto zerado.
    private decimal? OrcadoDe(
        long categoriaId, int ano, int mes, VisaoDoOrcamento visao)
    {
        var linhas = _conn.Query<string>(
            "SELECT o.valor_orcado FROM orcamento o"
            + " WHERE o.categoria_id=@categoriaId AND o.ano=@ano AND o.mes=@mes AND "
            + visao.SqlLinhas("o"), new { categoriaId, ano, mes }).ToList();
        // Returning null here, not 0, is what lets Cadeia tell "no cap that month" apart from a
        // zero cap.
        if (linhas.Count == 0) return null;
        decimal t = 0;
        foreach (var v in linhas) t += decimal.Parse(v, CultureInfo.InvariantCulture);
        return t;
    }

    // A sobra que chega ao mês vinda dos meses anteriores, se a categoria leva sobra.
    public decimal SobraTrazida(
        long categoriaId, int ano, int mes) =>
        SobraTrazida(categoriaId, ano, mes, VisaoDoOrcamento.Familia);

    public decimal SobraTrazida(
        long categoriaId, int ano, int mes, VisaoDoOrcamento visao)
        => LevaSobra(categoriaId) ? Cadeia(categoriaId, ano, mes, 0, visao) : 0;

    // A cadeia volta mês a mês, até MesesDaCadeia meses, enquanto houver teto; nunca é negativa.
    private decimal Cadeia(
        long categoriaId, int ano, int mes, int profundidade, VisaoDoOrcamento visao)
    {
        // This limits the walk to MesesDaCadeia months back, so older caps never reach the current
        // month.
        if (profundidade >= MesesDaCadeia) return 0;
        // AddMonths turns January into December of the previous year. A mes outside 1..12 throws
        // here.
        var anterior = new DateTime(ano, mes, 1).AddMonths(-1);
        // Only a month with no cap row ends the chain. A month whose rows sum to 0 still continues
        // it.
        if (OrcadoDe(categoriaId, anterior.Year, anterior.Month, visao) is not { } teto) return 0;
        var vindoDeTras = Math.Abs(teto)
            + Cadeia(categoriaId, anterior.Year, anterior.Month, profundidade + 1, visao);
        var gasto = RealizadoDaCategoria(categoriaId, anterior.Year, anterior.Month, visao);
        // The chain below is computed before this test, but a positive cap ends it here with
        // nothing carried. Caps and spending are negative (the panel treats Orcado < 0 as a cap).
        // With cap -500, spending -300 and nothing from earlier, 500 - 300 = 200 is carried.
        if (teto > 0) return 0;
        // Anything spent beyond what came in gives 0, never a negative carry.
        return Math.Max(0, vindoDeTras - Math.Max(0, -gasto));
    }

    // Limpa o teto da categoria no mês — só a linha da pessoa indicada (ou a sem pessoa).
    public int TirarDoOrcamento(long categoriaId, int ano, int mes)
        => TirarDoOrcamento(categoriaId, ano, mes, null);

    public int TirarDoOrcamento(long categoriaId, int ano, int mes, long? pessoaId)
        => _timing.Run("Orcamento.Tirar", () => _conn.Execute(
            "DELETE FROM orcamento WHERE categoria_id=@categoriaId AND ano=@ano"
            + " AND mes=@mes AND pessoa_id IS @pessoaId",
            new { categoriaId, ano, mes, pessoaId }));

    // Grava o teto de um mês, sobrescrevendo o que já estiver lá. Sem pessoa é o orçamento da
    // família inteira; com, é o daquela pessoa.
    public void DefinirOrcado(long categoriaId, int ano, int mes, decimal valor, long? pessoaId = null)
        => _timing.Run("Orcamento.Definir", () => GravarTeto(_conn, null, categoriaId, ano, mes, valor, pessoaId));

    // O valor é gravado como texto na cultura invariante, para o round-trip decimal→texto→decimal
    // ser exato.
    public static void GravarTeto(
        SqliteConnection conn, SqliteTransaction? tx,
        long categoriaId, int ano, int mes, decimal valor, long? pessoaId)
    {
        // The invariant culture always writes "." as the separator, which is what the
        // decimal.Parse calls in this class read back.
        var texto = valor.ToString(CultureInfo.InvariantCulture);
        // The UPDATE uses IS for the same reason: the family row (null person) must be found. When
        // no row matched, a new one is inserted.
        var changed = conn.Execute(
            "UPDATE orcamento SET valor_orcado=@texto WHERE categoria_id=@categoriaId"
            + " AND ano=@ano AND mes=@mes AND pessoa_id IS @pessoaId",
            new { texto, categoriaId, ano, mes, pessoaId }, transaction: tx);
        if (changed == 0)
            conn.Execute(
                "INSERT INTO orcamento(categoria_id,ano,mes,valor_orcado,criado_em,pessoa_id)"
                + " VALUES(@categoriaId,@ano,@mes,@texto,@agora,@pessoaId)",
                new { categoriaId, ano, mes, texto,
                      agora = DateTimeOffset.UtcNow.ToString("O"), pessoaId }, transaction: tx);
    }

    // Quem pode ter teto: pessoas com nome que tenham conta ou algum orçamento. Pessoas físicas
    // primeiro, depois as jurídicas, cada grupo por nome.
    public IReadOnlyList<PessoaDoOrcamento> Pessoas()
        => _timing.Run("Orcamento.Pessoas", () => _conn.Query<(long Id, string Nome, string Natureza)>(
            "SELECT p.id, p.nome, p.natureza FROM pessoa p WHERE TRIM(COALESCE(p.nome,'')) <> ''"
            + " AND (EXISTS (SELECT 1 FROM conta c WHERE c.pessoa_id = p.id)"
            + " OR EXISTS (SELECT 1 FROM orcamento o WHERE o.pessoa_id = p.id))")
            .Select(p => new PessoaDoOrcamento(p.Id, p.Nome.Trim(), p.Natureza == "juridica"))
            .OrderBy(p => p.Juridica).ThenBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList());

    // Categorias com teto sem dono: quantos meses, o primeiro e o último.
    public IReadOnlyList<CategoriaSemDono> LinhasSemPessoa()
        => _timing.Run("Orcamento.SemPessoa", () => _conn.Query<(long CategoriaId, string Categoria, long Ano, long Mes)>(
            "SELECT o.categoria_id, c.nome, o.ano, o.mes FROM orcamento o JOIN categoria c "
            + "ON c.id = o.categoria_id WHERE o.pessoa_id IS NULL")
            .GroupBy(x => (x.CategoriaId, x.Categoria))
            .Select(g => new CategoriaSemDono(g.Key.CategoriaId, g.Key.Categoria,
                g.Count(),
                g.Min(x => $"{x.Ano:D4}-{x.Mes:D2}"), g.Max(x => $"{x.Ano:D4}-{x.Mes:D2}")))
            .OrderBy(c => c.Categoria, StringComparer.CurrentCultureIgnoreCase).ToList());

    // A prévia do dono, sem gravar nada.
    public DonoDasLinhas PreviaDoDono(IEnumerable<long> categorias, long pessoaId)
        => _timing.Run("Orcamento.PreviaDoDono", () =>
            Dono(categorias.Distinct().ToList(), pessoaId, gravar: false));

    // Dono para as linhas sem pessoa das categorias marcadas. Os meses em que a pessoa já tem uma
    // linha própria não são trocados e voltam na lista das que já tinham.
    public DonoDasLinhas DarDono(IEnumerable<long> categorias, long pessoaId)
        => _timing.Run("Orcamento.DarDono", () =>
            Dono(categorias.Distinct().ToList(), pessoaId, gravar: true));

    private DonoDasLinhas Dono(IReadOnlyList<long> categorias, long pessoaId, bool gravar)
    {
        // The person is checked before the empty-list shortcut, so an unknown person throws even
        // when no categories are given.
        if (_conn.ExecuteScalar<long>("SELECT count(*) FROM pessoa WHERE id=@pessoaId", new { pessoaId }) == 0)
            throw new ArgumentException("A pessoa escolhida não está no cadastro.", nameof(pessoaId));
        if (categorias.Count == 0) return new DonoDasLinhas(0, 0, []);
        // As trocas andam numa transação só: uma falha no meio não deixa metade das linhas trocadas.
        var tx = gravar ? _conn.BeginTransaction() : null;
        try
        {
            // Dapper expands the list into one parameter per id. The caller has already removed
            // duplicate ids.
            var grade = _conn.Query<(long Id, long CategoriaId, string Categoria, long Ano, long Mes, long JaExiste)>(
                "SELECT o.id, o.categoria_id, c.nome, o.ano, o.mes,"
                + " EXISTS (SELECT 1 FROM orcamento d WHERE d.categoria_id = o.categoria_id"
                + " AND d.ano = o.ano AND d.mes = o.mes AND d.pessoa_id = @pessoaId)"
                + " FROM orcamento o JOIN categoria c ON c.id = o.categoria_id"
                + " WHERE o.pessoa_id IS NULL AND o.categoria_id IN @categorias"
                + " ORDER BY c.nome, o.ano, o.mes", new { pessoaId, categorias }, transaction: tx).ToList();
            // EXISTS yields 0 or 1. A row whose month already has a line of this person is left as
            // it is and reported in mescladas.
            var troca = grade.Where(l => l.JaExiste == 0).ToList();
            var mescladas = grade.Where(l => l.JaExiste != 0)
                .Select(l => (l.Categoria, (int)l.Ano, (int)l.Mes)).ToList();
            var ids = troca.Select(l => l.Id).ToList();
            if (gravar)
            {
                foreach (var id in ids)
                    _conn.Execute("UPDATE orcamento SET pessoa_id=@pessoaId WHERE id=@Id"
                        + " AND pessoa_id IS NULL", new { pessoaId, Id = id }, transaction: tx);
                // Commit happens only after every UPDATE. If any of them throws, Dispose without
                // Commit rolls all of them back.
                tx!.Commit();
            }
            // The second value counts distinct categories among the rows that changed owner.
            return new DonoDasLinhas(
                troca.Count,
                troca.Select(l => l.CategoriaId).Distinct().Count(),
                mescladas);
        }
        finally { tx?.Dispose(); }
    }

}
