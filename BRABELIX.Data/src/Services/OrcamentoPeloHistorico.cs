namespace BRABELIX.Data.Services;

using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public sealed class OrcamentoPeloHistorico
{
    private readonly SqliteConnection _c;

    public OrcamentoPeloHistorico(SqliteConnection c)
    {
        DataMapping.Ensure();
        _c = c;
    }

    /// <summary>
    /// Text that does not parse in invariant format reads as 0.
    /// </summary>
    private static decimal Ler(string v)
        => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m;

    /// <summary>
    /// Uma linha do histórico: o dia, o valor e a categoria.
    /// </summary>
    private sealed class Linha
    {
        public long? CategoriaId { get; init; }
        public string Data { get; init; } = "";
        public string Valor { get; init; } = "0";
    }

    /// <summary>
    /// Lê o histórico uma só vez e monta a Base do orçamento: uma consulta e dicionários
    /// em memória.
    /// </summary>
    public BaseDoOrcamento Base(int ano, int mes, int meses)
        => Base(ano, mes, meses, VisaoDoOrcamento.Familia);

    /// <summary>
    /// <paramref name="visao"/> diz em que dinheiro o orçamento mexe: nos lançamentos lidos
    /// e nos tetos já orçados.
    /// </summary>
    public BaseDoOrcamento Base(int ano, int mes, int meses, VisaoDoOrcamento visao)
    {
        // Without at least one month there is no window and no average.
        if (meses < 1) throw new ArgumentOutOfRangeException(nameof(meses));

        /// O corte: os meses cheios antes do mês pedido; o próprio mês fica de fora.
        var inicio = new DateTime(ano, mes, 1);
        // For month M with meses = 3, the window runs from the first day of M-3 to the last day of
        // M-1. That is three full months, and M itself is excluded.
        var inicio_ = inicio.AddMonths(-meses);
        var desde = inicio_.ToString("yyyy-MM-dd");
        // Taking the day before the first of M gives the correct last day for months of any
        // length.
        var ate = inicio.AddDays(-1).ToString("yyyy-MM-dd");

        /// A data da linha da partida: o dia em que o dinheiro moveu.
        var lancadas = _c.Query<Linha>(
            "SELECT l.data AS Data, l.valor AS Valor, l.categoria_id AS CategoriaId " +
            "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id WHERE l.data >= @desde AND l.data <= @ate AND " +
            visao.SqlNaoEhTroca("l", "c") + " AND " + visao.SqlContas("l.data", "l.conta_id"),
            new { desde, ate })
            .ToList();

        /// As categorias, todas, com o pai e a natureza.
        var categorias = _c.Query<Cat>(
            "SELECT id AS Id, pai_id AS PaiId, nome AS Nome, natureza AS Natureza, ativa AS Ativa FROM categoria")
            .ToDictionary(k => k.Id);

        /// O que cada categoria tem de teto no mês pedido.
        var orcadoNaPartida = _c.Query<(long CategoriaId, string Valor)>(
            "SELECT o.categoria_id AS CategoriaId, o.valor_orcado AS Valor " +
            "FROM orcamento o WHERE o.ano = @ano AND o.mes = @mes AND " + visao.SqlLinhas("o"), new { ano, mes })
            .GroupBy(x => x.CategoriaId)
            .ToDictionary(g => g.Key, g => Math.Abs(g.Sum(x => Ler(x.Valor))));

        /// O índice de cada mês da base, pela chave yyyy-MM.
        var porNome = new Dictionary<string, int>();
        for (var i = 0; i < meses; i++) porNome[inicio_.AddMonths(i).ToString("yyyy-MM")] = i;

        var porCategoria = new Dictionary<long, decimal[]>();
        var dinheiroFora = 0m;
        var sem = 0;
        foreach (var l in lancadas)
        {
            // Only rows whose first seven characters are a yyyy-MM key of the window count.
            // Shorter dates and months outside the window are skipped, so the requested month
            // never enters.
            if (l.Data.Length < 7 || !porNome.TryGetValue(l.Data[..7], out var i)) continue;
            var v = Ler(l.Valor);
            /// Sem categoria: o que saiu conta à parte, como dinheiro fora.
            if (l.CategoriaId is null) { if (v < 0) { dinheiroFora += -v; sem++; } continue; }
            // Each array holds one slot per month, indexed like porNome.
            if (!porCategoria.TryGetValue(l.CategoriaId.Value, out var x)) porCategoria[l.CategoriaId.Value] = x = new decimal[meses];
            x[i] += v;
        }

        /// <summary>
        /// O que cada categoria gastou, mês a mês, na ordem dos meses.
        /// </summary>
        var gastosPorCategoria = new List<GastoDaCategoriaNaBase>();
        var fundoTotal = 0m;
        var hOMes = new bool[meses];         /// Os meses em que houve gasto.
        foreach (var (categoriaId, gastos) in porCategoria)
        {
            // Rows whose category id is missing from the category table are dropped.
            if (!categorias.TryGetValue(categoriaId, out var cat)) continue;
            if (cat.Natureza != "despesa") continue;                 /// Só o que é despesa entra.

            /// Tudo o que o histórico pagou, mês a mês. Se a categoria devolveu mais do
            /// que gastou num mês, o mês sai zerado.
            var porMes = gastos.Select(v => Math.Max(0m, -v)).ToArray();
            // Categories that spent nothing in any month get no line.
            if (porMes.All(x => x == 0m)) continue;

            // An inactive category's spending goes only into FundoTotal. It does not mark months,
            // and it gets no line of its own.
            if (cat.Ativa == 0)
            {
                foreach (var g in porMes) fundoTotal += g; /// Categoria inativa: o gasto soma só no total à parte.
                continue;
            }

            // A month counts toward NaoCheio only if some active expense category spent in it.
            for (var k = 0; k < meses; k++) if (porMes[k] > 0m) { hOMes[k] = true; }

            gastosPorCategoria.Add(new GastoDaCategoriaNaBase(
                CategoriaId: categoriaId,
                Categoria: cat.Nome,
                PorMes: porMes,
                JaOrcado: orcadoNaPartida.TryGetValue(categoriaId, out var o) ? o : null,
                CobertaPor: Absorvedor(categoriaId)));
        }

        /// A lista sai do que gasta mais, pela média; no empate, pelo nome.
        var linhas = gastosPorCategoria
            .OrderByDescending(a => Propor(a.PorMes, CalculoDoOrcamento.Media))
            .ThenBy(a => a.Categoria, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new BaseDoOrcamento(
            Meses: meses,
            Desde: inicio_.ToString("yyyy-MM"),
            Ate: inicio_.AddMonths(meses - 1).ToString("yyyy-MM"),
            MesesComGasto: hOMes.Count(x => x), /// De todos os meses, quantos trouxeram gasto.
            SemCategoria: dinheiroFora, /// O que saiu sem categoria.
            LancamentosSemCategoria: sem, /// Quantos lançamentos de saída ficaram sem categoria.
            Arquivadas: fundoTotal,
            Categorias: linhas);

        /// A primeira categoria acima desta, subindo pelos pais, que tem teto no mês pedido:
        /// ela absorve o gasto. O conjunto das já visitadas impede que um ciclo na árvore
        /// prenda o laço.
        string? Absorvedor(long id)
        {
            var visitadas = new HashSet<long>();
            // The category's own limit is not checked. Only ancestors can absorb.
            var pai = categorias.TryGetValue(id, out var propria) ? propria.PaiId : null;
            // The climb stops on a repeated id, which means a cycle. It also stops on a parent id
            // that is missing from the table, or on a root. In those cases null means no category
            // above has a limit.
            while (pai is long p && visitadas.Add(p) && categorias.TryGetValue(p, out var acima))
            {
                if (orcadoNaPartida.ContainsKey(p)) return acima.Nome;
                pai = acima.PaiId;
            }
            return null;
        }
    }

    /// <summary>
    /// O que uma lista de valor por mês vira num só valor, que é o que se confere contra
    /// o gasto real do mês.
    /// </summary>
    public static decimal Propor(
        IReadOnlyList<decimal> porMes, CalculoDoOrcamento calculo)
    {
        // An empty list proposes 0 rather than failing in Max or dividing by zero.
        if (porMes.Count == 0) return 0m;
        var v = calculo switch
        {
            CalculoDoOrcamento.Mediana => Mediana(porMes),
            CalculoDoOrcamento.Maior => porMes.Max(),
            _ => porMes.Sum() / porMes.Count,
        };
        /// Dinheiro é guardado e mostrado com dois dígitos: o que se propõe também sai no
        /// mesmo passo.
        return Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Arredonda o teto para cima, até o múltiplo do passo pedido; sem passo, só a dois
    /// dígitos.
    /// </summary>
    public static decimal Arredondar(decimal valor, int passo)
        => passo <= 0
            ? Math.Round(valor, 2, MidpointRounding.AwayFromZero)
            : Math.Ceiling(valor / passo) * passo;

    /// <summary>
    /// O total do mês: a soma dos tetos positivos; zero e negativos ficam de fora.
    /// </summary>
    public static decimal TotalPorMes(IEnumerable<decimal> tetos)
    {
        var total = 0m;
        // Zero and negative limits are not budgets, so they add nothing to the total.
        foreach (var teto in tetos) { if (teto > 0m) { total += teto; } }
        return total;
    }

    private static decimal Mediana(IReadOnlyList<decimal> ordenados)
    {
        var o = ordenados.OrderBy(x => x).ToList();
        // With an odd count the middle value is used. With an even count the two middle values are
        // averaged, so 10, 20, 30, 40 gives 25.
        return o.Count % 2 == 1 ? o[o.Count / 2] : (o[o.Count / 2 - 1] + o[o.Count / 2]) / 2m;
    }

    /// <summary>
    /// Grava os tetos escolhidos a partir do mês indicado, pelos meses pedidos. O primeiro
    /// mês é sempre gravado; nos seguintes, o que já tiver teto fica como está e é contado
    /// à parte.
    /// </summary>
    public GravacaoDoOrcamento Gravar(
        IReadOnlyList<(long Id, decimal ValorOrcado)> escolhidas, int ano, int mes, int quantosMeses)
        => Gravar(escolhidas, ano, mes, quantosMeses, null);

    /// <summary>
    /// <paramref name="pessoaId"/>: de quem é o orçamento gravado; null grava sem pessoa.
    /// </summary>
    public GravacaoDoOrcamento Gravar(
        IReadOnlyList<(long Id, decimal ValorOrcado)> escolhidas, int ano, int mes, int quantosMeses, long? pessoaId)
    {
        // At least one month must be written, so the first month is always covered.
        if (quantosMeses < 1) throw new ArgumentOutOfRangeException(nameof(quantosMeses));
        var inicio = new DateTime(ano, mes, 1);
        var postados = 0;
        var postas = 0;
        var excluidas = 0;

        // Every write shares one transaction. If anything throws before Commit, disposing the
        // transaction discards the months already written.
        using var tx = _c.BeginTransaction();
        foreach (var (id, proposta) in escolhidas)
        {
            // Zero or negative proposals write nothing and count in no total.
            if (proposta <= 0m) continue;

            var meses = 0;
            for (var k = 0; k < quantosMeses; k++)
            {
                var alvo = inicio.AddMonths(k);
                /// Nos meses seguintes ao primeiro, o teto que já existir fica como está.
                if (k > 0 && _c.ExecuteScalar<long>(
                        "SELECT count(*) FROM orcamento WHERE categoria_id=@categoriaId AND ano=@a AND mes=@m AND pessoa_id IS @pessoaId",
                        new { categoriaId = id, a = alvo.Year, m = alvo.Month, pessoaId }, tx) > 0)
                { excluidas++; continue; }

                // The limit is written negative so it keeps the same sign as the expenses it caps.
                OrcamentoService.GravarTeto(_c, tx, id, alvo.Year, alvo.Month, -proposta, pessoaId);
                postados++;
                meses++;
            }
            // A category counts once if at least one of its months was written.
            if (meses > 0) postas++;
        }
        tx.Commit();
        return new GravacaoDoOrcamento(postas, postados, excluidas);
    }

    private sealed class Cat
    {
        public long Id { get; init; }
        public string Nome { get; init; } = "";
        public string Natureza { get; init; } = "";
        public long? PaiId { get; init; }
        public long Ativa { get; init; }
    }
}
