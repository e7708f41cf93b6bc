using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace BRABELIX.Data.Services;

/// <summary>
/// V2-11-05 — a perna do dinheiro no lançamento do investimento.
///
/// Comprar PETR4 é, ao mesmo tempo, um gasto em ação e um gasto de caixa:
/// o dinheiro (ou o próprio caixa de um fundo) sai na mesma operação.
/// Até aqui o sistema só registrava a metade do investimento — a outra
/// metade ficava para quem se lembrasse de registrar o «resgate». Esta
/// camada é a outra metade: a cada gravação, grava também o movimento
/// que a conta fez, e deixa os dois encadeados — alterar um, alterar o
/// outro; apagar um, apagar o outro.
///
/// Só vai na carona da gravação da operação, do aporte ou da nota de
/// corretagem. A gravação cru continua crua: se algum dia for preciso
/// tirar uma operação do caminho normal, ela continua existindo como
/// antes — o que se perde é a conveniência, não a informação.
///
/// Conta sem extrato mora na lógica intacta: cada perna, o nascimento
/// dela e a amarração seguem exatamente como antes, sem caminho paralelo.
/// </summary>
public sealed class PernaDoDinheiroService
{
    private readonly SqliteConnection _conn;
    private readonly LancamentoRepository _lanc;
    private readonly TimedExecutor _timing;

