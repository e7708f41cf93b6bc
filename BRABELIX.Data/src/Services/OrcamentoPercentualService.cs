/*
 * Records the four-slice percentage plan per starting competence in orcamento_percentual and
 * compares it with what was realized in a month. Salvar validates a plan and upserts one row per
 * slice. EmVigor and PlanoVigente pick the latest vigência not after a competence. Comparar sums
 * the month's lancamento_por_parte rows by effective nature, adds the month's aportes to
 * investimento, and builds one FatiaDoOrcamento per nature, planned as renda times the slice.
 * Static helpers match slices to the preset profiles and name the plan, and Salvar and Comparar
 * both run through the TimedExecutor under fixed labels.
 */
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;

/// <summary>
/// O PLANO POR PERCENTUAL — as quatro fatias da renda (essencial, lazer, compromisso e investimento), gravadas por
/// vigência, e a comparação do que cada fatia orçava com o que foi realizado na competência.
/// </summary>
public sealed class OrcamentoPercentualService
{
    /// <summary>
    /// Inv writes the stored percentages in a fixed format, and Br formats the validation messages
    /// with a comma as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Br = new("pt-BR");

    private readonly SqliteConnection _conn;
    /// <summary>
    /// When no executor is passed, the constructor uses new TimedExecutor(null).
    /// </summary>
    private readonly TimedExecutor _timing;

    /// <summary>Um molde. `Percentuais` é percentual de VERDADE, 0..1.</summary>
    public static readonly IReadOnlyList<PerfilDoOrcamento> Perfis = new PerfilDoOrcamento[]
    {
        new("50/30/20", "Elizabeth Warren e Amelia Warren Tyagi, «All Your Worth» (2005)",
            "A convenção original tem três fatias e trata a parcela dentro do «essencial». Aqui o compromisso entra em "
            + "zero: se você tem parcela, tire os pontos de onde você decidir — o BRABELIX não chuta quanto da sua renda "
            + "está comprometida.",
            new Dictionary<string, decimal>
            {
                ["essencial"] = 0.50m, ["lazer"] = 0.30m, ["compromisso"] = 0.00m, ["investimento"] = 0.20m,
            }),
        new("65/20/15", "regra de bolso difundida por educadores financeiros brasileiros, sem estudo publicado que a fixe: "
                        + "é por isso que ela entra como sugestão e não como padrão",
            "Mesma ressalva: três fatias na origem, e o compromisso entra em zero aqui.",
            new Dictionary<string, decimal>
            {
                ["essencial"] = 0.65m, ["lazer"] = 0.20m, ["compromisso"] = 0.00m, ["investimento"] = 0.15m,
            }),
        new("Com parcela (adaptação da casa)",
            "Não é convenção publicada — é uma repartição da casa, oferecida porque as duas de cima não têm a fatia de "
            + "compromisso",
            "Ponto de partida para quem tem financiamento: não é recomendação, e nada aqui diz que 15% em parcela seja "
            + "saudável ou insuficiente.",
            new Dictionary<string, decimal>
            {
                ["essencial"] = 0.50m, ["lazer"] = 0.15m, ["compromisso"] = 0.15m, ["investimento"] = 0.20m,
            }),
    };

