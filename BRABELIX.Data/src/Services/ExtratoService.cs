/*
 * Builds account statements and balances from the lancamento table on one SQLite connection
 * through Dapper: running balances per line, opening balances, per-account balances converted to
 * BRL, consolidated totals, a summary of closed accounts, recent entries and monthly results.
 * Dates are strings compared as text, and entries whose date fails DataCalendario.EhValida stay
 * out of every sum. Each public method runs inside _timing.Run under its own label. The
 * per-account balance lists are cached through MemoriaDaBase.Lembrar, keyed by the connection and
 * a text key. The balances for today also add the amounts that RealizadoDaInstituicao.SomaPorConta
 * returns for each account.
 */
using System.Data;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed class ExtratoService
{
    /// <summary>
    /// Aliases each snake_case column to a Lancamento property so Dapper can bind the rows; both
    /// queries that return Lancamento objects use it.
    /// </summary>
    private const string Cols =
        "id AS Id, conta_id AS ContaId, data AS Data, valor AS Valor, categoria_id AS CategoriaId, " +
        "descricao AS Descricao, transferencia_id AS TransferenciaId, origem_id AS OrigemId, criado_em AS CriadoEm, " +
        "id_externo AS IdExterno, observacao AS Observacao, conciliado AS Conciliado, anexo_id AS AnexoId, " +
        "bem_id AS BemId, parcela_id AS ParcelaId, beneficiario_id AS BeneficiarioId, " +
        "compra_parcelada_id AS CompraParceladaId, ir_retido AS IrRetido, inss_retido AS InssRetido, " +
        "fonte_pagadora AS FontePagadora, para_quem_id AS ParaQuemId, data_fatura AS DataFatura";

    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;
    private readonly LancamentoRepository _lanc;
    private readonly ContaRepository _contas;

    public ExtratoService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        // When no executor is given, a new one is created, and both repositories share it, so all
        // timings land in the same executor.
        _timing = timing ?? new TimedExecutor();
        _lanc = new LancamentoRepository(conn, _timing);
        _contas = new ContaRepository(conn, _timing);
    }

    public IReadOnlyList<LinhaExtrato> Extrato(long contaId, string de, string ate)
        => _timing.Run("Extrato.Linhas", () =>
        {
            // Lines carry a running balance that starts from everything valid before de; an entry
            // with an invalid date still becomes a line but repeats the previous balance. Example:
            // opening 100, then +50 and -30, gives line balances 150 and 120.
            var saldo = SaldoAbertura(contaId, de);
            var linhas = new List<LinhaExtrato>();
            foreach (var l in _lanc.PorContaEPeriodo(contaId, de, ate))
            {
                if (DataCalendario.EhValida(l.Data)) saldo += l.Valor;
                linhas.Add(new LinhaExtrato(l, saldo));
            }
            return linhas;
        });

    public decimal SaldoAbertura(long contaId, string de)
        => _timing.Run("Extrato.SaldoAbertura", () =>
        {
            // The strict less-than leaves entries dated exactly de to the statement itself; the
            // rows are summed here rather than in SQL so that EhValida can drop them one by one.
            var rows = _conn.Query<(string Data, decimal Valor)>(
                @"SELECT data, valor FROM lancamento WHERE conta_id=@contaId AND data < @de", new { contaId, de });
            decimal saldo = 0;
            foreach (var (data, valor) in rows)
                if (DataCalendario.EhValida(data)) saldo += valor;
            return saldo;
        });

    public bool TemMovimentoAntes(long contaId, string de)
        => _timing.Run("Extrato.TemMovimentoAntes", () =>
            _conn.ExecuteScalar<long>(
                @"SELECT EXISTS(SELECT 1 FROM lancamento WHERE conta_id=@contaId AND data < @de AND " + DataCalendario.SqlLente("data") + ")",
                new { contaId, de }) == 1);

    public IReadOnlyList<Lancamento> LancamentosComDataImpossivel(long contaId)
        => _timing.Run("Extrato.Tortos", () =>
            _conn.Query<Lancamento>(
                $@"SELECT {Cols} FROM lancamento WHERE conta_id=@contaId " +
                $"AND NOT {DataCalendario.SqlLente("data")}", new { contaId })
                 .Where(l => !DataCalendario.EhValida(l.Data))
                 .OrderBy(l => l.Data, StringComparer.Ordinal)
                 .ToList());

    public decimal SaldoConta(long contaId, string? ate = null) => _lanc.Saldo(contaId, ate);

    public decimal SaldoContaDeHoje(long contaId, string hojeIso) => _lanc.SaldoDeHoje(contaId, hojeIso);

    public IReadOnlyList<SaldoDeConta> SaldosPorContaDeHoje(string hojeIso)
        => MemoriaDaBase.Lembrar(_conn, $"extrato.saldosHoje|{hojeIso}",
            () => SaldosPorContaDeHojeDaBase(hojeIso));

    private IReadOnlyList<SaldoDeConta> SaldosPorContaDeHojeDaBase(string hojeIso)
        => _timing.Run("Extrato.SaldosPorContaDeHoje", () =>
        {
            var cotacoes = CotacaoDasMoedas(hojeIso);
            // Each balance is the repository balance up to hojeIso plus this account's extra
            // amount (zero when the account is missing from the map), priced with the quotes in
            // force on hojeIso.
            var folga = RealizadoDaInstituicao.SomaPorConta(_conn, hojeIso);
            return (IReadOnlyList<SaldoDeConta>)_contas.Listar()
                          .Select(c => EmReais(c, _lanc.Saldo(c.Id, hojeIso) + folga.GetValueOrDefault(c.Id), cotacoes))
                          .ToList();
        });

    public decimal SaldoConsolidadoDeHoje(string hojeIso, bool semEmpresas = false)
        => _timing.Run("Extrato.SaldoConsolidadoDeHoje", () =>
            ConsolidadoDosSaldos(SaldosPorContaDeHoje(hojeIso), semEmpresas));

    public IReadOnlyList<SaldoDeConta> SaldosPorConta(string? ate = null)
        => MemoriaDaBase.Lembrar(_conn, $"extrato.saldos|{ate}", () => SaldosPorContaDaBase(ate));

    private IReadOnlyList<SaldoDeConta> SaldosPorContaDaBase(string? ate)
        => _timing.Run("Extrato.SaldosPorConta", () =>
        {
            // With no cut-off, the far-future date makes each currency use its latest quote.
            var cotacoes = CotacaoDasMoedas(ate ?? "9999-12-31");
            return (IReadOnlyList<SaldoDeConta>)_contas.Listar()
                          .Select(c => EmReais(c, _lanc.Saldo(c.Id, ate), cotacoes))
                          .ToList();
        });

    /// <summary>
    /// A BRL balance is its own value in reais and has no quote. Any other currency looks up its
    /// quote by code, case-insensitively, and without one the BRL balance stays null. Rounding is
    /// away from zero: 5 at 0.605 gives 3.025, which becomes 3.03.
    /// </summary>
    private static SaldoDeConta EmReais(Conta c, decimal saldo, IReadOnlyDictionary<string, decimal> cotacoes)
    {
        if (c.Moeda == "BRL") return new SaldoDeConta(c, saldo, saldo, null);

        decimal? cotacao = cotacoes.TryGetValue(c.Moeda, out var v) ? v : null;
        return new SaldoDeConta(c, saldo,
            cotacao == null ? null : decimal.Round(saldo * cotacao.Value, 2, MidpointRounding.AwayFromZero),
            cotacao);
    }

    public IReadOnlyDictionary<string, IReadOnlyList<SaldoDeConta>> SaldosPorContaNasDatas(
        IReadOnlyCollection<string> cortes, string? hojeIso = null)
        => MemoriaDaBase.Lembrar(_conn, $"extrato.saldosNasDatas|{hojeIso}|{string.Join(",", cortes)}",
            () => SaldosPorContaNasDatasDaBase(cortes, hojeIso));

    private IReadOnlyDictionary<string, IReadOnlyList<SaldoDeConta>> SaldosPorContaNasDatasDaBase(
        IReadOnlyCollection<string> cortes, string? hojeIso)
        => _timing.Run("Extrato.SaldosPorContaNasDatas", () =>
        {
            // Duplicates are removed, but the list is not sorted; the largest date is found
            // separately below.
            var ordenados = cortes.Distinct(StringComparer.Ordinal).ToList();
            var resultado = new Dictionary<string, IReadOnlyList<SaldoDeConta>>(StringComparer.Ordinal);
            if (ordenados.Count == 0) return (IReadOnlyDictionary<string, IReadOnlyList<SaldoDeConta>>)resultado;

            // One query per account fetches everything up to the latest cut date. Each valid entry
            // is then added to every cut on or after its date: with cuts A < B, an entry dated
            // before A counts in both, and one between A and B counts only in B.
            var maior = ordenados.Max(StringComparer.Ordinal)!;
            var contas = _contas.Listar();

            // Each cut date gets an array indexed by the account's position in contas, and that
            // position is reused in the Select below.
            var somas = ordenados.ToDictionary(d => d, _ => new decimal[contas.Count], StringComparer.Ordinal);

            for (int i = 0; i < contas.Count; i++)
            {
                var lancamentos = _conn.Query<(string Data, decimal Valor)>(
                    "SELECT data, valor FROM lancamento WHERE conta_id=@contaId AND data <= @maior",
                    new { contaId = contas[i].Id, maior });

                foreach (var (data, valor) in lancamentos)
                {
                    if (!DataCalendario.EhValida(data)) continue;
                    foreach (var corte in ordenados)
                        if (string.CompareOrdinal(data, corte) <= 0) somas[corte][i] += valor;
                }
            }

            foreach (var d in ordenados)
            {
                var cotacoes = CotacaoDasMoedas(d);
                // The extra realized amounts apply only to the cut date equal to hojeIso; every
                // other date gets an empty map. Quotes are taken per cut date.
                IReadOnlyDictionary<long, decimal> folga = d == hojeIso
                    ? RealizadoDaInstituicao.SomaPorConta(_conn, d)
                    : new Dictionary<long, decimal>();
                resultado[d] = contas.Select((c, i) =>
                    EmReais(c, somas[d][i] + folga.GetValueOrDefault(c.Id), cotacoes)).ToList();
            }

            return resultado;
        });

    public IReadOnlyDictionary<string, decimal> CotacaoDasMoedas(string ateIso)
        => _timing.Run("Extrato.CotacaoDasMoedas", () =>
            (IReadOnlyDictionary<string, decimal>)_conn.Query<(string Ativo, string Valor, string Fonte)>(@"
SELECT c.ativo_ref AS Moeda, c.valor AS Valor, c.fonte AS Fonte
  FROM cotacao_local c
 WHERE c.data = (SELECT MAX(c2.data) FROM cotacao_local c2 WHERE c2.ativo_ref = c.ativo_ref AND c2.data <= @d)", new { d = ateIso })
                 .GroupBy(x => x.Ativo, StringComparer.OrdinalIgnoreCase)
                 .ToDictionary(g => g.Key,
                               g => decimal.Parse(g.OrderBy(x => x.Fonte == "manual" ? 0 : 1).First().Valor, System.Globalization.CultureInfo.InvariantCulture),
                               StringComparer.OrdinalIgnoreCase));

    public DeclaracaoDoConsolidado Declaracao(string? ate = null)
        => _timing.Run("Extrato.Declaracao", () => DeclaracaoDosSaldos(SaldosPorConta(ate), ate));

    public DeclaracaoDoConsolidado DeclaracaoDosSaldos(IReadOnlyList<SaldoDeConta> saldos, string? ate)
        => _timing.Run("Extrato.DeclaracaoDosSaldos", () =>
        {
            // With no cut-off, the accounts flagged closed are counted; with a date, the accounts
            // that did not exist on that date are counted instead.
            var fora = saldos.Where(s => ate == null ? s.Conta.Encerrada : !s.Conta.ExistiaEm(ate)).ToList();
            return new DeclaracaoDoConsolidado(
                Contas: saldos.Count,
                Ocultas: saldos.Count(s => s.Conta.Oculta),
                Encerradas: fora.Count,
                SaldoDasEncerradas: fora.Sum(s => s.SaldoBrl ?? 0m),
                EncerradasComSaldo: fora.Where(s => (s.SaldoBrl ?? s.Saldo) != 0m)
                             .Select(s => (s.Conta.Nome, s.SaldoBrl ?? s.Saldo)).ToList(),
                SemCotacao: saldos.Where(s => s.SemCotacao)
                                  .Select(s => (s.Conta.Nome, s.Saldo, s.Conta.Moeda)).ToList());
        });

    public decimal SaldoConsolidado(string? ate = null, bool semEmpresas = false)
        => _timing.Run("Extrato.SaldoConsolidado", () =>
            ConsolidadoDosSaldos(SaldosPorConta(ate), semEmpresas));

    public decimal ConsolidadoDosSaldos(IReadOnlyList<SaldoDeConta> saldos, bool semEmpresas = false)
        => _timing.Run("Extrato.ConsolidadoDosSaldos", () =>
        {
            // Balances without a BRL value add nothing to the total.
            var deEmpresa = semEmpresas ? ContasDeEmpresa() : new HashSet<long>();
            decimal total = 0m;
            foreach (var s in saldos)
                if (!deEmpresa.Contains(s.Conta.Id)) total += s.SaldoBrl ?? 0m;
            return total;
        });

    /// <summary>
    /// Company accounts are the ones whose owner has natureza 'juridica'. Any SqliteException
    /// yields an empty set, which means no account is excluded.
    /// </summary>
    private HashSet<long> ContasDeEmpresa()
    {
        try
        {
            return _conn.Query<long>(
                @"SELECT c.id FROM conta c JOIN pessoa p ON p.id = c.pessoa_id WHERE p.natureza = 'juridica'")
                        .ToHashSet();
        }
        catch (SqliteException)
        {
            return new HashSet<long>();
        }
    }

    public IReadOnlyList<Lancamento> UltimosLancamentos(int n, string? ate = null, string? hojeIso = null)
        => _timing.Run("Extrato.Ultimos", () =>
            _conn.Query<Lancamento>(
                $@"SELECT {Cols} FROM lancamento"
                + (ate == null ? "" : ate == hojeIso
                    ? " WHERE data <= @ate OR id IN (SELECT value FROM json_each(@folga))"
                    : " WHERE data <= @ate")
                + " ORDER BY data DESC, id DESC LIMIT @n",
                new
                {
                    n,
                    ate,
                    folga = ate != null && ate == hojeIso
                        ? RealizadoDaInstituicao.IdsEmJson(_conn, ate) : "[]",
                }).AsList());

    // Resultado de cada mês da conta (sem transferências nem categorias de não consumo)
    // e o saldo acumulado mês a mês
    public IReadOnlyList<ResultadoMes> ResultadoMensal(long contaId, string deIso, string ateIso)
        => _timing.Run("Extrato.ResultadoMensal", () =>
        {
            // The first seven characters of the date form the month key; values come back as text
            // and are parsed with the invariant culture.
            var linhas = _conn.Query<(string Mes, string Valor)>(
                @"SELECT substr(l.data,1,7), l.valor
                    FROM lancamento_por_parte l
                    LEFT JOIN categoria k ON k.id = l.categoria_id
                   WHERE l.conta_id = @contaId AND l.data >= @deIso AND l.data <= @ateIso
                     AND l.transferencia_id IS NULL
                     AND COALESCE(k.nao_consumo, 0) = 0
                     AND " + DataCalendario.SqlLente("l.data") + @"
                   ORDER BY l.data",
                new { contaId, deIso, ateIso }).AsList();

            if (linhas.Count == 0) return (IReadOnlyList<ResultadoMes>)Array.Empty<ResultadoMes>();

            var mensais = new SortedDictionary<string, decimal>();
            foreach (var (mes, texto) in linhas)
            {
                var valor = decimal.Parse(texto, System.Globalization.CultureInfo.InvariantCulture);
                mensais[mes] = mensais.TryGetValue(mes, out var acc) ? acc + valor : valor;
            }

            // A month key is kept only if its first day is a valid date.
            var meses = mensais.Keys.Where(k => DataCalendario.EhValida(k + "-01")).ToList();
            if (meses.Count == 0) return Array.Empty<ResultadoMes>();

            decimal saldo = 0m;
            var resultado = new List<ResultadoMes>();
            // Every month between the first and the last is emitted, and gap months get 0. The
            // running total starts at zero, not at the account balance. Example: 100, a missing
            // month, then 50 gives 100/100, 0/100, 50/150.
            var primeiro = DateTime.Parse(meses.First() + "-01");
            var ultimo = DateTime.Parse(meses.Last() + "-01");
            for (var d = primeiro; d <= ultimo; d = d.AddMonths(1))
            {
                var mes = d.ToString("yyyy-MM");
                var final = mensais.TryGetValue(mes, out var v) ? v : 0m;
                saldo += final;
                resultado.Add(new ResultadoMes(mes, final, saldo));
            }
            return resultado;
        });
}
