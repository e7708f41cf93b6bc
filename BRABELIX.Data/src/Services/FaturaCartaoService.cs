/*
 * Works out credit-card bill figures from the conta and lancamento tables: current totals, the
 * list of closed and open bills, and a summary for display. Dates are bucketed into cycles by the
 * closing-day and due-day helpers at the end. Cascata rebuilds every closed cycle from the first
 * entry up to the last closing and spends net transfers plus open-cycle credit on them, oldest
 * first. Numeros and Faturas feed Cascata the same inputs, so their paid and unpaid amounts agree.
 * Desenho calls both Faturas and TresNumeros, so one call runs the cascade more than once.
 */
using System.Globalization;
using Dapper;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

public sealed class FaturaCartaoService
{
    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;
    /// <summary>
    /// Shares this service's connection and timing executor.
    /// </summary>
    private readonly LancamentoRepository _lanc;
    private readonly TimedExecutor _timing;

    /// <summary>
    /// The executor is optional; when absent a new one is created and handed to the repository too,
    /// so both time their work in the same place.
    /// </summary>
    public FaturaCartaoService(Microsoft.Data.Sqlite.SqliteConnection conn,
        TimedExecutor? timing = null)
    {
        _conn  = conn;
        _timing = timing ?? new TimedExecutor();
        _lanc  = new LancamentoRepository(conn, _timing);
    }

    /// <summary>
    /// Same computation as PagamentoSobrando, but it also reads today's balance.
    /// </summary>
    public TresNumerosCartao TresNumeros(long contaId, string hojeIso) =>
        _timing.Run("FaturaCartao.TresNumeros", () => Numeros(contaId, hojeIso,
            lerOSaldo: true));

    /// <summary>
    /// Skips the balance query; the record carries 0 as the balance.
    /// </summary>
    public decimal PagamentoSobrando(long contaId, string hojeIso) =>
        _timing.Run("FaturaCartao.PagamentoSobrando", () => Numeros(contaId, hojeIso,
            lerOSaldo: false).PagamentoSobrando);