    public OrcamentoPercentualService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        // Runs on every construction, before the connection is stored, so it precedes any query
        // this instance makes.
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor(null);
    }

    /// <summary>Soma do plano, sem arredondar nada.</summary>
    public static decimal Soma(IEnumerable<decimal> fatias) => fatias.Sum();

    /// <summary>O molde das fatias, se elas tiverem um. A fatia ausente conta como zero.</summary>
    public static PerfilDoOrcamento? PerfilDasFatias(IReadOnlyDictionary<string, decimal> fatias)
    {
        // A preset matches only when all four values are exactly equal, and a missing key counts
        // as zero, so {essencial 0.5, lazer 0.3, investimento 0.2} matches 50/30/20. When several
        // match, the first in list order wins.
        string[] naturezas = ["essencial", "lazer", "compromisso", "investimento"];
        return Perfis.FirstOrDefault(p => naturezas.All(
            n => ValorOuZero(p.Percentuais, n) == ValorOuZero(fatias, n)));
    }

    /// <summary>Como se chama a proposta: o molde reconhecido, ou a referência de onde o plano nasceu.</summary>
    public static string? NomeDoPlano(string? perfilDeOrigem, IReadOnlyDictionary<string, decimal> fatias)
    {
        var molde = PerfilDasFatias(fatias);
        // A recognized preset takes precedence over the recorded origin, even when that origin
        // names something else.
        if (molde != null)
        {
            return "perfil " + molde.Nome;
        }

        // With no matching preset and a blank origin, the plan has no name.
        if (string.IsNullOrWhiteSpace(perfilDeOrigem))
        {
            return null;
        }

        var origem = perfilDeOrigem.Trim();
        // An origin starting with a digit, such as "65/20/15", reads "a partir do 65/20/15". Any
        // other origin is wrapped in guillemets after "de".
        return origem.Length > 0 && char.IsDigit(origem[0])
            ? "plano próprio (a partir do " + origem + ")"
            : "plano próprio (a partir de «" + origem + "»)";
    }

    /// <summary>
    /// Grava as quatro fatias de um plano a partir de uma vigência (competência AAAA-MM). As fatias têm de ser as
    /// quatro, não negativas, com no máximo quatro casas na fração, e somar exatamente 100%.
    /// </summary>
