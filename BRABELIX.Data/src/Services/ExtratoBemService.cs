/*
 * Builds the cost statement of one asset: each component and each rent-base charge becomes a dated
 * line, flagged as counting toward cost or not, with a running cost total. ExtratoDoBem gathers
 * component sets from BemComponenteRepository and two direct queries, labels each component, and
 * adds the acquisition line when the cost rule has one. It then appends charges from
 * lancamento_por_parte, sorts by date and id, and accumulates the total. All the work runs inside
 * the shared TimedExecutor under one timing name.
 */
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed class ExtratoBemService
{
    private readonly SqliteConnection _conn;
    private readonly BemComponenteRepository _componentes;
    private readonly TimedExecutor _timing;

    public ExtratoBemService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        _conn = conn;
        _timing = timing ?? new TimedExecutor();
        _componentes = new BemComponenteRepository(conn, _timing);
    }

    /// <summary>
    /// The query drops charges dated after corteIso by text comparison. The same cutoff goes to the
    /// repository's listing and cost rule, and the default keeps every dated row.
    /// </summary>
    public IReadOnlyList<LinhaDoBem> ExtratoDoBem(
        long bemId, PoliticaCusto politica, string corteIso = "9999-12-31")
    {
        return _timing.Run("ExtratoBem.Extrato", () =>
        {
            // The bool element is true when the line adds to the running total, and it becomes
            // ContaNoCusto.
            var bruto = new List<(string data, long id, string tipo, string desc,
                                   decimal valor, bool naoConta, long? parcelaId,
                                   long? contaId)>();
            var semParcelaPaga = _componentes.ComponentesSemParcelaPaga(bemId);
            var substituidos = _componentes.Substituidos(bemId);
            // Maps each component id to its linked entry and account, and ToDictionary throws if
            // the join yields one component id twice.
            var banco = _conn.Query<(long componenteId, long lancId, long contId)>(
                "SELECT c.id, c.lancamento_id, l.conta_id FROM bem_componente c "
                + "JOIN lancamento l ON l.id = c.lancamento_id "
                + "WHERE c.bem_id=@bemId", new { bemId })
                .ToDictionary(x => x.componenteId, x => (x.lancId, x.contId));
            var bemDado = _conn.Query<long>(
                "SELECT componente_id FROM bem_troca WHERE bem_entrou_id=@bemId "
                + "AND componente_id IS NOT NULL", new { bemId })
                .ToHashSet();
            var regra = _componentes.RegraDoCusto(bemId, corteIso, politica);
            foreach (var c in _componentes.Listar(bemId, corteIso))
            {
                var foraDoCusto = regra.ForaDoCusto(c);
                var substituido = regra.SemGarantia && substituidos.Contains(c.Id);
                // Labels take precedence in order: contract price, bank payment, asset given in
                // trade, then the type label. The suffixes apply only to that last case, and the
                // missing-paid-installment warning wins over the no-collateral note.
                bruto.Add((c.Data, c.Id,
                    substituidos.Contains(c.Id) ? "Preço do contrato"
                    : banco.ContainsKey(c.Id) ? "Pagamento da compra"
                    : bemDado.Contains(c.Id) ? "Bem dado na troca" : RotuloDe(c.Tipo),
                    substituido
                        ? "preço do bem: o financiamento não tem o bem em garantia, e o custo é o valor de aquisição"
                        : substituidos.Contains(c.Id)
                            ? "preço do bem (informativo): o custo é o que o financiamento paga — entrada e parcelas"
                            : banco.ContainsKey(c.Id)
                                ? "pagamento do extrato ligado a este bem"
                                : bemDado.Contains(c.Id)
                                    ? "o valor do bem dado como parte do pagamento"
                                    : (c.Tipo == "parcela" ? "parcela paga do financiamento"
                                        : RotuloDe(c.Tipo))
                                        + (semParcelaPaga.Contains(c.Id)
                                            ? " ⚠\uFE0F sem parcela paga — não conta"
                                            : foraDoCusto
                                                ? " · financiamento sem o bem em garantia: não soma ao custo"
                                                : ""),
                    c.Valor,
                    !foraDoCusto && TiposComponenteCusto.Conta(c.Tipo, politica)
                        && !semParcelaPaga.Contains(c.Id)
                        && (!substituidos.Contains(c.Id) || substituido),
                    banco.TryGetValue(c.Id, out var entrada) ? entrada.lancId : null,
                    banco.TryGetValue(c.Id, out entrada) ? entrada.contId : null));
            }
            // Id 0 sorts this line ahead of components with the same date, and it adds the
            // contract price to the running total.
            if (regra.PrecoDoContrato is { } preco && regra.DataDoContrato is { } dataC)
                bruto.Add((dataC, 0L, "Valor de aquisição",
                    "a entrada mais o valor financiado (financiamento sem o bem em garantia)",
                    preco, true, null, null));
            foreach (var e in _conn.Query<(string data, long id, string nomeCategoria,
                string? descricao, string valor, long contaId)>(
                "SELECT l.data, l.id, k.nome, l.descricao, l.valor, l.conta_id "
                + "FROM lancamento_por_parte l JOIN categoria k ON k.id = l.categoria_id "
                + "WHERE l.bem_id = @bemId AND k.tratamento = @tr AND l.data <= @corteIso "
                + "ORDER BY l.data, l.id",
                new { bemId, tr = "reduz_base_aluguel",
                      corteIso }))
            {
                // Values are stored as text and parsed with the invariant culture, so a
                // non-numeric value throws.
                var v = decimal.Parse(e.valor, CultureInfo.InvariantCulture);
                // Charges never add to the running total, and the entry id fills LancamentoId.
                bruto.Add((e.data, e.id, $"Encargo ({e.nomeCategoria})",
                    e.descricao ?? e.nomeCategoria, v, false, e.id, e.contaId));
            }

            var itens = new List<LinhaDoBem>();
            decimal acumulado = 0;
            // Dates are compared as strings, and ties fall back to id. The total grows only on
            // counted lines: counted 1000, then uncounted 50, then counted 200 gives totals 1000,
            // 1000, 1200.
            foreach (var b in bruto.OrderBy(x => x.data).ThenBy(x => x.id))
            {
                if (b.naoConta) acumulado += b.valor;
                itens.Add(new LinhaDoBem(b.data, b.tipo, b.desc, b.valor, b.naoConta,
                    acumulado, b.parcelaId, b.contaId));
            }
            return (IReadOnlyList<LinhaDoBem>)itens;
        });
    }

    /// <summary>
    /// Unknown types are shown as their raw code.
    /// </summary>
    private static string RotuloDe(string tipo) => tipo switch
    {
        "custo_aquisicao" => "Aquisição",
        "benfeitoria" => "Benfeitoria",
        "parcela" => "Parcela paga",
        "itbi_escritura" => "ITBI/escritura",
        "entrada" => "Entrada",
        "amortizacao" => "Amortização (parcela)",
        "juros" => "Juros (parcela)",
        "seguro" => "Seguro (MIP/DFI)",
        "tarifa" => "Tarifa",
        "multa" => "Multa por atraso",
        _ => tipo,
    };
}

public sealed record LinhaDoBem(
    string Data, string Tipo, string Descricao, decimal Valor,
    bool ContaNoCusto, decimal CustoAcumulado,
    long? LancamentoId = null, long? ContaId = null);
