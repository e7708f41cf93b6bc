/*
 * Computes and stores the cost components of an asset (bem) in SQLite through Dapper, with every
 * public operation wrapped in Timing.Run under a "BemComponente.<name>" label. Inserir records a
 * component, and the query methods read components up to an ISO cutoff date. Two filters recur: a
 * component marked in bem_componente_substituido is left out, and a component tied to a financing
 * contract counts only if that contract has a paid installment dated on the component's date.
 * CustoNaFichaDeBens picks the rule for financed assets from the contracts' garantia_proprio_bem
 * flag. CustoDeclaravel and RegraDoCusto build on its result.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

public sealed class BemComponenteRepository : RepositorioBase
{
    /// <summary>
    /// Aliases the snake_case columns to the BemComponente property names, so Dapper can map rows
    /// without extra configuration.
    /// </summary>
    private const string Cols =
        "id AS Id, bem_id AS BemId, tipo AS Tipo, data AS Data, valor AS Valor, " +
        "contrato_id AS ContratoId, origem_id AS OrigemId, criado_em AS CriadoEm";

    public BemComponenteRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// The INSERT and the SELECT run as one batch, so ExecuteScalar returns the new row id. The
    /// returned copy carries that id and the same timestamp that was written to criado_em.
    /// </summary>
    public BemComponente Inserir(BemComponente c) =>
        Timing.Run(nameof(BemComponente) + "." + nameof(Inserir), () =>
        {
            var agora = Agora();
            var id = Conn.ExecuteScalar<long>("""
                INSERT INTO bem_componente(bem_id,tipo,data,valor,contrato_id,origem_id,criado_em)
                VALUES(@BemId,@Tipo,@Data,@Valor,@ContratoId,@OrigemId,@Agora);
                SELECT last_insert_rowid();
                """, new { c.BemId, c.Tipo, c.Data, c.Valor, c.ContratoId, c.OrigemId, Agora = agora });
            return c with { Id = id, CriadoEm = agora };
        });

    /// <summary>
    /// Dates are compared as text, so the cutoff and the stored dates must share an ISO format to
    /// compare chronologically. Ties on the same date fall back to insertion order by id.
    /// </summary>
    public IReadOnlyList<BemComponente> Listar(long bemId, string corteIso) =>
        Timing.Run(nameof(BemComponente) + "." + nameof(Listar), () =>
            Conn.Query<BemComponente>(
                $"SELECT {Cols} FROM bem_componente WHERE bem_id=@bemId AND data<=@corteIso ORDER BY data, id",
                new { bemId, corteIso }).ToList());

    /// <summary>
    /// Sums only the components whose Tipo TiposComponenteCusto.Conta accepts under the given
    /// policy. The SQL filter already drops substituted components and contract components that
    /// have no paid installment on their own date.
    /// </summary>
    public decimal CustoAcumulado(long bemId, string corteIso,
        PoliticaCusto politica = PoliticaCusto.TotalPago) =>
        Timing.Run(nameof(BemComponente) + "." + nameof(CustoAcumulado), () =>
        {
            var lista = Conn.Query<BemComponente>(
                $"""
                SELECT {Cols} FROM bem_componente c
                WHERE c.bem_id=@bemId AND c.data<=@corteIso
                AND NOT EXISTS (SELECT 1 FROM bem_componente_substituido s WHERE s.componente_id = c.id)
                AND (c.contrato_id IS NULL OR EXISTS(SELECT 1 FROM parcela p
                     WHERE p.contrato_id = c.contrato_id AND p.pago = 1
                     AND p.data_pagamento = c.data))
                """, new { bemId, corteIso });
            decimal total = 0m;
            foreach (var c in lista)
                if (TiposComponenteCusto.Conta(c.Tipo, politica)) total += c.Valor;
            return total;
        });

    public (decimal Total, RegraDoFinanciado? Regra) CustoNaFichaDeBens(long bemId, string corteIso,
        PoliticaCusto politica = PoliticaCusto.TotalPago) =>
        Timing.Run(nameof(BemComponente) + "." + nameof(CustoNaFichaDeBens), () =>
        {
            // Only contracts that started on or before the cutoff count here. With none, the
            // result matches CustoAcumulado and carries no rule.
            var contratos = Conn.Query<(long Id, long Gar, string ValorFinanciado)>(
                """
                SELECT id, garantia_proprio_bem, valor_financiado FROM contrato_financiamento
                WHERE bem_id=@bemId AND data_inicio <= @corteIso
                """,
                new { bemId, corteIso }).ToList();
            if (contratos.Count == 0)
                return (CustoAcumulado(bemId, corteIso, politica), (RegraDoFinanciado?)null);

            // Any garantia_proprio_bem value other than 1 counts as no guarantee. At least one
            // contract has the flag set exactly when the set is smaller than the contract list.
            var semGarantia = contratos.Where(c => c.Gar != 1).Select(c => c.Id).ToHashSet();
            var algumComGarantia = contratos.Count > semGarantia.Count;
            var lista = Conn.Query<BemComponente>(
                $"""
                SELECT {Cols} FROM bem_componente c
                WHERE c.bem_id=@bemId AND c.data<=@corteIso
                AND NOT EXISTS (SELECT 1 FROM bem_componente_substituido s WHERE s.componente_id = c.id)
                AND (c.contrato_id IS NULL OR EXISTS(SELECT 1 FROM parcela p
                     WHERE p.contrato_id = c.contrato_id AND p.pago = 1
                     AND p.data_pagamento = c.data))
                """,
                new { bemId, corteIso }).ToList();
            var listaCusto = lista.Where(c => TiposComponenteCusto.Conta(c.Tipo, politica)).ToList();
            // Keeps components with no contract, and components whose contract is not among the
            // contracts listed without guarantee.
            var semGar = listaCusto.Where(c => !c.ContratoId.HasValue || !semGarantia.Contains(c.ContratoId.Value)).ToList();

            if (algumComGarantia)
            {
                // Origins imported with tipo 'dirpf' mark a cost taken from the declaration. The
                // rule then depends on where the uncontracted acquisition cost came from.
                var daDeclaracao = Conn.Query<long>(
                    "SELECT id FROM origem_import WHERE tipo='dirpf'").ToHashSet();
                var autoritativo = semGar.Where(c => c.Tipo == "custo_aquisicao"
                                                     && !c.ContratoId.HasValue).ToList();
                // Example: one uncontracted custo_aquisicao whose OrigemId is a 'dirpf' import
                // gives ComGarantiaCustoDaDeclaracao. If no such component exists, the rule is
                // ComGarantia.
                var regra = autoritativo.Count == 0 ? RegraDoFinanciado.ComGarantia
                    : autoritativo.Any(c => c.OrigemId.HasValue && daDeclaracao.Contains(c.OrigemId.Value))
                        ? RegraDoFinanciado.ComGarantiaCustoDaDeclaracao
                        : RegraDoFinanciado.ComGarantiaCustoInformado;
                return (semGar.Sum(c => c.Valor), regra);
            }

            // For the no-guarantee case, substituted components without a contract still count
            // toward the total, unlike in the main list.
            var baixado = Conn.Query<BemComponente>(
                    $"""
                    SELECT {Cols} FROM bem_componente c
                    WHERE c.bem_id=@bemId AND c.data<=@corteIso
                    AND c.contrato_id IS NULL
                    AND EXISTS (SELECT 1 FROM bem_componente_substituido s WHERE s.componente_id = c.id)
                    """,
                    new { bemId, corteIso })
                .Where(c => TiposComponenteCusto.Conta(c.Tipo, politica)).Sum(c => c.Valor);
            var total = semGar.Sum(c => c.Valor) + baixado;
            // The asset has its own cost when a substituted amount is positive or an uncontracted
            // acquisition cost exists. Only without either is the financed amount added.
            bool semCustoProprio = !(baixado > 0 || semGar.Any(c => c.Tipo == "custo_aquisicao" && !c.ContratoId.HasValue));
            // Example: one contract with valor_financiado "80000.00" and installment 0 of
            // "20000.00", and no other components, gives 0 + 80000 + 20000 = 100000. Both values
            // are stored as text and parsed with the invariant culture.
            if (semCustoProprio)
                foreach (var ic in contratos)
                    total += decimal.Parse(ic.ValorFinanciado, System.Globalization.CultureInfo.InvariantCulture)
                        + Conn.Query<string>("SELECT valor FROM parcela WHERE contrato_id=@id AND numero=0",
                              new { id = ic.Id })
                              .Sum(v => decimal.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
            return (total, RegraDoFinanciado.SemGarantia);
        });

    public (decimal Total, RegraDoFinanciado? Regra) CustoNoGanhoDeCapital(long bemId, string dataDaVendaIso,
        PoliticaCusto politica = PoliticaCusto.TotalPago) =>
        CustoDeclaravel(bemId, dataDaVendaIso, politica);

    /// <summary>
    /// A null rule (no contracts) and every guarantee rule both return CustoAcumulado. Only
    /// SemGarantia keeps the total with the added financing.
    /// </summary>
    public (decimal Total, RegraDoFinanciado? Regra) CustoDeclaravel(long bemId, string corteIso,
        PoliticaCusto politica = PoliticaCusto.TotalPago) =>
        Timing.Run(nameof(BemComponente) + "." + nameof(CustoDeclaravel), () =>
        {
            var ficha = CustoNaFichaDeBens(bemId, corteIso, politica);
            return (ficha.Regra != RegraDoFinanciado.SemGarantia
                    ? CustoAcumulado(bemId, corteIso, politica)
                    : ficha.Total, ficha.Regra);
        });

    /// <summary>
    /// For guarantee rules the result carries an empty contract set and no amounts. For
    /// SemGarantia, the financing part is the ficha total minus the uncontracted components that
    /// count under the policy.
    /// </summary>
    public RegraDoCustoDoBem RegraDoCusto(long bemId, string corteIso,
        PoliticaCusto politica = PoliticaCusto.TotalPago) =>
        Timing.Run(nameof(BemComponente) + "." + nameof(RegraDoCusto), () =>
        {
            var ficha = CustoNaFichaDeBens(bemId, corteIso, politica);
            if (ficha.Regra != RegraDoFinanciado.SemGarantia)
                return new RegraDoCustoDoBem(ficha.Regra, new HashSet<long>(), null, null);

            var contratos = Conn.Query<(long Id, string Inicio)>(
                """
                SELECT id, data_inicio FROM contrato_financiamento
                WHERE bem_id=@bemId AND data_inicio <= @corteIso
                """,
                new { bemId, corteIso }).ToList();
            // This sum has no substitution filter, so substituted uncontracted components are
            // subtracted as well. Example: a total of 100000 with no uncontracted components
            // leaves 100000 as the financed part.
            var alheio = Conn.Query<BemComponente>(
                $"""
                SELECT {Cols} FROM bem_componente WHERE bem_id=@bemId AND data<=@corteIso AND contrato_id IS NULL
                """,
                new { bemId, corteIso })
                .Where(c => TiposComponenteCusto.Conta(c.Tipo, politica)).Sum(c => c.Valor);
            var soFinanciamento = ficha.Total - alheio;
            // A difference of zero or less becomes null. The earliest start is the smallest
            // data_inicio by string order, and it is null only if the contract list is empty.
            return new RegraDoCustoDoBem(ficha.Regra, contratos.Select(c => c.Id).ToHashSet(),
                soFinanciamento > 0 ? soFinanciamento : null,
                contratos.Select(c => c.Inicio).DefaultIfEmpty().Min());
        });

    /// <summary>
    /// Applies no date cutoff and returns the ids of all substituted components of the asset.
    /// </summary>
    public HashSet<long> Substituidos(long bemId) =>
        Timing.Run(nameof(BemComponente) + "." + nameof(Substituidos), () =>
            Conn.Query<long>("""
                SELECT s.componente_id FROM bem_componente_substituido s
                JOIN bem_componente c ON c.id = s.componente_id WHERE c.bem_id=@bemId
                """, new { bemId }).ToHashSet());

    /// <summary>
    /// Applies no date cutoff and no policy filter, and adds the non-substituted uncontracted
    /// custo_aquisicao components. The timing label is "BemComponente.CustoInformado", not the
    /// method name.
    /// </summary>
    public decimal CustoInformadoSemContrato(long bemId) =>
        Timing.Run(nameof(BemComponente) + ".CustoInformado", () =>
        {
            var valores = Conn.Query<BemComponente>(
                $"""
                SELECT {Cols} FROM bem_componente c
                WHERE c.bem_id=@bemId AND c.contrato_id IS NULL AND c.tipo=@tipo
                AND NOT EXISTS (SELECT 1 FROM bem_componente_substituido s WHERE s.componente_id = c.id)
                """,
                new { bemId, tipo = "custo_aquisicao" });
            return valores.Sum(c => c.Valor);
        });

    /// <summary>
    /// Returns the contract-linked components that the paid-installment condition in the cost
    /// queries would drop, with no date cutoff. The timing label is "BemComponente.Orfaos".
    /// </summary>
    public HashSet<long> ComponentesSemParcelaPaga(long bemId) =>
        Timing.Run(nameof(BemComponente) + ".Orfaos", () =>
            Conn.Query<long>(
                """
                SELECT c.id FROM bem_componente c WHERE c.bem_id=@bemId
                AND c.contrato_id IS NOT NULL AND NOT EXISTS(SELECT 1 FROM parcela p
                   WHERE p.contrato_id = c.contrato_id AND p.pago = 1 AND p.data_pagamento = c.data)
                """,
                new { bemId }).ToHashSet());

    /// <summary>
    /// Regra que o custo do bem financiado seguiu, conforme a garantia dos contratos
    /// e a origem do custo de aquisição sem contrato.
    /// </summary>
    public enum RegraDoFinanciado
    {
        /// <summary>Algum contrato com garantia e nenhum custo de aquisição sem contrato.</summary>
        ComGarantia,

        /// <summary>Todos os contratos sem garantia.</summary>
        SemGarantia,

        /// <summary>Algum contrato com garantia e custo de aquisição importado da declaração.</summary>
        ComGarantiaCustoDaDeclaracao,

        /// <summary>Algum contrato com garantia e custo de aquisição de outra origem.</summary>
        ComGarantiaCustoInformado,
    }
}