    private TresNumerosCartao Numeros(long contaId, string hojeIso, bool lerOSaldo)
    {
        var c = _conn.QuerySingleOrDefault<(string? tipo, int? diaFech, int? diaVenc)>(
            "SELECT tipo, dia_fechamento, dia_vencimento FROM conta WHERE id=@contaId",
            new { contaId });

        // A missing row comes back as a default tuple with a null tipo, which is reported as a
        // nonexistent account.
        if (c.tipo is null)
            throw new ArgumentException($"Conta {contaId} não existe.", nameof(contaId));
        if (c.tipo != "cartao")
            throw new ArgumentException(
                $"A conta {contaId} é «{c.tipo}», não cartão — fatura é conceito de cartão " +
                "(fatia por data de fechamento); conta comum tem só saldo.", nameof(contaId));
        // Both days are required; the error message runs a second query only to fetch the card's
        // name.
        if (c.diaFech is not { } diaFech || c.diaVenc is not { } diaVenc)
            throw new InvalidOperationException(
                $"O cartão «{_conn.ExecuteScalar<string>(
                    "SELECT nome FROM conta WHERE id=@contaId", new { contaId })}» está " +
                "sem o dia de fechamento e o de vencimento. Informe os dias em " +
                "Cadastros › Contas.");

        // hojeIso must be exactly yyyy-MM-dd, or ParseExact throws; for example, the 10th with
        // closing day 15 gives the 15th of the previous month.
        var ultimoFechamento = UltimoFechamentoAte(
            DateTime.ParseExact(hojeIso, "yyyy-MM-dd", null),
            diaFech);
        var hojeVencimento = VencimentoDaFatura(ultimoFechamento, diaFech, diaVenc);

        // Earliest entry by data under the calendar filter; with no rows, or an unparseable value,
        // there is no history and the cascade is skipped.
        var primeiroIso = _conn.ExecuteScalar<string?>(
            "SELECT MIN(data) FROM lancamento WHERE conta_id=@contaId AND " +
            Domain.DataCalendario.SqlLente("data"), new { contaId });
        var temHistorico = primeiroIso is not null &&
            DateTime.TryParseExact(primeiroIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _);

        // ISO strings compare ordinally in date order, so inicio is the later of the due date and
        // today; payments dated up to the due date still count against closed bills.
        var inicio = string.CompareOrdinal(De(hojeVencimento), hojeIso) > 0
            ? De(hojeVencimento) : hojeIso;
        var pagamentos = PagamentosLiquidos(contaId, inicio);
        // Subtracting this from pagamentos gives the payments dated after today but no later than
        // inicio.
        var pagamentosAteHoje = PagamentosLiquidos(contaId, hojeIso);
        // Antecipado: o que cai DEPOIS da última fatura.
        var pagamentosAposFatura = PagamentosLiquidos(contaId, "9999-12-31") - pagamentos;

        decimal aberta = 0, impactada = 0, sobrando = 0, emAberto = 0, creditoSobrando = 0;
        // Without history this stays the last closing date itself, and the closed-bill totals stay
        // zero.
        string inicioCiclo = De(ultimoFechamento);
        string? proximoCiclo = null;
        decimal faturaImpactada = 0, aberturaImpactada = 0;

        if (temHistorico)
        {
            var creditoDaAberta = CreditoDaAberta(contaId, ultimoFechamento, diaFech, hojeIso);
            var (ciclos, sobra) = Cascata(contaId,
                DateTime.ParseExact(primeiroIso!, "yyyy-MM-dd", null),
                diaFech, ultimoFechamento, pagamentos, creditoDaAberta);
            // O crédito da aberta que sobrou da cascata não conta como pagamento sobrando.
            var creditoUsado = Math.Min(creditoDaAberta, Math.Max(0m, sobra));
            sobrando = sobra - creditoUsado;
            creditoSobrando = creditoDaAberta - creditoUsado;

            // Créditos líquidos dos ciclos fechados.
            emAberto = ciclos.Sum(x => Math.Max(0m, -x.gross));

            // Cycles arrive oldest first, so ??= keeps the start of the earliest uncovered cycle.
            foreach (var (inicioIso, fimIso, gross, cov) in ciclos)
            {
                // The cycle ending at the last closing is the bill now due, reported apart from
                // the overdue ones.
                if (fimIso == ultimoFechamento)
                {
                    faturaImpactada = gross;
                    aberturaImpactada = cov;
                    inicioCiclo = De(inicioIso.AddDays(1));
                }
                else if (Math.Max(0m, gross) - cov > 0)
                {   // fatura anterior não coberta: vencida
                    impactada += Math.Max(0m, gross) - cov;
                    proximoCiclo ??= De(inicioIso.AddDays(1));
                }
            }
        }

        // The open cycle so far, from the day after the last closing through today, computed with
        // or without history.
        aberta = SomaAvulsos(contaId,
            De(ultimoFechamento.AddDays(1)), hojeIso);

        var margem = new FaturaCartao(inicioCiclo, De(ultimoFechamento),
            De(hojeVencimento), faturaImpactada, aberturaImpactada);

        // The balance is 0 when lerOSaldo is false, and only the leftover payment is rounded here.
        return new TresNumerosCartao(
            lerOSaldo ? _lanc.SaldoDeHoje(contaId, hojeIso) : 0m,
            margem,
            aberta,
            temHistorico,
            impactada,
            proximoCiclo,
            Math.Round(sobrando, 2),
            emAberto,
            creditoSobrando,
            pagamentos - pagamentosAteHoje,
            pagamentosAposFatura);
    }

    // A cascata de fatura crescente, uma para Numeros e Faturas: as faturas fechadas
    // até o último fechamento em ordem, o pagamento a cada uma, e o que sobrar
    // ao fim segue como sobra.
    private (List<(DateTime inicio, DateTime fim, decimal gross, decimal cov)> Ciclos, decimal Sobrou)
        Cascata(long contaId, DateTime primeiro, int diaFech, DateTime fechUltimo,
            decimal pagamentos, decimal creditoDaAberta = 0m)
    {
        // Each entry is (previous closing, closing, net purchases from the day after the previous
        // closing through the closing).
        var faixas = new List<(DateTime inicio, DateTime fim, decimal gross)>();
        var avulsos = LerAvulsos(contaId);
        // The first closing on or after the first entry's day; the loop includes fechUltimo, and
        // produces no cycles when the first entry falls after it.
        for (DateTime fim = ProximaOcorrencia(
                 UltimoFechamentoAte(primeiro.AddDays(-1), diaFech), diaFech);
             fim <= fechUltimo;
             fim = ProximaOcorrencia(fim, diaFech))
        {
            var inicio = UltimoFechamentoAte(fim.AddDays(-1), diaFech);
            faixas.Add((inicio, fim, avulsos.Soma(De(inicio.AddDays(1)), De(fim))));
        }

        // Ciclos com crédito líquido entram no saldo livre junto com os pagamentos
        // e o crédito da aberta.
        var saldoLivre = pagamentos + creditoDaAberta
            + faixas.Sum(f => Math.Max(0m, -f.gross));
        var ciclos = new List<(DateTime, DateTime, decimal, decimal)>(faixas.Count);
        foreach (var (inicio, fim, gross) in faixas)
        {
            // Example: a pool of 100 against cycles of 60 and 70 covers 60 and 40, leaving 0; a
            // cycle with zero or negative gross takes nothing.
            var cov = Math.Min(Math.Max(0m, gross), saldoLivre);
            saldoLivre -= cov;
            ciclos.Add((inicio, fim, gross, cov));
        }
        return ([.. ciclos], saldoLivre);
    }

    // Crédito da aberta: estorno após o último fechamento, limitado ao que
    // o ciclo aberto acumula até o próximo fechamento.
    private decimal CreditoDaAberta(long contaId, DateTime fechUltimo, int diaFech,
        string hojeIso)
    {
        var aposFechUltimo = De(fechUltimo.AddDays(1));
        var avulsosAberta = SomaAvulsos(contaId, aposFechUltimo, hojeIso);
        // Only a net credit in the open cycle so far counts.
        if (avulsosAberta >= 0) return 0m;
        var ateFim = De(ProximaOcorrencia(fechUltimo, diaFech));
        var avulsosAteFim = SomaAvulsos(contaId, aposFechUltimo, ateFim);
        // Purchases dated after today but before the next closing reduce the credit: -80 so far
        // and -30 through the closing give 30; a net purchase through the closing gives 0.
        return Math.Max(0m, Math.Min(-avulsosAberta, -avulsosAteFim));
    }

    public IReadOnlyList<FaturaDoCiclo> Faturas(long contaId, string hojeIso) =>
        _timing.Run("FaturaCartao.Faturas", () =>
        {
            var c = _conn.QuerySingleOrDefault<(string? tipo, int? diaFech, int? diaVenc)>(
                "SELECT tipo, dia_fechamento, dia_vencimento FROM conta WHERE id=@contaId",
                new { contaId });
            // Unlike Numeros, a non-card or incomplete card yields an empty list instead of an
            // exception.
            if (c.tipo != "cartao" || c.diaFech is not { } diaFech ||
                c.diaVenc is not { } diaVenc)
                return [];

            var hoje = DateTime.ParseExact(hojeIso, "yyyy-MM-dd", null);
            var fechUltimo = UltimoFechamentoAte(hoje, diaFech);
            var vencUltimo = VencimentoDaFatura(fechUltimo, diaFech, diaVenc);

            var sqlDataFatura = Domain.DataCalendario.SqlLente("data");
            // Effective dates (data_fatura when set); unparseable values are dropped so the Max
            // below cannot fail.
            var datasLanc = _conn.Query<string>(
                "SELECT COALESCE(data_fatura, data) FROM lancamento WHERE conta_id=@contaId " +
                "AND " + sqlDataFatura, new { contaId })
                .Where(d => DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
                .ToList();
            // The cascade's first date uses data, exactly as in Numeros, not data_fatura.
            var primeiroIso = _conn.ExecuteScalar<string?>(
                "SELECT MIN(data) FROM lancamento WHERE conta_id=@contaId AND " +
                Domain.DataCalendario.SqlLente("data"), new { contaId });
            DateTime? primeiro = primeiroIso is null
                ? null
                : DateTime.TryParseExact(primeiroIso, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var pr) ? pr : null;

            var faturas = new List<FaturaDoCiclo>();
            if (primeiro is not null)
            {
                // Same payment cut-off as Numeros, so the covered amounts match PagamentoSobrando.
                var inicioP = string.CompareOrdinal(De(vencUltimo), hojeIso) > 0
                    ? De(vencUltimo) : hojeIso;
                // Mesma cascata do Numeros.
                var ciclosCascata = Cascata(contaId,
                    primeiro.Value,
                    diaFech,
                    fechUltimo, PagamentosLiquidos(contaId, inicioP),
                    CreditoDaAberta(contaId, fechUltimo, diaFech, hojeIso)).Ciclos;
                foreach (var (inicio, fim, gross, cov) in ciclosCascata)
                {
                    var restanteCiclo = Math.Max(0m, gross) - cov;
                    // Ciclo com compras e totalmente coberto é paga; o resto é fechada.
                    faturas.Add(new FaturaDoCiclo(De(inicio.AddDays(1)), De(fim),
                        De(VencimentoDaFatura(fim, diaFech, diaVenc)),
                        gross, cov, gross > 0 && restanteCiclo <= 0 ? "paga" : "fechada"));
                }
            }

            // Latest effective date, or today with no entries.
            var fimMaiorMovimento = datasLanc.Count == 0 ? hoje
                : datasLanc.Max(d => DateTime.ParseExact(d, "yyyy-MM-dd", null));
            // Stepping back one day makes the strict next occurrence the first closing on or after
            // that date.
            var ultimoFechamentoComMovimento =
                ProximaOcorrencia(fimMaiorMovimento.AddDays(-1), diaFech);
            // The ten-year cap bounds the loop when entries lie far in the future.
            var fimJanela = fechUltimo.AddYears(10);

            // Without history there is nothing to sum, and open bills show 0 purchases.
            var avulsosDoCartao = primeiro is null ? null : LerAvulsos(contaId);
            // The first open bill is always added before the break test, so the list ends with at
            // least one "aberta".
            for (DateTime fim = ProximaOcorrencia(fechUltimo, diaFech);
                 fim <= fimJanela;
                 fim = ProximaOcorrencia(fim, diaFech))
            {
                var inicio = UltimoFechamentoAte(fim.AddDays(-1), diaFech);
                faturas.Add(new FaturaDoCiclo(
                    De(inicio.AddDays(1)), De(fim), De(VencimentoDaFatura(fim, diaFech, diaVenc)),
                    avulsosDoCartao?.Soma(De(inicio.AddDays(1)), De(fim)) ?? 0m,
                    0m, "aberta"));
                if (fim >= ultimoFechamentoComMovimento)
                    break;
            }

            return faturas;
        });

    public CartaoDesenhado? Desenho(long contaId, string hojeIso) =>
        _timing.Run("FaturaCartao.Desenho", () =>
        {
            var c = _conn.QuerySingleOrDefault<(string? tipo, int? diaFech, int? diaVenc, string? lim)>(
                "SELECT tipo, dia_fechamento, dia_vencimento, CAST(limite AS TEXT) " +
                "FROM conta WHERE id=@contaId",
                new { contaId });
            if (c.tipo != "cartao" || c.diaFech is not { } diaFech ||
                c.diaVenc is not { } diaVenc)
                return null;

            // The limit is read as text and parsed invariantly; null or unparseable becomes null.
            decimal? limite = decimal.TryParse(c.lim, System.Globalization.NumberStyles.Number,
                CultureInfo.InvariantCulture, out var l) ? l : null;
            var saldo = _lanc.SaldoDeHoje(contaId, hojeIso);
            // A negative balance is the amount in use; a positive one counts as 0.
            var usado = Math.Max(0, -saldo);
            var faturas = Faturas(contaId, hojeIso);
            // Pairs each bill with its index so the next bill can be found; with no match the
            // default tuple has a null bill.
            var aberta = faturas.Select((f, i) => (f, i)).FirstOrDefault(x => x.f.Situacao == "aberta");
            // Faturas for a card with both days set returns at least one open bill, so the list is
            // not empty here.
            var fatura = aberta.f ?? faturas[^1];
            FaturaDoCiclo proxima;
            // Without a following bill, one is built for the next cycle with zero purchases and
            // coverage.
            if (aberta.f is not null && aberta.i + 1 < faturas.Count)
                proxima = faturas[aberta.i + 1];
            else
            {
                var fim = DateTime.ParseExact(fatura.FechamentoIso, "yyyy-MM-dd", null);
                var nf = ProximaOcorrencia(fim, diaFech);
                proxima = new FaturaDoCiclo(De(fim.AddDays(1)), De(nf),
                    De(VencimentoDaFatura(nf, diaFech, diaVenc)), 0m, 0m, "aberta");
            }
            // Counts any entry of the account, with no date filter.
            var temMovimento = _conn.ExecuteScalar<long>(
                "SELECT EXISTS(SELECT 1 FROM lancamento WHERE conta_id=@contaId)",
                new { contaId }) == 1;
            // Fração arredondada SÓ na borda da tela — a soma continua sem arredondar.
            var porcento = limite is > 0 ? (int?)Math.Round(usado / limite.Value * 100, MidpointRounding.AwayFromZero) : null;
            // Pending purchases are counted only when the shown bill is open and closes after
            // today, from the later of its start and tomorrow through its closing.
            var (lancar, primeiroLancar, qtdLancar) =
                fatura.Situacao == "aberta" && string.CompareOrdinal(
                    fatura.FechamentoIso, hojeIso) > 0
                    ? ALancarNaJanela(contaId,
                        string.CompareOrdinal(fatura.InicioIso, hojeIso) > 0
                            ? fatura.InicioIso
                            : De(DateTime.ParseExact(hojeIso, "yyyy-MM-dd",
                                null).AddDays(1)),
                        fatura.FechamentoIso)
                    : (0m, null, 0);

            // O pagamento sobrando abate a fatura mostrada e, o que passar dela, a próxima.
            var sobraEncaixada = Math.Max(0m, TresNumeros(contaId, hojeIso).PagamentoSobrando);
            // Example: purchases 300 and leftover 500 give 0 here; the 200 excess then reduces a
            // next bill of 150 to 0.
            var pagamentoNaAberta = Math.Max(0m, fatura.Compras - sobraEncaixada);
            var pagamentoNaAproxima = Math.Max(0m, proxima.Compras
                - Math.Max(0m, sobraEncaixada - Math.Max(0m, fatura.Compras)));
            // Available credit is balance plus limit, null when there is no limit.
            return new CartaoDesenhado(limite, usado, limite is null ? null : saldo + limite.Value,
                porcento, diaFech, diaVenc, fatura, proxima, temMovimento, lancar, primeiroLancar,
                qtdLancar, pagamentoNaAberta,
                pagamentoNaAproxima);
        });

    // Compras avulsas ainda por cair na janela: total, primeiro dia e quantidade de dias.
    private (decimal Total, string? Primeiro, int Qtd) ALancarNaJanela(long contaId,
        string deIso, string ateIso)
    {
        var total = SomaAvulsos(contaId, deIso, ateIso);
        // A zero total returns no dates, even when entries in the window cancel out.
        if (total == 0) return (0m, null, 0);
        var datas = _conn.Query<string>(
            "SELECT DISTINCT COALESCE(data_fatura, data) FROM lancamento WHERE conta_id=@contaId " +
            "AND transferencia_id IS NULL AND COALESCE(data_fatura, data)>=@deIso AND " +
            "COALESCE(data_fatura, data)<=@ateIso AND " + Domain.DataCalendario.SqlLente("data") + " ORDER BY 1",
            new { contaId, deIso, ateIso }).ToList();
        // Qtd counts distinct effective days, not entries.
        return (total, datas.FirstOrDefault(), datas.Count);
    }

    // Pagamentos líquidos (transferências) até uma data.
    private decimal PagamentosLiquidos(long contaId, string ateIso) =>
        Ler("SELECT COALESCE(SUM(CAST(valor AS REAL)),0) FROM lancamento WHERE conta_id=@contaId " +
            "AND transferencia_id IS NOT NULL AND data<=@ateIso AND " + Domain.DataCalendario.SqlLente("data"),
            new { contaId, ateIso });

    /// <summary>
    /// Purchases exclude transfers and are bucketed by effective date; the stored sum is negated,
    /// so negative values count as positive spending, while PagamentosLiquidos keeps the transfer
    /// sign and filters by data.
    /// </summary>
    private decimal SomaAvulsos(long contaId, string deIso, string ateIso) =>
        -Ler("SELECT COALESCE(SUM(CAST(valor AS REAL)),0) FROM lancamento WHERE conta_id=@contaId " +
             "AND transferencia_id IS NULL AND COALESCE(data_fatura, data) >= @deIso AND COALESCE(data_fatura, data) <= @ateIso AND " +
             Domain.DataCalendario.SqlLente("data"), new { contaId, deIso, ateIso });

    /// <summary>
    /// SQLite sums the REAL casts in floating point, and the result is rounded to cents only at the
    /// end.
    /// </summary>
    private decimal Ler(string sql, object p) =>
        Math.Round((decimal)_conn.ExecuteScalar<double>(sql, p), 2);

    // Avulsos do cartão, dia a dia, lidos UMA vez por cascata; a soma de cada
    // ciclo é feita em memória, em ponto-flutuante, e só o total arredonda.
    private sealed class AvulsosDoCartao
    {
        /// <summary>
        /// Must be sorted ascending by day for the binary search; LerAvulsos orders by day.
        /// </summary>
        private readonly List<(string Dia, double Valor)> _dias;

        public AvulsosDoCartao(List<(string Dia, double Valor)> dias) => _dias = dias;

        public decimal Soma(string deIso, string ateIso)
        {
            // Lower bound: a ends at the first index whose day is not before deIso.
            int a = 0, b = _dias.Count;
            while (a < b)
            {
                var m = (a + b) / 2;
                if (string.CompareOrdinal(_dias[m].Dia, deIso) < 0) a = m + 1; else b = m;
            }
            double s = 0;
            // A ordem importa: soma-se por dia, em ordem crescente. Ponto-flutuante
            // não associa: mudar a ordem muda os centavos.
            for (int i = a; i < _dias.Count && string.CompareOrdinal(_dias[i].Dia, ateIso) <= 0; i++)
                s += _dias[i].Valor;
            // Negated like SomaAvulsos so that purchases come out positive.
            return -Math.Round((decimal)s, 2);
        }
    }

    /// <summary>
    /// One row per effective day, already summed, read once per call.
    /// </summary>
    private AvulsosDoCartao LerAvulsos(long contaId) => new(_conn.Query<(string, double)>(
        "SELECT COALESCE(data_fatura, data), SUM(CAST(valor AS REAL)) FROM lancamento " +
        "WHERE conta_id=@contaId AND transferencia_id IS NULL AND " + Domain.DataCalendario.SqlLente("data") +
        " GROUP BY 1 ORDER BY 1", new { contaId }).AsList());

    // Último fechamento no dia dado ou antes dele.
    internal static DateTime UltimoFechamentoAte(DateTime data, int dia)
    {
        // Example: day 31 in a 30-day month clamps to the 30th; if that lands after the date, the
        // previous month's occurrence is used.
        var d = DiaNoMes(data.Year, data.Month, dia);
        return d <= data ? d : DiaNoMes(data.AddMonths(-1).Year, data.AddMonths(-1).Month, dia);
    }

    // Próxima ocorrência ESTRITA.
    internal static DateTime ProximaOcorrencia(DateTime apos, int dia)
    {
        var d = DiaNoMes(apos.Year, apos.Month, dia);
        // A date that falls exactly on the closing day moves to next month's closing.
        return d > apos ? d : DiaNoMes(apos.AddMonths(1).Year, apos.AddMonths(1).Month, dia);
    }
    /// <summary>
    /// Example: closing on the 25th with due day 5 falls due on the 5th of the following month; due
    /// day 28 with closing 20 falls in the same month.
    /// </summary>
    internal static DateTime VencimentoDaFatura(DateTime fechamento, int diaFechamento,
        int diaVencimento) => diaVencimento > diaFechamento
            ? DiaNoMes(fechamento.Year, fechamento.Month, diaVencimento)
            : DiaNoMes(fechamento.AddMonths(1).Year, fechamento.AddMonths(1).Month, diaVencimento);

    /// <summary>
    /// Clamps the day to the month's length, so day 31 in February gives the month's last day.
    /// </summary>
    private static DateTime DiaNoMes(int ano, int mes, int dia) =>
        new(ano, mes, Math.Min(dia, DateTime.DaysInMonth(ano, mes)));

    private static string De(DateTime d) => d.ToString("yyyy-MM-dd");
}