public void Salvar(IReadOnlyDictionary<string, decimal> plano, string vigenciaInicio, string? perfil, string criadoEm)
    {
        _timing.Run("Orcamento.Salvar", () =>
        {
            // The vigência is checked before any slice, so a bad date is reported first, and
            // nothing is written unless every check passes.
            if (!DataCalendario.EhCompetencia(vigenciaInicio))
            {
                throw new ArgumentException("A vigência do plano é uma competência AAAA-MM — «" + vigenciaInicio
                                            + "» não é.", nameof(vigenciaInicio));
            }

            // Each entry must be a known slice, must not be negative, and may have at most four
            // decimal places in its 0..1 fraction.
            foreach (var (natureza, pct) in plano)
            {
                if (!NaturezaDoOrcamento.EhFatia(natureza))
                {
                    throw new ArgumentException("«" + natureza + "» não é fatia do orçamento. As quatro são: "
                                                + "essencial, lazer, compromisso e investimento — imposto e "
                                                + "dinheiro trocando de bolso não se orçam.", nameof(plano));
                }

                if (pct < 0m)
                {
                    throw new ArgumentException(NaturezaDoOrcamento.Rotulo(natureza)
                        + ": percentual negativo não existe.", nameof(plano));
                }

                // Four places in the fraction are two in the percentage shown, so 0.6525 (65,25%)
                // passes, while 0.65251 rounds to 0.6525, differs from itself and is rejected.
                if (Math.Round(pct, 4, MidpointRounding.AwayFromZero) != pct)
                {
                    throw new ArgumentException(NaturezaDoOrcamento.Rotulo(natureza)
                        + ": o percentual do plano tem no máximo DUAS casas decimais (ex.: 65,25) — é a "
                        + "precisão que a tela mostra, e guardar mais do que se exibe faria a soma recusar por "
                        + "um dígito invisível.", nameof(plano));
                }
            }

            // Missing slices are checked after the per-entry loop, so a misspelled key fails there
            // as "not a slice" before it can be reported as missing.
            var faltando = NaturezaDoOrcamento.Todos.Where(n => !plano.ContainsKey(n)).ToList();
            if (faltando.Count > 0)
            {
                throw new ArgumentException("O plano tem de dizer as QUATRO fatias — faltou: "
                    + string.Join(", ", faltando.Select(NaturezaDoOrcamento.Rotulo))
                    + ". Zero é uma resposta legítima; ausência não é.", nameof(plano));
            }

            // The sum is compared to exactly 1 with no tolerance. For example, 0.50 + 0.30 + 0.15
            // reports 95,00% and "faltam 5,00 pontos".
            var soma = plano.Values.Sum();
            if (soma != 1m)
            {
                var diferenca = Math.Round((soma - 1m) * 100m, 2, MidpointRounding.AwayFromZero);
                throw new ArgumentException("A soma das quatro fatias é " + (soma * 100m).ToString("N2", Br)
                    + "% e tem de ser " + "100,00% — "
                    + (diferenca > 0m ? "sobram " + diferenca.ToString("N2", Br) + " pontos"
                                       : "faltam " + (-diferenca).ToString("N2", Br) + " pontos")
                    + ". Um plano que não fecha deixa parte da sua renda sem destino declarado.", nameof(plano));
            }

            // A escrita do percentual é InvariantCulture.
            // UPSERT: regravar o mesmo plano na mesma data é correção, não erro.
            foreach (var (natureza, pct) in plano)
            {
                // There is one upsert per slice, keyed on (natureza, vigencia_inicio), so saving
                // again on the same vigência overwrites percentual, perfil and criado_em. The
                // value goes in as an invariant string such as "0.65".
                _conn.Execute(
                    "INSERT INTO orcamento_percentual (natureza, percentual, vigencia_inicio, perfil, criado_em) "
                    + "VALUES (@natureza, @pct, @vig, @perfil, @criadoEm) "
                    + "ON CONFLICT (natureza, vigencia_inicio) DO UPDATE SET percentual = excluded.percentual, "
                    + "perfil = excluded.perfil, criado_em = excluded.criado_em",
                    new { natureza, pct = pct.ToString(Inv), vig = vigenciaInicio, perfil, criadoEm });
            }
        });
    }

    /// <summary>
    /// O plano em vigor para uma competência, COM a referência gravada — ou `null` quando não houver.
    /// Vale a maior vigência `<=` a competência.
    /// </summary>
    public PlanoEmVigor? EmVigor(string competencia)
    {
        // An invalid competence returns null here, while Comparar throws on it.
        if (!DataCalendario.EhCompetencia(competencia)) return null;
        // This relies on AAAA-MM strings sorting in calendar order. When no vigência is at or
        // before the competence, MAX yields NULL and the method returns null.
        var vigencia = _conn.QueryFirstOrDefault<string?>(
            "SELECT MAX(vigencia_inicio) FROM orcamento_percentual WHERE vigencia_inicio <= @competencia",
            new { competencia });
        if (vigencia == null) return null;
        var linhas = _conn.Query<(string Natureza, decimal Percentual, string? Perfil)>(
            "SELECT natureza AS Natureza, percentual AS Percentual, perfil AS Perfil FROM orcamento_percentual "
            + "WHERE vigencia_inicio = @vig", new { vig = vigencia }).ToList();
        if (linhas.Count == 0) return null;
        // The plan's reference comes from the first row with a non-blank perfil, and the slices
        // are keyed by natureza.
        return new PlanoEmVigor(vigencia, linhas.Select(l => l.Perfil).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)),
                                 linhas.ToDictionary(l => l.Natureza, l => l.Percentual));
    }

    /// <summary>Só as fatias do plano em vigor para uma competência — ou `null` quando não houver.</summary>
    public IReadOnlyDictionary<string, decimal>? PlanoVigente(string competencia)
    {
        // This is the same lookup as EmVigor without the perfil column, and it is the one Comparar
        // uses for the planned side.
        if (!DataCalendario.EhCompetencia(competencia)) return null;
        // **Maior vigência `<=` a competência.**
        var vigencia = _conn.QueryFirstOrDefault<string?>(
            "SELECT MAX(vigencia_inicio) FROM orcamento_percentual WHERE vigencia_inicio <= @competencia",
            new { competencia });
        if (vigencia == null)
        {
            return null;
        }

        var linhas = _conn.Query<(string Natureza, decimal Percentual)>(
            "SELECT natureza AS Natureza, percentual AS Percentual FROM orcamento_percentual "
            + "WHERE vigencia_inicio = @vig", new { vig = vigencia }).ToList();

        return linhas.Count == 0 ? null : linhas.ToDictionary(l => l.Natureza, l => l.Percentual);
    }
    /// <summary>
    /// Predicado SQL que exclui o aporte gêmeo de meta: o lançamento de categoria V2-11-05 que tem um aporte sem
    /// lançamento ligado, de valor inverso e data a até 5 dias. <paramref name="l"/> é o alias da tabela
    /// `lancamento_por_parte`.
    /// </summary>
    public static string SqlSemAporteGemeo(string l)
        => "NOT (COALESCE((SELECT k.codigo FROM categoria k WHERE k.id = " + l + ".categoria_id), '') = 'V2-11-05' "
           + "AND EXISTS (SELECT 1 FROM evento_aplicacao eg "
           + "WHERE eg.tipo = 'aporte' AND eg.lancamento_id IS NULL "
           + "AND CAST(eg.valor AS REAL) = -CAST(" + l + ".valor AS REAL)"
           + AporteDaEmpresa.ForaDoEvento("eg") + " AND abs(julianday(eg.data) - julianday(" + l
           + ".data)) <= 5))";

    /// <summary>
    /// Compara o plano em vigor com o realizado da competência, fatia a fatia; <paramref name="ateIso"/> corta o
    /// realizado numa data.
    /// </summary>
    public ComparacaoDoOrcamento Comparar(string competencia, string? ateIso = null)
        => _timing.Run("Orcamento.Comparar", () =>
        {
            // The competence is validated before any query, so a malformed value never reaches the
            // substr comparison.
            if (!DataCalendario.EhCompetencia(competencia))
            {
                throw new ArgumentException("Competência inválida: «" + competencia + "» — o formato é AAAA-MM.",
                                            nameof(competencia));
            }

            // Receipts add to renda with their sign. Every other row is turned into an outflow and
            // lands in exactly one bucket: outside the basket, uncategorized, a category without a
            // slice, or a slice.
            var renda = 0m;
            var saidasForaDaCesta = 0m; var entradasForaDaCesta = 0m;
            var fora = 0m;
            var operacoes = 0m;
            var presentesGastosU = 0m;
            var presentesDinheiroU = 0m;
            var presentesGastosFora = 0m;
            var presentesDinheiroFora = 0m;
            var gasto = new Dictionary<string, decimal>();
            var contagemFora = 0;
            // contagem counts every row the query returns, receipts included. contagemFora and
            // contagemSU count only their own buckets.
            var contagem = 0;
            var contagemSU = 0;
            // Rows are filtered to the month by the data prefix, leaving out pocket-to-pocket
            // transfers, category V2-11-05-08, lancamentos referenced by any evento_aplicacao, and
            // twin aportes. With ateIso, rows after the cutoff still come in if their id is in the
            // IdsEmJson list; without it, that list is "[]" and @ate is unused.
            foreach (var (valor, natureza, orc, categoriaId) in _conn.Query<(decimal, string, string?, long?)>(
                         "SELECT l.valor AS Valor, " + EntreFamiliaEEmpresa.SqlNaturezaEfetiva("l", "c") + " AS Natureza, c.natureza_orcamento AS Orc, l.categoria_id AS CategoriaId "
                         + "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id "
                         + "WHERE substr(l.data,1,7) = @competencia AND " + EntreFamiliaEEmpresa.SqlNaoEhTrocaDeBolso("l", "c") + " AND COALESCE(c.codigo,'') <> 'V2-11-05-08' "
                         + "AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id) "
                         // Aporte gêmeo de meta não conta: o realizado fica só com a perna real.
                         + "AND " + SqlSemAporteGemeo("l") + " AND "
                         + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id")
                         + (ateIso == null ? ""
                            : " AND (l.data <= @ate OR l.id IN (SELECT value FROM json_each(@folga)))"),
                         new
                         {
                             competencia,
                             ate = ateIso,
                             folga = ateIso == null ? "[]" : RealizadoDaInstituicao.IdsEmJson(_conn, ateIso),
                         }))
            {
                contagem++;
                // Lancamento values are negative for money out, so negating them makes spending
                // positive: a valor of -120 becomes a saida of 120.
                if (natureza == "receita") { renda += valor; continue; }
                var saida = -valor;
                // The order of these tests decides the bucket. A nao_consumo row whose category is
                // marked investimento is not caught here and falls through to the slice branch.
                if (orc == "fora_da_cesta" || (natureza == "nao_consumo" && orc != "investimento"))
                {
                    // A positive saida is money out. Money coming in is added as a positive amount
                    // to the separate entradas total.
                    if (saida >= 0m) { saidasForaDaCesta += saida; } else { entradasForaDaCesta += -saida; }
                }
                else if (!categoriaId.HasValue)
                {
                    // Sem categoria não casa com fatia alguma.
                    operacoes += saida; contagemSU++;
                    // The uncategorized net goes to operacoes, while gross outflows and inflows
                    // are also kept apart.
                    if (saida >= 0m) { presentesGastosU += saida; } else { presentesDinheiroU += -saida; }
                }
                else if (orc == null || !NaturezaDoOrcamento.EhFatia(orc)) { fora += saida; contagemFora++;
                    // This bucket holds a category that has no natureza_orcamento or whose value
                    // is not one of the four slices.
                    if (saida >= 0m) { presentesGastosFora += saida; } else { presentesDinheiroFora += -saida; }
                }
                else
                {
                    // Slice totals are net, so a refund in the same category lowers what the slice
                    // realized.
                    gasto[orc] = gasto.GetValueOrDefault(orc) + saida;
                }
            }

            // O aporte da competência alimenta a fatia de investimento; aporte da empresa não entra.
            var aporteDoMes = _conn.Query<decimal>(
                "SELECT valor FROM evento_aplicacao WHERE tipo = 'aporte' AND substr(data,1,7) = @competencia"
                + AporteDaEmpresa.ForaDoEvento("evento_aplicacao")
                + (ateIso == null ? "" : " AND data <= @ate"),
                new { competencia, ate = ateIso }).Sum();
            // Aporte values are added with their stored sign, unlike the negated lancamentos
            // above, and the same ateIso cutoff applies. Lancamentos tied to an evento_aplicacao
            // were left out of the loop, so those movements come in through this sum.
            if (aporteDoMes != 0m)
            {
                gasto["investimento"] = gasto.GetValueOrDefault("investimento") + aporteDoMes;
            }

            // Without a plan, every slice is planned at 0%, and the comparison is flagged as
            // having no plan.
            var plano = PlanoVigente(competencia);
            var fatias = NaturezaDoOrcamento.Todos.Select(n =>
            {
                var pct = plano?.GetValueOrDefault(n) ?? 0m;
                var realizado = Dinheiro(gasto.GetValueOrDefault(n));
                // With renda 5000 and 1250 realized, the share is 0.25, and a 0.5 slice plans
                // 2500. When renda is zero or negative, the share is 0 to avoid dividing by it.
                var percentual = renda > 0m ? Fracao(realizado / renda) : 0m;
                return new FatiaDoOrcamento(n, pct, Dinheiro(renda * pct), realizado, percentual);
            }).ToList();

            // Amounts are summed unrounded and rounded to cents only here, so rounding errors do
            // not add up row by row.
            return new ComparacaoDoOrcamento(competencia, Dinheiro(renda), fatias,
                Dinheiro(saidasForaDaCesta), Dinheiro(entradasForaDaCesta), Dinheiro(fora), contagemFora,
                plano != null, contagem, Dinheiro(operacoes), contagemSU,
                Dinheiro(presentesGastosU), Dinheiro(presentesDinheiroU), Dinheiro(presentesGastosFora),
                Dinheiro(presentesDinheiroFora));
        });

    /// <summary>
    /// AwayFromZero turns 0.125 into 0.13 instead of the banker's 0.12.
    /// </summary>
    private static decimal Dinheiro(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// This keeps four places in a 0..1 fraction, which is two decimal places in the percentage.
    /// </summary>
    private static decimal Fracao(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A missing key becomes zero, which is what lets PerfilDasFatias treat an absent slice as 0%.
    /// </summary>
    internal static decimal ValorOuZero(IReadOnlyDictionary<string, decimal> d, string n) => d.TryGetValue(n, out var v) ? v : 0m;
}
