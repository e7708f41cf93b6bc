using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// O IPCA desmembrado em mini-séries — a “árvore do IPCA”.
///
/// Grava-se a variação de <b>cada</b> item da decomposição, mês a mês. Os filhos são obtidos,
/// nos dados, como os itens cujo PAI é o código.
///
/// O acumulado do nó é o encadeado dos meses da janela; falta algum mês, não há acumulado.
/// </summary>
public sealed class ArvoreDoIpcaService
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;

    public ArvoreDoIpcaService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        // Type mappings must be registered before any Dapper query in this service runs.
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor(null);
    }

    /// <summary>
    /// Upsert on (codigo, competencia): a rerun for the same month overwrites name, variation,
    /// weight and source but keeps the original creation time and derived level, group and parent.
    /// </summary>
    public void Gravar(string codigo, string nome, string competencia, decimal variacao,
                       decimal? pesoOficial, string fonte, string agoraIso,
                       System.Data.IDbTransaction? tx = null) =>
        _conn.Execute(
            "INSERT INTO serie_ipca_item(codigo,nivel,grupo,pai_codigo,nome,competencia,variacao,peso_oficial,fonte,criado_em) " +
            "VALUES(@codigo,@nivel,@grupo,@pai,@nome,@competencia,@variacao,@peso,@fonte,@agora) " +
            "ON CONFLICT(codigo,competencia) DO UPDATE SET nome=@nome, variacao=@variacao, peso_oficial=@peso, fonte=@fonte",
            new
            {
                codigo, nivel = SeriesDoRobo.NivelDoCodigoIpca(codigo),
                grupo = SeriesDoRobo.GrupoDoCodigoIpca(codigo),
                pai = SeriesDoRobo.PaiDoCodigoIpca(codigo),
                nome, competencia, variacao, peso = pesoOficial, fonte, agora = agoraIso
            }, tx);

    /// <summary>
    /// Os filhos, na janela, de um grupo — acumulado, peso, meses presentes — prontos para o
    /// chamador.
    ///
    /// O acumulado é a caminhada mês a mês em memória, com o produto dos fatores da janela.
    /// </summary>
    public IReadOnlyList<NoDoIpca> Filhos(string grupoOuCodigo, string de, string ate) =>
        _timing.Run("ArvoreDoIpca.Filhos", () =>
        {
            // A group number is tried first; when none resolves, the argument itself is used as
            // the parent code.
            var pai = SeriesDoRobo.NumeroDoGrupoIpca(grupoOuCodigo) ?? grupoOuCodigo;

            var linhas = _conn.Query<(string Codigo, string Nivel, string Nome, string Competencia, decimal Valor, decimal? Peso)>(
                "SELECT codigo, nivel, nome, competencia, variacao, peso_oficial FROM serie_ipca_item " +
                "WHERE pai_codigo=@pai AND competencia >= @de AND competencia <= @ate " +
                "ORDER BY codigo, competencia", new { pai, de, ate }).AsList();

            // a grade mensal da janela, em ordem.
            var grade = new List<string>();
            // Months are compared as ordinal strings, so the fixed-width competence format is what
            // keeps this loop ordered. If de is later than ate the grid is empty, and every item
            // then gets an accumulated value of exactly zero.
            for (var m = de; string.CompareOrdinal(m, ate) <= 0; m = CorrecaoDoAlvoService.Proxima(m)) grade.Add(m);

            // quem tem filhos, de uma vez, para não ir ao banco um a um.
            var comFilhos = _conn.Query<string>(
                "SELECT DISTINCT pai_codigo FROM serie_ipca_item WHERE pai_codigo IN @codigos AND competencia >= @de AND competencia <= @ate",
                new { codigos = linhas.Select(l => l.Codigo).Distinct().ToArray(), de, ate }).ToHashSet(StringComparer.Ordinal);

            return linhas.GroupBy(l => l.Codigo)
                .Select(g =>
                {
                    var v = g.ToDictionary(x => x.Competencia, x => x.Valor);
                    decimal? acum = null;
                    // Any month of the window missing for this item leaves the accumulated value
                    // null; a partial product would understate it.
                    if (grade.All(v.ContainsKey))
                    {
                        // o encadeado dos meses.
                        decimal p = 1m;
                        foreach (var m in grade) p *= 1m + v[m];
                        // Chained, not summed: months of 0.01 and 0.02 give 1.01 × 1.02 − 1 =
                        // 0.0302. Rounded to six places, half away from zero.
                        acum = Math.Round(p - 1m, 6, MidpointRounding.AwayFromZero);
                    }
                    var ultimo = g.OrderBy(x => x.Competencia, StringComparer.Ordinal).Last();
                    // The weight is taken only when the item's latest row falls in the window's
                    // last month; an older weight is dropped, not carried forward.
                    var peso = ultimo.Competencia == ate ? ultimo.Peso : null;
                    return new NoDoIpca(g.Key, ultimo.Nivel, ultimo.Nome, peso, acum, v.Count, comFilhos.Contains(g.Key));
                })
                .OrderByDescending(n => n.PesoOficial ?? -1).ThenBy(n => n.Codigo, StringComparer.Ordinal)
                .ToList();
        });

    /// <summary>A árvore do IPCA está presente nesta janela?</summary>
    public bool TemArvore(string de, string ate) =>
        _conn.ExecuteScalar<long>("SELECT count(*) FROM serie_ipca_item WHERE competencia >= @de AND competencia <= @ate",
            new { de, ate }) > 0;
}

/// <summary>Um nó da árvore do IPCA: o item, o acumulado e o peso na janela.</summary>
public sealed record NoDoIpca(string Codigo, string Nivel, string Nome, decimal? PesoOficial, decimal? Acumulado,
                              int MesesNaJanela, bool TemFilhos);
