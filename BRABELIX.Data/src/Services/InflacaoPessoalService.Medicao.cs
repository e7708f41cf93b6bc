using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services
{
    /// <summary>
    /// O primeiro número honesto da inflação pessoal do BRABELIX: <b>o IPCA
    /// da minha cesta de consumo</b>.
    ///
    /// Pega o que a pessoa realmente comprou no período — por grupo de
    /// consumo (<see cref="GrupoDoIpca"/>) — e aplica o IPCA oficial
    /// acumulado de cada grupo: <c>Taxa = Σ peso_grupo × IPCA_acumulado_grupo</c>.
    /// O número que sai é a variação de preços daquilo que ela comprou.
    /// </summary>
    public sealed class InflacaoPessoalService
    {
        /// <summary>Mínimo de meses de gasto para a cesta dizer algo — a
        /// régua cravada pelo estudo de taxa (RP-1).</summary>
        public const int MinimoDeMeses = 12;

        /// <summary>
        /// Piso da <b>cesta provisória</b>: a partir de 2 meses de gasto a
        /// cesta é medida, com a base marcada como provisória. Abaixo disso
        /// não há medida (<see cref="FirmezaDaCesta.SemMedida"/>).
        /// </summary>
        public const int MinimoDeMesesProvisorio = 2;

        private readonly SqliteConnection _conn;
        private readonly TimedExecutor _timing;
        private readonly SerieIpcaGrupoRepository _serie;

        /// <summary>
        /// O quanto a cesta confia na própria janela de consumo — derivado
        /// do tamanho do histórico.
        /// </summary>
        public static FirmezaDaCesta Firmeza(int mesesDeHistorico) =>
            mesesDeHistorico < 2 ? FirmezaDaCesta.SemMedida
            : mesesDeHistorico < 3 ? FirmezaDaCesta.Provisoria
            : mesesDeHistorico < 6 ? FirmezaDaCesta.Razoavel
            : mesesDeHistorico < MinimoDeMeses ? FirmezaDaCesta.Boa
            : FirmezaDaCesta.Firme;

        public InflacaoPessoalService(SqliteConnection conn, TimedExecutor? timing = null)
        {
            DataMapping.Ensure();
            _conn = conn;
            // With no executor given, a default one is built, so _timing is never null.
            _timing = timing ?? new TimedExecutor(null);
            _serie = new SerieIpcaGrupoRepository(conn, _timing);
        }

        /// <summary>
        /// O consumo do período por grupo de consumo do IPCA — em
        /// <b>reais</b>, como valor de consumo atribuível a cada grupo
        /// (positivo), antes de dividir pelo total.
        /// </summary>
        public IReadOnlyDictionary<string, decimal> GastoPorGrupo(string deComp, string ateComp) =>
            _timing.Run("Inflacao.GastoPorGrupo", () =>
            {
                var gasto = new Dictionary<string, decimal>();
                foreach (var (_, valor, grupo) in Consumo(deComp, ateComp))
                    gasto[grupo] = gasto.GetValueOrDefault(grupo) + (-valor);
                return gasto;
            });

        /// <summary>
        /// Cada despesa <b>de consumo</b> da janela, já com o valor em real
        /// (lançamento estrangeiro volta pelo câmbio que ELA pagou) e já
        /// resolvida no grupo do IPCA — pela cadeia da categoria.
        /// </summary>
        private IEnumerable<(string Data, decimal Valor, string Grupo)> Consumo(string deComp, string ateComp)
        {
            var pais = Pais();

            string? GrupoDaCesta(long id)
            {
                var resolvido = GrupoResolvido(pais, id);
                // A category marked fora_da_cesta is treated the same as one with no group: it
                // never reaches the basket.
                return resolvido is null || resolvido == "fora_da_cesta" ? null : resolvido;
            }

            // Months are compared as text on the first seven characters. This orders correctly
            // only for dates stored in ISO year-month-day form.
            var linhas = _conn.Query<(string Data, decimal Valor, long CatId)>(
                "SELECT l.data AS Data, l.valor AS Valor, c.id AS CatId " +
                "FROM lancamento_por_parte l JOIN categoria c ON c.id = l.categoria_id " +
                "WHERE c.natureza = 'despesa' " +
                "AND substr(l.data,1,7) >= @deComp AND l.transferencia_id IS NULL " +
                "AND " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id") +
                " AND substr(l.data,1,7) <= @ateComp",
                new { deComp, ateComp });

            foreach (var (data, valor, catId) in linhas)
            {
                // Data inválida ou valor não negativo fica fora da cesta.
                if (!DataCalendario.EhValida(data) || valor >= 0) continue;
                var grupo = GrupoDaCesta(catId);
                if (grupo is not null && GrupoDoIpca.Todos.Contains(grupo))
                    yield return (data, valor, grupo);
            }
        }

        private Dictionary<long, (long? Pai, string? Grupo)> Pais()
        {
            var sql = "SELECT id AS Id, pai_id AS PaiId, grupo_ipca AS Grupo FROM categoria";
            return _conn.Query<(long Id, long? PaiId, string? Grupo)>(new CommandDefinition(sql))
                .ToDictionary(x => x.Id, x => (x.PaiId, x.Grupo));
        }

        private static string? GrupoResolvido(Dictionary<long, (long? Pai, string? Grupo)> pais, long id)
        {
            long? atual = id;
            // The group is looked up by walking up the category's parent chain, and the first
            // non-blank group wins. If the chain reaches a parent id that is not in the table, the
            // result is null.
            while (atual is not null && pais.TryGetValue(atual.Value, out var c))
            {
                if (!string.IsNullOrWhiteSpace(c.Grupo)) return c.Grupo;
                atual = c.Pai;
            }
            return null;
        }

        private DescarteDaCesta Descarte(string deComp, string ateComp)
        {
            var pais = Pais();
            int data = 0, semGrupo = 0, naoConsumo = 0;
            decimal vData = 0, vSemGrupo = 0, vNaoConsumo = 0;
            // Só contas em BRL de pessoa física entram no descarte.
            const string sql =
                "SELECT l.data AS Data, l.valor AS Valor, l.categoria_id AS CatId, c.natureza AS Natureza " +
                "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
                "WHERE l.transferencia_id IS NULL AND substr(l.data,1,7) >= @deComp AND substr(l.data,1,7) <= @ateComp " +
                "AND l.conta_id IN (SELECT k.id FROM conta k LEFT JOIN pessoa pk ON pk.id = k.pessoa_id " +
                "WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND COALESCE(pk.natureza,'fisica') <> 'juridica')";
            foreach (var (d, v, catId, natureza) in _conn.Query<(string Data, decimal Valor, long? CatId, string? Natureza)>(sql, new { deComp, ateComp }))
            {
                if (!DataCalendario.EhValida(d) || v >= 0) continue;
                // A missing category goes into the data bucket before natureza is checked, because
                // the LEFT JOIN leaves natureza null for these rows.
                if (catId is null) { data++; vData += -v; continue; }
                if (natureza == "nao_consumo") { naoConsumo++; vNaoConsumo += -v; continue; }
                // Only despesa rows can count as having no group. Any other natureza that is not
                // nao_consumo is not counted anywhere.
                if (natureza != "despesa") continue;
                var grupo = GrupoResolvido(pais, catId.Value);
                // Spending outside the basket is reported together with nao_consumo, not as
                // missing a group.
                if (grupo == "fora_da_cesta") { naoConsumo++; vNaoConsumo += -v; }
                else if (grupo is null || !GrupoDoIpca.Todos.Contains(grupo)) { semGrupo++; vSemGrupo += -v; }
            }
            return new DescarteDaCesta(data, vData, semGrupo, vSemGrupo, naoConsumo, vNaoConsumo);
        }

        /// <summary>
        /// Mede a janela com a <b>cesta real</b>, exigindo
        /// <see cref="MinimoDeMeses"/> meses de gasto. Devolve <i>sem dado</i>
        /// e <b>diz por quê</b> quando o histórico ainda não basta.
        /// </summary>
        public MedidasDaInflacao Medir(string deComp, string ateComp) =>
            _timing.Run("Inflacao.Medir", () => MedirACesta(deComp, ateComp, MinimoDeMeses) with
            {
                Descarte = Descarte(deComp, ateComp),
            });

        /// <summary>
        /// O mesmo cálculo com a <b>cesta provisória</b>: bastam
        /// <see cref="MinimoDeMesesProvisorio"/> meses de gasto.
        /// </summary>
        public MedidasDaInflacao MedirProvisoria(string deComp, string ateComp) =>
            _timing.Run("Inflacao.MedirProvisoria", () => MedirACesta(deComp, ateComp, MinimoDeMesesProvisorio) with
            {
                Descarte = Descarte(deComp, ateComp),
            });

        /// <summary>
        /// A variação do gasto entre o mês inicial e o final da janela.
        /// <b>Sem base não tem taxa</b>: <c>null</c> quando algum dos dois
        /// não é positivo.
        /// </summary>
        public static decimal? VariacaoDoGasto(decimal noInicial, decimal noFinal) =>
            noInicial > 0 && noFinal > 0
                ? decimal.Round(noFinal / noInicial - 1m, 6, MidpointRounding.AwayFromZero)
                : (decimal?)null;

        /// <param name="pisoDeMeses">Meses MÍNIMOS de gasto com
        /// classificação que a cesta precisa ter: 12 a REAL, 2 a provisória.</param>
        private MedidasDaInflacao MedirACesta(string deComp, string ateComp, int pisoDeMeses)
        {
            // The variation uses only the first and the last month of the window, not the whole
            // window. It is computed before the guards, so every early return still carries it.
            var meses = MesesComGasto(deComp, ateComp);
            var gastoNoFim = GastoPorGrupo(deComp, ateComp);
            var gastoInicial = GastoPorGrupo(deComp, deComp).Values.Sum();
            var gastoFinal = GastoPorGrupo(ateComp, ateComp).Values.Sum();
            var variacao = VariacaoDoGasto(gastoInicial, gastoFinal);

            // The missing count and the message are measured against MinimoDeMeses, not
            // pisoDeMeses. A provisional call with 1 month reports 11 missing.
            if (meses < pisoDeMeses)
                return new MedidasDaInflacao(null, variacao, gastoInicial, gastoFinal, System.Array.Empty<PesoDoGrupo>(), meses,
                    MinimoDeMeses - meses,
                    $"Faltam {(MinimoDeMeses - meses == 1 ? "1 mês" : $"{MinimoDeMeses - meses} meses")} de histórico: a cesta se mede em {MinimoDeMeses} meses fechados (um ciclo inteiro), porque despesa anual — IPVA, " +
                    "matrícula, IPTU — distorce janela curta. Enquanto isso, o IPCA cheio.",
                    null);

            var total = gastoNoFim.Values.Sum();
            if (total <= 0)
                return new MedidasDaInflacao(null, variacao, gastoInicial, gastoFinal, System.Array.Empty<PesoDoGrupo>(), meses, 0,
                    "Não há despesa de consumo classificada na janela — sem cesta não há inflação pessoal. Enquanto isso, o IPCA cheio.",
                    null);

            // When the series has several rows for the same month and group, only the first one is
            // kept.
            var variações = _serie.Entre(deComp, ateComp)
                .GroupBy(v => (v.Competencia, v.Grupo))
                .ToDictionary(g => g.Key, g => g.First());

            var meses_ = Grade(deComp, ateComp);
            var faltandoIpca = new List<string>();
            // Every month of the grid needs a value for every IPCA group, even groups the person
            // never bought. Both the compounding loop and the last-month official weight index
            // these entries directly.
            foreach (var m in meses_)
                foreach (var g in GrupoDoIpca.Todos)
                {
                    if (variações.ContainsKey((m, g))) continue;
                    faltandoIpca.Add(GrupoDoIpca.Rotulo(g) + " em " + m);
                }

            if (faltandoIpca.Count > 0)
            {
                // The message lists at most three gaps and adds an ellipsis when more exist. The
                // full count goes in MesesFaltando.
                var exemplo = string.Join(" · ", faltandoIpca.Take(3));
                return new MedidasDaInflacao(null, variacao, gastoInicial, gastoFinal, System.Array.Empty<PesoDoGrupo>(), meses,
                    faltandoIpca.Count,
                    $"A série oficial do IPCA por grupo tem {Plural.De(faltandoIpca.Count, "buraco", "buracos")} na janela " +
                    $"({exemplo}{(faltandoIpca.Count > 3 ? " …" : "")}). Sem eles não há o que multiplicar " +
                    "pelos seus pesos — e o BRABELIX não trata variação que falta como se fosse zero.",
                    null);
            }

            // Acumulado composto de cada grupo na janela: Π(1 + varMensal).
            var acumulado = new Dictionary<string, decimal>();
            foreach (var g in GrupoDoIpca.Todos)
            {
                // Monthly variations compound rather than add. For example, 0.01 then 0.02 gives
                // 1.01 × 1.02 = 1.0302, an accumulated 0.0302.
                decimal fator = 1m;
                foreach (var m in meses_)
                    fator *= 1m + variações[(m, g)].Variacao;
                acumulado[g] = fator - 1m;
            }

            // O peso OFICIAL de cada grupo, tal como está no último mês da
            // janela — o número que o IBGE publicou ali. Carregado junto
            // para que a tela mostre o peso que a pessoa comprou AO LADO do
            // peso oficial do mesmo grupo.
            var oficialNoFim = GrupoDoIpca.Todos.ToDictionary(
                g => g,
                g => variações[(meses_[^1], g)].PesoOficial);

            // Each weight is rounded to 6 places on its own, so the weights may not sum to exactly
            // 1. The list is ordered by weight, largest first.
            var pesos = gastoNoFim
                .Select(kv => new PesoDoGrupo(
                    kv.Key,
                    kv.Value,
                    decimal.Round(kv.Value / total, 6, MidpointRounding.AwayFromZero),
                    oficialNoFim.GetValueOrDefault(kv.Key),
                    acumulado.GetValueOrDefault(kv.Key)))
                .OrderByDescending(p => p.Peso)
                .ToList();

            // The rate is the sum of the per-group contributions, rounded once more to 6 places.
            var taxa = decimal.Round(pesos.Sum(p => p.Contribuicao), 6, MidpointRounding.AwayFromZero);
            // Descarte entra pelo with do chamador.
            return new MedidasDaInflacao(taxa, variacao, gastoInicial, gastoFinal, pesos, meses, Math.Max(0, MinimoDeMeses - meses),
                Motivo: null, null);
        }

        /// <summary>
        /// Quantos meses distintos têm despesa de consumo classificada na
        /// janela — a medida da base da cesta.
        /// </summary>
        public int MesesComGasto(string deComp, string ateComp)
        {
            return _timing.Run("Inflacao.MesesComGasto", () =>
            {
                var meses = new HashSet<string>();
                foreach (var (data, _, _) in Consumo(deComp, ateComp))
                    meses.Add(data[..7]);
                return meses.Count;
            });
        }

        /// <summary>
        /// O fator de inflação pessoal de um período: os <b>pesos da
        /// cesta-base</b> (medida entre <paramref name="cestaDe"/> e
        /// <paramref name="cestaAte"/>) aplicados ao IPCA acumulado de cada
        /// grupo no período — Σ peso_i × IPCA_acumulado_i do grupo.
        /// </summary>
        public (decimal? Fator, string? Motivo) FatorDoPeriodo(string deComp, string ateComp, string cestaDe, string cestaAte) =>
            _timing.Run("Inflacao.FatorDoPeriodo", () =>
            {
                // The basket must clear the full 12-month floor through Medir. A provisional
                // basket never feeds this factor.
                var cesta = Medir(cestaDe, cestaAte);
                if (!cesta.TemInflacaoPessoal)
                    return ((decimal?)null, cesta.Motivo);
                // This re-measure is used only for each group's accumulated IPCA over the period.
                // A basket group with no spending in the period gets zero from GetValueOrDefault
                // below, so it adds nothing to the factor.
                var pesos_ = Medir(deComp, ateComp);
                if (pesos_.Pesos.Count == 0 && pesos_.MesesFaltando > 0)
                    return ((decimal?)null, pesos_.Motivo);
                var porGrupo = pesos_.Pesos.ToDictionary(p => p.Grupo, p => p.AcumuladoDoGrupo);
                var fator = decimal.Round(
                    cesta.Pesos.Sum(p => p.Peso * porGrupo.GetValueOrDefault(p.Grupo)),
                    6, MidpointRounding.AwayFromZero);
                return ((decimal?)fator, (string?)null);
            });

        /// <summary>Quantos meses-vigência existem de um a outro (inclusive).</summary>
        public static int MesesEntre(string de, string ate) => Grade(de, ate).Count;

        private static List<string> Grade(string de, string ate)
        {
            var grade = new List<string>();
            // The ordinal string comparison relies on months in a fixed year-month text form.
            for (var m = de; string.CompareOrdinal(m, ate) <= 0; m = CorrecaoDoAlvoService.Proxima(m))
            {
                grade.Add(m);
                // The cap keeps the grid to at most 1201 entries even if the next month never
                // passes ate.
                if (grade.Count > 1200) break;
            }
            return grade;
        }
    }

    /// <summary>
    /// Uma fatia do extrato <b>Kakeibo</b>: o gasto de um grupo e quantos
    /// lançamentos o compõem.
    /// </summary>
    public sealed record FatiaKakeibo(string Grupo, decimal Valor, int Lancamentos)
    {
        public string Rotulo => GrupoKakeibo.Rotulo(Grupo);
        public string Pergunta => GrupoKakeibo.Pergunta(Grupo);
    }
}
