/*
 * Builds forecasts and balance projections from planned entries (Previsto) and posted entries
 * (lancamento) read from SQLite through Dapper. Every query over planned entries starts from the
 * repository list, drops type "agenda" through EhFluxo, and compares yyyy-MM-dd strings ordinally,
 * so text order equals date order. Open planned amounts are rounded to cents and added to balances
 * from ExtratoService. The consolidated view keeps planned entries with no account or with an
 * account where ativa = 1. Posted entries come from ReaisDaProjecao, which converts foreign
 * currency only in the consolidated case, and they feed the daily projection, the per-day totals
 * and FolgaDeHoje.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed class PrevisaoService
{
    private readonly SqliteConnection _conn;
    private readonly PrevistoRepository _prev;
    private readonly ExtratoService    _extrato;

    public PrevisaoService(SqliteConnection conn)
    {
        _conn = conn;
        // The repository and the extrato service use the same connection as the direct Dapper
        // queries below.
        _prev = new PrevistoRepository(conn, null);
        _extrato = new ExtratoService(conn, null);
    }

    /// <summary>
    /// Any Tipo other than exactly "agenda" counts as cash flow, including null.
    /// </summary>
    public static bool EhFluxo(Previsto p) => p.Tipo != "agenda";

    /// <summary>
    /// Both bounds are inclusive, and ties on the same date are ordered by Id so the output order
    /// is stable.
    /// </summary>
    public IReadOnlyList<Previsto> DaConta(long contaId, string deIso, string ateIso) =>
        _prev.Listar()
             .Where(p => p.ContaId == contaId && EhFluxo(p)
                         && string.CompareOrdinal(p.Data, deIso) >= 0
                         && string.CompareOrdinal(p.Data, ateIso) <= 0)
             .OrderBy(p => p.Data, StringComparer.Ordinal).ThenBy(p => p.Id)
             .ToList();

    public IReadOnlyList<Previsto> NoPeriodo(string deIso, string ateIso) =>
        _prev.Listar()
             .Where(p => EhFluxo(p)
                         && string.CompareOrdinal(p.Data, deIso) >= 0
                         && string.CompareOrdinal(p.Data, ateIso) <= 0)
             .OrderBy(p => p.Data, StringComparer.Ordinal).ThenBy(p => p.Id)
             .ToList();

    /// <summary>
    /// The prefix pads the year to four digits and the month to two, so mes 3 matches only "-03-"
    /// dates of that year; the date itself is not validated here.
    /// </summary>
    public IReadOnlyList<Previsto> NoMes(int ano, int mes) =>
        _prev.Listar().Where(p => EhFluxo(p) && p.Data.StartsWith($"{ano:0000}-{mes:00}", StringComparison.Ordinal))
             .OrderBy(p => p.Data, StringComparer.Ordinal).ThenBy(p => p.Id).ToList();

    public IReadOnlyList<Previsto> NoAno(int ano) =>
        _prev.Listar().Where(p => EhFluxo(p) && p.Data.StartsWith($"{ano:0000}-", StringComparison.Ordinal))
             .OrderBy(p => p.Data, StringComparer.Ordinal).ThenBy(p => p.Id).ToList();

    /// <summary>
    /// There is no lower bound, so overdue open entries still count, and each value is rounded to
    /// cents before summing.
    /// </summary>
    public decimal AbertoDaContaAte(long contaId, string ateIso) =>
        _prev.Listar()
             .Where(p => p.ContaId == contaId && EhFluxo(p) && !p.Baixado
                         && string.CompareOrdinal(p.Data, ateIso) <= 0)
             .Sum(p => Centavos(p.Valor));

    // ids das contas vivas
    private HashSet<long> ContasAtivas() =>
        _conn.Query<long>("SELECT id FROM conta WHERE ativa = 1").ToHashSet();

    /// <summary>
    /// An entry with no ContaId always belongs to the consolidated view.
    /// </summary>
    private static bool NoConsolidado(Previsto p, HashSet<long> ativas) =>
        p.ContaId is not { } a || ativas.Contains(a);

    public decimal AbertoConsolidado()
    {
        var ativas = ContasAtivas();
        return _prev.Listar()
                    .Where(p => EhFluxo(p) && !p.Baixado && NoConsolidado(p, ativas))
                    .Sum(p => Centavos(p.Valor));
    }

    /// <summary>
    /// 0.125 becomes 0.13 and -0.125 becomes -0.13.
    /// </summary>
    public static decimal Centavos(decimal valor) => decimal.Round(valor, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The result is the account balance as of ateIso plus the open planned amounts due on or
    /// before that same date.
    /// </summary>
    public decimal ProjetadoDaConta(long contaId, string ateIso)
        => _extrato.SaldoConta(contaId, ateIso) + AbertoDaContaAte(contaId, ateIso);

    public decimal ProjetadoConsolidado() => _extrato.SaldoConsolidado(null, false) + AbertoConsolidado();

    public ResumoDeCalendario ResumoDoMes(int ano, int mes, string hojeIso) =>
        Resumir(NoMes(ano, mes), hojeIso, p => p.Data);

    /// <summary>
    /// The key is the two-digit month taken from characters 5 and 6 of the date.
    /// </summary>
    public ResumoDeCalendario ResumoDoAno(int ano, string hojeIso) =>
        Resumir(NoAno(ano), hojeIso, p => p.Data.Length >= 7 ? p.Data.Substring(5, 2) : "??");

    /// <summary>
    /// Entries whose Data fails strict yyyy-MM-dd parsing are only counted in invalidos and appear
    /// in no cell or total.
    /// </summary>
    private static ResumoDeCalendario Resumir(
        IReadOnlyList<Previsto> todos, string hojeIso, Func<Previsto, string> chave)
    {
        var validos = new List<Previsto>();
        var invalidos = 0;
        foreach (var p in todos)
        {
            if (DateTime.TryParseExact(p.Data, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _))
            {
                validos.Add(p);
            }
            else
            {
                invalidos++;
            }
        }

        // Each cell sums the raw Valor without cent rounding. TemVencido needs an open entry dated
        // strictly before hojeIso, and TemAberto needs any open entry.
        var porChave = validos.GroupBy(chave)
            .ToDictionary(
                g => g.Key,
                g => new CelulaDePrevistos(
                    g.Count(),
                    g.Sum(p => p.Valor),
                    g.Any(p => !p.Baixado && string.CompareOrdinal(p.Data, hojeIso) < 0),
                    g.Any(p => !p.Baixado)));

        return new ResumoDeCalendario(
            porChave,
            validos.Count,
            validos.Sum(p => p.Valor),
            invalidos);
    }

    /// <summary>
    /// Returns a running total for every calendar day from deIso to ateIso inclusive, counting all
    /// posted entries plus open planned entries.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> ProjecaoDiaria(
        string deIso, string ateIso, long? contaId = null)
    {
        var reais = ReaisDaProjecao(contaId);
        // ativas is null only when contaId is set, and in that case the filter takes the account
        // branch and never reads it.
        var ativas = contaId is null ? ContasAtivas() : null;
        var fluxo = _prev.Listar()
            .Where(p => EhFluxo(p) && !p.Baixado && (contaId is not null
                ? p.ContaId == contaId
                : NoConsolidado(p, ativas!)))
            .ToList();

        var (abertura, porDia) = (0m, new Dictionary<string, decimal>());
        // Routes each value: an invalid date or a date before deIso goes into the opening balance,
        // a date after ateIso is dropped, and any other date accumulates under its own day.
        void Cair(string data, decimal v)
        {
            if (!DataIsoValida(data)) { abertura += v; return; }     // data corrompida soma no início
            if (string.CompareOrdinal(data, ateIso) > 0) return;
            if (string.CompareOrdinal(data, deIso) < 0) { abertura += v; return; }
            // Two values of 10 and -4 on the same day leave 6 for that day.
            porDia[data] = porDia.TryGetValue(data, out var x) ? x + v : v;
        }
        // lançamento em moeda estrangeira já vem em reais
        foreach (var (_, data, v) in reais) Cair(data, v);
        // Planned values are rounded to cents, but converted posted values are added as they are.
        foreach (var p in fluxo) Cair(p.Data, Centavos(p.Valor));

        // ParseExact throws FormatException on a malformed bound. If deIso is after ateIso, the
        // loop does not run and the result is empty.
        var d = DateTime.ParseExact(deIso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var a = DateTime.ParseExact(ateIso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var corrido = abertura;
        var resultado = new Dictionary<string, decimal>();
        // With an opening of 100 and +50 on the second day, the days read 100, 150, 150.
        for (var x = d; x <= a; x = x.AddDays(1))
        {
            var k = x.ToString("yyyy-MM-dd");
            if (porDia.TryGetValue(k, out var v)) corrido += v;
            resultado[k] = corrido;
        }
        return resultado;
    }

    /// <summary>
    /// Sums the posted values, in reais, of the entries whose ids appear in today's institution
    /// lines. It returns 0 when there are none.
    /// </summary>
    public decimal FolgaDeHoje(string hojeIso, long? contaId = null)
    {
        var ids = RealizadoDaInstituicao.Linhas(_conn, hojeIso)
            .Select(l => l.IdLancamento)
            .ToHashSet();
        return ids.Count == 0
            ? 0m
            : ReaisDaProjecao(contaId)
                .Where(r => ids.Contains(r.LancId))
                .Sum(r => r.Reais);
    }

    // já em reais; guardado na memória da base
    private List<(long LancId, string Data, decimal Reais)> ReaisDaProjecao(long? contaId)
        => MemoriaDaBase.Lembrar(_conn, "previsao.reais|" + contaId,
            () => ReaisDaProjecaoDaBase(contaId));

    /// <summary>
    /// The consolidated query takes every account's entries with its currency, defaulting to BRL.
    /// The single-account query labels every row BRL, and since cot is null there, no conversion
    /// happens.
    /// </summary>
    private List<(long LancId, string Data, decimal Reais)> ReaisDaProjecaoDaBase(long? contaId)
    {
        var bruto = _conn.Query<(long LancId, string Data, string Valor, string Moeda)>(
            contaId is null
                ? "SELECT l.id, l.data, l.valor, COALESCE(c.moeda,'BRL') FROM lancamento l JOIN conta c ON c.id = l.conta_id"
                : "SELECT id, data, valor, 'BRL' FROM lancamento WHERE conta_id = @contaId", new { contaId })
            .AsList();
        var cot = contaId is null ? _extrato.CotacaoDasMoedas("9999-12-31") : null;
        var lista = new List<(long, string, decimal)>();
        foreach (var (lancId, data, valor, moeda) in bruto)
        {
            // Rows with an invalid date or a valor that does not parse are skipped.
            if (!DataCalendario.EhValida(data)) continue;
            if (!decimal.TryParse(valor, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) continue;
            if (cot is not null && !string.Equals(moeda, "BRL", StringComparison.OrdinalIgnoreCase))
            {
                if (!cot.TryGetValue(moeda, out var rate)) continue;  // sem cotação: fora
                // A value of 10 at a rate of 5 becomes 50.
                v *= rate;
            }
            lista.Add((lancId, data, v));
        }
        return lista;
    }

    /// <summary>
    /// Counts and totals the posted entries per day within the inclusive range. An entry listed in
    /// jaNaGrade is skipped only when the grid holds it under the same date, so an entry the grid
    /// holds under another date is still counted here.
    /// </summary>
    public IReadOnlyDictionary<string, LancadosDoDia> LancadosPorDia(
        string deIso, string ateIso, long? contaId = null,
        IReadOnlyDictionary<long, string>? jaNaGrade = null)
    {
        var lancadosPorDia = new Dictionary<string, LancadosDoDia>();
        foreach (var (lancId, data, v) in ReaisDaProjecao(contaId))
        {
            if (jaNaGrade != null && jaNaGrade.TryGetValue(lancId, out var gradeData) && gradeData == data)
                continue;
            if (string.CompareOrdinal(data, deIso) < 0 || string.CompareOrdinal(data, ateIso) > 0) continue;
            lancadosPorDia[data] = lancadosPorDia.TryGetValue(data, out var x)
                ? new LancadosDoDia(x.Quantos + 1, x.Total + v)
                : new LancadosDoDia(1, v);
        }
        return lancadosPorDia;
    }

    /// <summary>
    /// Values are parsed with decimal.Parse, which throws on a malformed valor, and are returned in
    /// the account's own currency with Moeda alongside. The final flag is true when the entry has a
    /// compra_parcelada_id.
    /// </summary>
    public IReadOnlyList<LancamentoDoDia> LancamentosNoDia(string dataIso, long? contaId = null) =>
        _conn.Query<(long Id, string Descricao, string Total, string Conta, string Moeda,
                     long? CompraId)>(
            "SELECT l.id, l.descricao, l.valor, c.nome, COALESCE(c.moeda,'BRL'), l.compra_parcelada_id FROM lancamento l JOIN conta c ON c.id = l.conta_id WHERE l.data = @dataIso" +
            (contaId is null ? "" : " AND l.conta_id = @contaId") +
            " ORDER BY l.id",
            new { dataIso, contaId })
            .Select(l => new LancamentoDoDia(l.Id, l.Descricao, decimal.Parse(l.Total, System.Globalization.CultureInfo.InvariantCulture), l.Conta, l.Moeda, l.CompraId is not null))
            .ToList();

    /// <summary>Previstos ainda a baixar que ficaram para trás. No consolidado
    /// conta só os das contas ativas.</summary>
    public int VencidosEmAberto(string hojeIso)
    {
        // Entries with an invalid date are ignored, and only dates strictly before hojeIso count.
        var ativas = ContasAtivas();
        return _prev.Listar()
            .Count(p => EhFluxo(p) && !p.Baixado && NoConsolidado(p, ativas)
                        && DataCalendario.EhValida(p.Data)
                        && string.CompareOrdinal(p.Data, hojeIso) < 0);
    }

    /// <summary>Última data que a projeção enxergaria: o maior vencimento dos
    /// previstos ainda em aberto e do que já lançaram.</summary>
    public string? UltimaDataDoProjetado()
    {
        var ativas = ContasAtivas();
        string? ult = null;
        foreach (var p in _prev.Listar())
        {
            // Apply the same filter as the consolidated open total.
            if (!EhFluxo(p) || p.Baixado || !NoConsolidado(p, ativas)) continue;
            if (!DataCalendario.EhValida(p.Data)) continue;
            if (ult is null || string.CompareOrdinal(p.Data, ult) > 0) ult = p.Data;
        }
        // Posted entries come from the consolidated list. That list has already dropped invalid
        // dates and is not filtered by ativa. The method returns null when no candidate exists.
        foreach (var (_, data, _) in ReaisDaProjecao(null))
            if (ult is null || string.CompareOrdinal(data, ult) > 0) ult = data;
        return ult;
    }

    /// <summary>Lançamentos que deram baixa em previstos de <paramref name="contaId"/>.</summary>
    public IReadOnlySet<long> LancamentosDeBaixa(long contaId) =>
        _conn.Query<long>("SELECT baixado_lancamento_id FROM previsto WHERE baixado_lancamento_id IS NOT NULL AND conta_id = @contaId"
            , new { contaId })
            .ToHashSet();
    /// <summary>
    /// Strict format: a month or day written with a single digit is rejected.
    /// </summary>
    internal static bool DataIsoValida(string d) => DateTime.TryParseExact(d, "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
}