    public PernaDoDinheiroService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        _conn = conn;
        _lanc = new LancamentoRepository(conn);
        _timing = timing ?? new TimedExecutor();
    }

    /// <summary>A `categoria` da perna — a categoria nasce com o código certo.</summary>
    public long? CategoriaDaPerna(decimal valor)
        => _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = valor < 0 ? CodigoCompra : CodigoVenda });

    /// <summary>Janela ± dias em torno da data para casar uma linha já existente.</summary>
    public const int JanelaDias = 3;

    /// <summary>Os códigos da `categoria` da perna: o sinal do valor escolhe entre compra e venda.</summary>
    public const string CodigoCompra = "V2-11-05-05";
    public const string CodigoVenda = "V2-11-05-06";

    private const string ForaDasSemDinheiro = " AND NOT EXISTS (SELECT 1 FROM origem_import g WHERE g.id = o.origem_id AND g.tipo IN ('dirpf','b3'))";

    /// <summary>
    ///   O dinheiro que uma operação soltou: compra é saída (negativa), venda
    ///   é entrada (positiva) — a equação do caixa, que o fechamento fecha.
    ///
    ///   Compra arredonda o valor bruto: os ativos vêm em quantidade
    ///   fracionária, e a quantidade vezes o preço pode dar quatro ou mais
    ///   casas — o valor que o dinheiro perdeu tem de ser o que conta.
    ///
    ///   Venda desconta do bruto os custos e o IRRF: valor negociado menos custos menos IR,
    ///   que é o líquido que cai.
    /// </summary>
    public static decimal ValorDaPerna(string tipo, decimal quantidade, decimal preco, decimal custos, decimal irrf = 0m)
        => tipo == "venda"
            ? Math.Round(quantidade * preco - custos - irrf, 2, MidpointRounding.AwayFromZero)
            : -Math.Round(quantidade * preco + custos, 2, MidpointRounding.AwayFromZero);

    public static string DescricaoDaPerna(string tipo, decimal quantidade, string ticker, decimal preco, string moeda = "BRL")
    {
        var verbo = tipo == "venda" ? "Venda" : "Compra";
        var br = CultureInfo.GetCultureInfo("pt-BR");
        // "0.########" keeps up to eight decimals and drops trailing zeros. In pt-BR, 1.5 units at
        // 1234.5 read "1,5" and "1.234,50". Any currency other than BRL is appended after the
        // price.
        return $"{verbo} de {quantidade.ToString("0.########", br)} {ticker} a {preco.ToString("N2", br)}{(moeda == "BRL" ? "" : " " + moeda)}";
    }

    /// <summary>
    ///   Uma linha já existente vira a perna: cura a categoria que falta e
    ///   devolve a perna como já existente.
    /// </summary>
    private PernaGarantida Amarrada((long Id, string Data, decimal Valor, long? CategoriaId) linha, decimal valor)
    {
        var categoria = CategoriaDaPerna(valor);
        // An existing category is never overwritten; only an empty one is filled.
        if (linha.CategoriaId is null && categoria is not null)
            _conn.Execute("UPDATE lancamento SET categoria_id=@categoria WHERE id=@id", new { categoria, id = linha.Id });
        return new PernaGarantida(linha.Id, true, linha.Data, linha.Valor);
    }

    /// <summary>
    ///   A perna de um movimento: a linha livre da conta que casa com o dia
    ///   (± JanelaDias) e com o valor ao centavo, ou, se nenhuma casa, um
    ///   lançamento novo com a categoria da perna.
    /// </summary>
    public PernaGarantida Garantir(long contaId, string dataIso, decimal valor, string descricao, long? origemId = null)
    {
        // An invalid date throws here, while LinhaLivre and PedacosDoPregao return null for one.
        return _timing.Run("Perna.Garantir", () =>
        {
        // parse estrito — `yyyy-MM-dd` ou InvalidFormat, com o nome do parâmetro
        if (!DateOnly.TryParseExact(dataIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataReal))
            throw new ArgumentException(
                $"data do lançamento do dinheiro inválida: «{dataIso}»",
                nameof(dataIso));

        // BETWEEN on text is chronological because yyyy-MM-dd sorts that way. The window spans
        // seven days, three on either side of the given date.
        var de  = dataReal.AddDays(-JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ate = dataReal.AddDays( JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Negative values take the purchase code, and zero and positive values take the sale code.
        // If no category row carries the code, categoria is null: nothing is filled in and a new
        // entry is inserted without a category.
        var categoria = CategoriaDaPerna(valor);

        // Só casa com linha livre: nem operação, nem evento do exterior, nem
        // evento de aplicação já amarrados a ela.
        foreach (var c in _conn.Query<(long Id, string Data, decimal Valor, long? CategoriaId)>(@"
            SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, l.categoria_id AS CategoriaId
              FROM lancamento l
             WHERE l.conta_id=@contaId AND l.data BETWEEN @de AND @ate
               AND l.transferencia_id IS NULL
               AND NOT EXISTS (SELECT 1 FROM operacao o         WHERE o.lancamento_id = l.id)
               AND NOT EXISTS (SELECT 1 FROM evento_exterior e  WHERE e.lancamento_id = l.id)
               AND NOT EXISTS (SELECT 1 FROM evento_aplicacao a WHERE a.lancamento_id = l.id)
             ORDER BY ABS(julianday(l.data) - julianday(@data)), l.id",
            new { contaId, de, ate, data = dataIso }))
        {
            // Candidates arrive closest day first, with ties going to the lowest id, so the first
            // one within half a cent is the nearest match. A line at -36.634 matches a leg of
            // -36.63; one at -36.64 does not.
            if (Math.Abs(c.Valor - valor) >= 0.005m) continue;

            // A perna já existia — e pode estar sem categoria (ganho do VTE, que
            // nasce pelas mãos do RSU e nunca soube da taxonomia): cura com o código certo.
            if (c.CategoriaId is null && categoria is not null)
                _conn.Execute("UPDATE lancamento SET categoria_id=@categoria WHERE id=@id",
                              new { categoria, id = c.Id });
            return new PernaGarantida(c.Id, true, c.Data, c.Valor);
        }

        // This is reached only when no free line in the window matches the value.
        var novoId = _lanc.Inserir(Lancamento.Novo(contaId, dataIso, valor, categoria, descricao, origemId)).Id;
        return new PernaGarantida(novoId, false, dataIso, valor);
        });
    }

    /// <summary>
    ///   V2-11-07 — a perna da nota de corretagem. Primeiro a linha livre
    ///   que casa com o líquido da nota; sem extrato na conta, a perna de
    ///   sempre; com extrato, o líquido somado das outras notas do mesmo
    ///   pregão e, por fim, a cobertura do pregão em várias linhas.
    /// </summary>
    public PernaGarantida GarantirDaNota(long contaId, string liquidacaoIso, string pregaoIso,
                                         decimal liquidoDaNota, string descricao, long origemId)
    {
        return _timing.Run("Perna.GarantirDaNota", () =>
        {
        var linha = LinhaLivre(contaId, liquidacaoIso, liquidoDaNota, 0.005m);
        if (linha is not null)
            return Amarrada(linha.Value, liquidoDaNota);

        // Without a statement the call falls through to Garantir, which repeats the same window
        // and half-cent search and inserts a new entry only if nothing matches.
        if (!ContaTemExtrato(contaId))
            return Garantir(contaId, liquidacaoIso, liquidoDaNota, descricao, origemId);

        // As outras notas do mesmo pregão, ainda sem perna: a liquidação do
        // extrato pode trazer o líquido de todas numa linha só.
        var notasDoPregao = _conn.Query<(long Id, long Origem, string Tipo, decimal Quantidade, decimal Preco, decimal Custos, decimal Irrf)>(
            @"SELECT o.id AS Id, o.origem_id AS Origem, o.tipo AS Tipo,
                     o.quantidade AS Quantidade, o.preco_unitario AS Preco,
                     o.custos AS Custos, o.irrf AS Irrf
                FROM operacao o JOIN origem_import g ON g.id = o.origem_id
               WHERE g.tipo = 'nota' AND o.conta_id = @contaId AND o.data = @pregaoIso
                 AND o.lancamento_id IS NULL AND o.origem_id <> @origemId",
            new { contaId, pregaoIso, origemId })
            .AsList();

        // The sum starts from this note's net value and adds the other unbound notes of the same
        // trade date on the account. ValorDaPerna gives purchases a negative value and sales a
        // positive one.
        var soma = liquidoDaNota;
        foreach (var o in notasDoPregao)
            soma += ValorDaPerna(o.Tipo, o.Quantidade, o.Preco, o.Custos, o.Irrf);
        // Distinct is needed because one origin carries several operations. origemId is appended
        // so the split-line path binds this note as well.
        var origens = notasDoPregao.Select(o => o.Origem).Append(origemId).Distinct().ToList();

        if (notasDoPregao.Count > 0)
        {
            // The summed search tolerates two cents because every note's value was rounded to the
            // cent separately. For example, three notes each off by up to half a cent can drift by
            // 1.5 cents.
            linha = LinhaLivre(contaId, liquidacaoIso,
                               soma, 0.02m);
            // Only the other notes are bound here. The operations of origemId itself are not bound
            // by this method.
            if (linha is not null)
            {
                // O dinheiro entra só uma vez; as demais notas do pregão se
                // amarram à mesma linha.
                foreach (var origem in origens.Where(o => o != origemId))
                    AmarrarOperacoesDaOrigem(origem, linha.Value.Id);

                return Amarrada(linha.Value, soma);
            }
        }

        // For an account with statements, no step of this method inserts a new entry.
        return PedacosDoPregao(contaId, liquidacaoIso, pregaoIso, soma, origens);
        });
    }

    /// <summary>
    ///   V2-11-07 — a cobertura do pregão: o líquido chega em várias linhas
    ///   do extrato, cada uma com a marca do pregão na descrição
    ///   («PREGÃO:dd/MM/yyyy»). Ao menos duas linhas, e a soma delas tem de
    ///   dar no valor das notas com tolerância de dois centavos.
    /// </summary>
    private PernaGarantida? PedacosDoPregao(long contaId, string liquidacaoIso, string pregaoIso,
                                            decimal soma, IReadOnlyList<long> origens)
    {
        // If either date fails strict parsing, the split-line search ends without a leg.
        if (!DateOnly.TryParseExact(pregaoIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dp))
            return null;
        if (!DateOnly.TryParseExact(liquidacaoIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dl))
            return null;

        var dataBr = dp.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // The date is formatted with the invariant culture, so "/" stays a literal slash.
        // Descriptions are compared after removing spaces and upper-casing, so «pregão:
        // dd/MM/yyyy» in lower case with a space still matches.
        var marca = "PREGÃO:" + dataBr;

        var linhas = _conn.Query<(long Id, string Data, decimal Valor, long? CategoriaId, string Descricao)>(
            @"SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, l.categoria_id AS CategoriaId, l.descricao AS Descricao
                FROM lancamento l
               WHERE l.conta_id=@contaId
                 AND l.data BETWEEN @de AND @ate
                 AND l.transferencia_id IS NULL
                 AND NOT EXISTS (SELECT 1 FROM operacao o WHERE o.lancamento_id = l.id)", new
            {
                contaId,
                de = dl.AddDays(-JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ate = dl.AddDays(JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            })
            .Where(p => (p.Descricao ?? "").Replace(" ", "").ToUpperInvariant()
                            .Contains(marca, StringComparison.Ordinal))
            .ToList();

        // At least two marked lines are required, and their total must be within two cents of the
        // notes' sum. A single line holding the whole amount is found by the earlier searches.
        if (linhas.Count < 2 || Math.Abs(linhas.Sum(p => p.Valor) - soma) >= 0.02m)
            return null;

        // The largest line in absolute value becomes the leg that every listed note's operations
        // point to. The other marked lines only get the category, and it is chosen by the sign of
        // the summed value, not of each line.
        var perna = linhas.OrderByDescending(p => Math.Abs(p.Valor)).First();
        foreach (var origem in origens)
            AmarrarOperacoesDaOrigem(origem, perna.Id);

        var categoria = CategoriaDaPerna(soma);
        if (categoria is not null)
            foreach (var f in linhas.Where(p => p.CategoriaId is null))
                _conn.Execute("UPDATE lancamento SET categoria_id=@categoria WHERE id=@id",
                              new { categoria, id = f.Id });

        return new PernaGarantida(perna.Id, true, perna.Data, perna.Valor);
    }

    /// <summary>
    ///   As linhas «LIQ BOLSA» de um extrato importado amarram as notas de
    ///   corretagem ainda sem perna: pelo pregão escrito na descrição ou, sem
    ///   ele, pelos seis dias anteriores à linha; primeiro uma nota com o
    ///   mesmo valor, depois as notas de um pregão cuja soma dá o valor.
    ///   Devolve quantas notas foram amarradas.
    /// </summary>
    public int AmarrarNotasAoExtrato(long contaId, long origemId)
    {
        return _timing.Run("Perna.AmarrarNotasAoExtrato", () =>
        {
            var linhas = _conn.Query<(long Id, string Data, decimal Valor, long? CategoriaId, string Descricao)>(
                @"SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, l.categoria_id AS CategoriaId, l.descricao AS Descricao
                    FROM lancamento l
                   WHERE l.conta_id=@contaId AND l.origem_id=@origemId
                     AND l.transferencia_id IS NULL
                     AND upper(COALESCE(l.descricao,'')) LIKE 'LIQ BOLSA%'
                     AND NOT EXISTS (SELECT 1 FROM operacao o WHERE o.lancamento_id = l.id)
                   ORDER BY l.data, l.id",
                new { contaId, origemId })
                .AsList();
            // With no unbound LIQ BOLSA lines from this import there is nothing to bind.
            if (linhas.Count == 0)
                return 0;

            // Notes are grouped by origin and trade date, so a note with operations on two dates
            // gives two entries with the same Origem. Once either entry is used, usadas excludes
            // both. AmarrarOperacoesDaOrigem then binds every unbound operation of that origin,
            // whatever its date.
            var notas = _conn.Query<(long Origem, string Pregao, string Tipo, decimal Quantidade, decimal Preco, decimal Custos, decimal Irrf)>(
                @"SELECT o.origem_id AS Origem, o.data AS Pregao, o.tipo AS Tipo,
                         o.quantidade AS Quantidade, o.preco_unitario AS Preco,
                         o.custos AS Custos, o.irrf AS Irrf
                    FROM operacao o JOIN origem_import g ON g.id = o.origem_id
                   WHERE g.tipo = 'nota' AND o.conta_id = @contaId AND o.lancamento_id IS NULL",
                new { contaId })
                .GroupBy(o => (o.Origem, o.Pregao))
                .Select(g => (Origem: g.Key.Origem, Pregao: g.Key.Pregao,
                              Valor: g.Sum(o => ValorDaPerna(o.Tipo, o.Quantidade, o.Preco, o.Custos, o.Irrf))))
                .ToList();

            var usadas = new HashSet<long>();
            var amarradas = 0;
            foreach (var l in linhas)
            {
                // A line with an unparsable date is skipped rather than failing the batch.
                if (!DateOnly.TryParseExact(l.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia))
                    continue;

                var pregaoDoTexto = PregaoNoTexto(l.Descricao);
                // Without a trade date in the text, candidates are notes dated from six days
                // before the line up to the line's own day, both ends included. Ordinal comparison
                // works because dates are stored as yyyy-MM-dd text.
                var de = dia.AddDays(-6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var candidatas = notas
                    .Where(n => !usadas.Contains(n.Origem)
                             && (pregaoDoTexto != null
                                 ? n.Pregao == pregaoDoTexto
                                 : string.CompareOrdinal(n.Pregao, de) >= 0 && string.CompareOrdinal(n.Pregao, l.Data) <= 0))
                    .ToList();
                if (candidatas.Count == 0)
                    continue;

                // A single note within half a cent wins over a group. The fallback accepts a whole
                // trade date whose notes sum to the line within two cents, because each note was
                // rounded to the cent on its own.
                var escolhidas = candidatas.Where(n => Math.Abs(n.Valor - l.Valor) < 0.005m).Take(1).ToList();
                if (escolhidas.Count == 0)
                {
                    foreach (var doPregao in candidatas.GroupBy(n => n.Pregao))
                    {
                        if (Math.Abs(doPregao.Sum(n => n.Valor) - l.Valor) < 0.02m)
                        {
                            escolhidas = doPregao.ToList();
                            break;
                        }
                    }
                }
                if (escolhidas.Count == 0)
                    continue;

                foreach (var n in escolhidas)
                {
                    AmarrarOperacoesDaOrigem(n.Origem, l.Id);
                    usadas.Add(n.Origem);
                    // This counts notes bound, not statement lines, so one line paid by three
                    // notes adds three.
                    amarradas++;
                }
                // This only fills a missing category on the line, chosen by the sign of its value.
                // The returned leg is discarded.
                Amarrada((l.Id, l.Data, l.Valor, l.CategoriaId), l.Valor);
            }
            return amarradas;
        });
    }

    /// <summary>
    ///   A data do pregão escrita na descrição («PREGÃO:dd/MM/yyyy», com ou
    ///   sem til), em «yyyy-MM-dd», ou null: nem toda linha de extrato traz
    ///   o traço.
    /// </summary>
    public static string? PregaoNoTexto(string? descricao)
    {
        var t = (descricao ?? "").Replace(" ", "").ToUpperInvariant();
        var ini = t.IndexOf("PREGÃO:", StringComparison.Ordinal);
        if (ini < 0) ini = t.IndexOf("PREGAO:",  StringComparison.Ordinal);
        // "PREGÃO:" and "PREGAO:" are both seven characters, so one offset serves either spelling.
        // The length check keeps Substring from running past the end when fewer than ten
        // characters follow the colon.
        if (ini < 0 || t.Length < ini + "PREGÃO:".Length + 10) return null;
        return DateOnly.TryParseExact(t.Substring(ini + "PREGÃO:".Length, 10),
            "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    ///   V2-11-07 — o custo da nota (corretagem e afins) com a categoria
    ///   pedida: a linha de corretagem livre da conta que casa com o dia e o
    ///   valor ou, em conta sem extrato, um lançamento novo.
    /// </summary>
    public PernaGarantida GarantirCusto(long contaId, string dataIso, decimal valor,
                                        string descricao, string codigoDaCategoria,
                                        long? origemId = null)
    {
        if (!DateOnly.TryParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataReal))
            return null!;

        // The category is looked up by the given code. It is null when no row carries that code,
        // and then nothing is filled in and the insert has no category.
        var categoria = _conn.ExecuteScalar<long?>(
            "SELECT id FROM categoria WHERE codigo=@codigoDaCategoria", new { codigoDaCategoria });

        var de  = dataReal.AddDays(-JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ate = dataReal.AddDays(JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Only lines whose description contains CORRET qualify, and lines imported from b3 are
        // excluded. The order is nearest day first, then lowest id.
        var tr = _conn.Query<(long Id, string Data, decimal Valor, long? CategoriaId)>(
            @"SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, l.categoria_id AS CategoriaId
              FROM lancamento l
             WHERE l.conta_id=@contaId AND l.data BETWEEN @de AND @ate
               AND l.transferencia_id IS NULL
               AND upper(COALESCE(l.descricao,'')) LIKE '%CORRET%'
               AND NOT EXISTS (SELECT 1 FROM operacao o         WHERE o.lancamento_id = l.id)
               AND NOT EXISTS (SELECT 1 FROM evento_aplicacao a WHERE a.lancamento_id = l.id)
               AND NOT EXISTS (SELECT 1 FROM origem_import g    WHERE g.id = l.origem_id AND g.tipo = 'b3')
             ORDER BY ABS(julianday(l.data) - julianday(@data)), l.id",
            new { contaId, de, ate, data = dataIso })
            .FirstOrDefault(p => Math.Abs(p.Valor - valor) < 0.005m);
        // A default tuple has Id 0, which this check reads as no matching line.
        if (tr.Id != 0L)
        {
            if (tr.CategoriaId is null && categoria is not null)
                _conn.Execute("UPDATE lancamento SET categoria_id=@categoria WHERE id=@id",
                              new { categoria, id = tr.Id });
            return new PernaGarantida(tr.Id, true, tr.Data, tr.Valor);
        }
        // Com extrato na conta, o custo nasce do extrato, não da nota.
        if (ContaTemExtrato(contaId))
            return null!;

        var novoId = _lanc.Inserir(Lancamento.Novo(contaId, dataIso, valor, categoria, descricao, origemId)).Id;
        return new PernaGarantida(novoId, false, dataIso, valor);
    }

    /// <summary>
    ///   A conta tem «sabor de extrato»? Lançamento da própria conta cujo arquivo
    ///   de origem é OFX ou Open Finance.
    /// </summary>
    public bool ContaTemExtrato(long contaId) => _conn.ExecuteScalar<long>(@"
        SELECT COUNT(*) FROM lancamento l JOIN origem_import g ON g.id = l.origem_id
         WHERE l.conta_id=@contaId AND g.tipo IN ('ofx','open-finance')", new { contaId }) > 0;

    /// <summary>
    ///   A primeira linha do extrato na conta que case com o dia e o valor,
    ///   SEM estar amarrada a nada — operação, aplicação, evento do exterior.
    ///   É a única lição que o dinheiro volta com a amarração pronta: sem isto,
    ///   a compra nascia em cima do dinheiro que a nota já tinha atado.
    /// </summary>
    private (long Id, string Data, decimal Valor, long? CategoriaId)? LinhaLivre(
        long contaId, string dataIso, decimal valor, decimal tolerancia)
    {
        if (!DateOnly.TryParseExact(dataIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataReal))
            return null;

        var de  = dataReal.AddDays(-JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ate = dataReal.AddDays( JanelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        foreach (var c in _conn.Query<(long Id, string Data, decimal Valor, long? CategoriaId)>(@"
            SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, l.categoria_id AS CategoriaId
              FROM lancamento l
             WHERE l.conta_id=@contaId AND l.data BETWEEN @de AND @ate
               AND l.transferencia_id IS NULL
               AND NOT EXISTS (SELECT 1 FROM operacao o         WHERE o.lancamento_id = l.id)
               AND NOT EXISTS (SELECT 1 FROM evento_exterior e  WHERE e.lancamento_id = l.id)
               AND NOT EXISTS (SELECT 1 FROM evento_aplicacao a WHERE a.lancamento_id = l.id)
             ORDER BY ABS(julianday(l.data) - julianday(@data)), l.id",
            new { contaId, de, ate, data = dataIso }))
        {
            // The tolerance comes from the caller: half a cent for a single note, two cents for
            // summed notes.
            if (Math.Abs(c.Valor - valor) >= tolerancia) continue;
            return c;
        }
        return null;
    }

    public void AmarrarOperacao(long operacaoId, long lancamentoId)
        => _conn.Execute("UPDATE operacao SET lancamento_id=@l WHERE id=@id", new { l = lancamentoId, id = operacaoId });

    /// <summary>
    ///   Amarra ao lançamento todas as operações de uma nota que ainda não
    ///   têm perna.
    /// </summary>
    public void AmarrarOperacoesDaOrigem(long origemId, long lancamentoId)
        => _conn.Execute(
            "UPDATE operacao SET lancamento_id=@l WHERE origem_id=@o AND lancamento_id IS NULL",
            new { l = lancamentoId, o = origemId });

    public void AmarrarCripto(long criptoOperacaoId, long lancamentoId)
        => _conn.Execute("UPDATE cripto_operacao SET lancamento_id=@l WHERE id=@id", new { l = lancamentoId, id = criptoOperacaoId });

    public void AmarrarEventoExterior(long eventoId, long lancamentoId)
        => _conn.Execute("UPDATE evento_exterior SET lancamento_id=@l WHERE id=@id", new { l = lancamentoId, id = eventoId });

    /// <summary>A perna do dinheiro de uma operação — null se ainda não há (o aporte manual de antes da V2-11-05).</summary>
    public long? PernaDaOperacao(long operacaoId)
        => _conn.ExecuteScalar<long?>("SELECT lancamento_id FROM operacao WHERE id=@id", new { id = operacaoId });

    /// <summary>
    ///   V2-11-06 — alterar a operação altera a perna: data, valor e, se
    ///   dada, a conta; a descrição só muda se ainda for a que a operação
    ///   escreveu.
    /// </summary>
    public void AtualizarPernaDaOperacao(long operacaoId, string dataIso, decimal valor, long? contaId = null, string? descricaoAntiga = null, string? descricaoNova = null)
    {
        var lid = PernaDaOperacao(operacaoId);
        // An operation without a leg has nothing to update.
        if (lid is null) return;

        // Perna compartilhada com outra operação não se move.
        if (_conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM operacao WHERE lancamento_id=@l AND id<>@id",
                new { l = lid, id = operacaoId }) > 0)
            return;

        // COALESCE keeps the current account when contaId is null. A line that belongs to a
        // transfer is left untouched.
        _conn.Execute(
            @"UPDATE lancamento
                 SET data = @d, valor = @v,
                     conta_id = COALESCE(@c, conta_id)
               WHERE id = @l AND transferencia_id IS NULL",
            new { d = dataIso, v = valor, c = contaId, l = lid });

        // The description is replaced only while it still equals the old generated text, so an
        // edit made by hand survives.
        if (descricaoAntiga is not null && descricaoNova is not null && descricaoAntiga != descricaoNova)
            _conn.Execute(
                @"UPDATE lancamento SET descricao = @n
                   WHERE id = @l AND descricao = @a AND transferencia_id IS NULL",
                new { n = descricaoNova, a = descricaoAntiga, l = lid });
    }

    /// <summary>
    ///   Apagar a operação é apagar a perna — mas só se a perna for <i>sua</i>.
    /// </summary>
    public bool ApagarPernaDaOperacao(long operacaoId)
    {
        var lid = PernaDaOperacao(operacaoId);
        if (lid is null) return false;

        // Perna compartilhada com outra operação fica.
        if (_conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM operacao WHERE lancamento_id=@l AND id<>@id",
                new { l = lid, id = operacaoId }) > 0)
            return false;

        // The operation is released before the delete, so it never points at a removed entry. If
        // the entry belongs to a transfer, the delete matches nothing and returns false, but the
        // operation stays released.
        _conn.Execute("UPDATE operacao SET lancamento_id=NULL WHERE id=@id", new { id = operacaoId });

        return _conn.Execute("DELETE FROM lancamento WHERE id=@l AND transferencia_id IS NULL",
                             new { l = lid }) > 0;
    }

    /// <summary>Apaga a perna de uma operação de cripto, se nenhuma outra a usa.</summary>
    public bool ApagarPernaDaCripto(long criptoOperacaoId)
    {
        var lid = _conn.ExecuteScalar<long?>("SELECT lancamento_id FROM cripto_operacao WHERE id=@id", new { id = criptoOperacaoId });
        if (lid is null) return false;

        var outrasOps = _conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM cripto_operacao WHERE lancamento_id=@l AND id<>@id",
            new { l = lid, id = criptoOperacaoId });

        // Solta a operação antes de ver a perna.
        _conn.Execute("UPDATE cripto_operacao SET lancamento_id=NULL WHERE id=@id", new { id = criptoOperacaoId });

        // Unlike ApagarPernaDaOperacao, the operation is released even when another operation
        // keeps the leg.
        if (outrasOps > 0) return false;

        return _conn.Execute(
            "DELETE FROM lancamento WHERE id=@l AND transferencia_id IS NULL", new { l = lid }) > 0;
    }

    // ++++++++++++++++++++++++++++++++++++++++++++++++++++ acerto da base velha ++++

    /// <summary>
    ///   Dá perna às operações antigas que ainda não têm: as de nota de
    ///   corretagem, uma perna por nota com o líquido somado; as demais, uma
    ///   perna por operação.
    /// </summary>
    public Acerto AcertarAntigas()
    {
        return _timing.Run("Perna.AcertarAntigas", AcertarAntigasImpl);
    }

    /// <summary>
    /// V2-13-05 — posição de uma aplicação no exterior: aportes menos
    /// alienações dos eventos dela.
    /// </summary>
    public decimal PosicaoNoExterior(long aplicacaoExteriorId)
    {
        decimal s = 0m;
        // Quantities are stored as text and parsed with the invariant culture. Unparsable
        // quantities are skipped, and events other than aporte and alienacao do not change the
        // position.
        foreach (var e in new EventoExteriorRepository(_conn).PorAplicacao(aplicacaoExteriorId))
        {
            if (!decimal.TryParse(e.Quantidade, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var q)) continue;
            if (e.Tipo == "aporte") s += q;
            else if (e.Tipo == "alienacao") s -= q;
        }
        return s;
    }

    /// <summary>Quantas operações de conta ficaram pelo caminho sem perna.</summary>
    public int OperacoesSemPerna()
        => _conn.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM operacao o
               WHERE o.lancamento_id IS NULL AND o.conta_id IS NOT NULL
                 AND NOT EXISTS (SELECT 1 FROM origem_import g WHERE g.id = o.origem_id AND g.tipo IN ('dirpf','b3'))");

    private Acerto AcertarAntigasImpl()
    {
        int criadas = 0, amarradas = 0, notas = 0;

        // This is counted before any binding, so the figure reflects the state at the start of the
        // run.
        int semConta0 = _conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM operacao WHERE lancamento_id IS NULL AND conta_id IS NULL");

        // Operations with no account are only counted in SemConta. Those imported from dirpf or b3
        // are left without a leg.
        var operacoes = _conn.Query<(
            long Id, long ContaId, string Tipo, string Data, decimal Quantidade, decimal Preco,
            decimal Custos, decimal Irrf, long? OrigemId, string OrigemTipo, string Ticker)>(@"
            SELECT o.id AS Id, o.conta_id AS ContaId, o.tipo AS Tipo, o.data AS Data,
                   o.quantidade AS Quantidade, o.preco_unitario AS Preco,
                   o.custos AS Custos, o.irrf AS Irrf, o.origem_id AS OrigemId,
                   g.tipo AS OrigemTipo,
                   a.ticker AS Ticker
              FROM operacao o
              LEFT JOIN origem_import g ON g.id = o.origem_id
              JOIN ativo a ON a.id = o.ativo_id
             WHERE o.lancamento_id IS NULL AND o.conta_id IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM origem_import g WHERE g.id = o.origem_id AND g.tipo IN ('dirpf','b3'))
             ORDER BY o.data, o.id")
            .ToList();

        // V2-11-07 — cada nota de corretagem é uma perna só, com o líquido
        // de todas as suas operações.
        foreach (var g in operacoes.Where(o => o.OrigemTipo == "nota")
                                   .GroupBy(o => o.OrigemId!.Value))
        {
            decimal soma = 0m;
            foreach (var o in g)
                soma += ValorDaPerna(o.Tipo, o.Quantidade, o.Preco, o.Custos, o.Irrf);

            // The latest operation date of the note is taken as its settlement date. Max on the
            // text is chronological because dates are yyyy-MM-dd.
            var liquidacao = g.Max(o => o.Data);
            // The account comes from the note's first operation in date and id order.
            var conta = g.First().ContaId;
            {
                // The description slices the ISO text into dd/MM/yyyy, so a shorter date string
                // throws here. A date Garantir cannot parse throws ArgumentException and ends the
                // whole run.
                var m = Garantir(conta, liquidacao, soma,
                    $"Nota de corretagem: líquido de {g.Count()} operações de {liquidacao[8..10]}/{liquidacao[5..7]}/{liquidacao[..4]}",
                    g.Key);
                // This binds every still-unbound operation of the origin to the leg.
                AmarrarOperacoesDaOrigem(g.Key, m.LancamentoId);
                if (m.JaExistia) amarradas++; else criadas++;
                notas++;
            }
        }
        // Operations without an import origin have a null OrigemTipo, land here and get one leg
        // each.
        foreach (var o in operacoes.Where(o => o.OrigemTipo != "nota"))
        {
            // Example: buying 3.5 at 10.123 with 1.20 in costs gives -(35.4305 + 1.20), rounded to
            // -36.63. Selling 100 at 25.50 with 4.90 in costs and 0.13 IRRF gives 2544.97. Costs
            // add to a purchase's outflow and come off a sale's inflow.
            var valor = ValorDaPerna(o.Tipo, o.Quantidade, o.Preco, o.Custos, o.Irrf);
            var m = Garantir(o.ContaId, o.Data, valor, DescricaoDaPerna(o.Tipo, o.Quantidade, o.Ticker ?? "?", o.Preco), o.OrigemId);
            AmarrarOperacao(o.Id, m.LancamentoId);
            if (m.JaExistia) amarradas++; else criadas++;
        }

        return new Acerto(Criadas: criadas, Amarradas: amarradas, SemConta: semConta0, Notas: notas);
    }

    /// <summary>
    ///   O que AcertarAntigas fez numa execução.
    /// </summary>
    /// <param name="Criadas">Pernas que nasceram como lançamento novo.</param>
    /// <param name="Amarradas">Pernas amarradas a um lançamento que já existia.</param>
    /// <param name="SemConta">Operações sem perna que não têm conta.</param>
    /// <param name="Notas">Notas de corretagem acertadas.</param>
    public sealed record Acerto(int Criadas, int Amarradas, int SemConta, int Notas);
}
