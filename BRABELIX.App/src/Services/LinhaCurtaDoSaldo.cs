using System.Data;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A linha do saldo do card — os últimos dias da conta, até hoje.
///
/// Por que reconstituir para trás e não fotografar: o app não guarda saldo — guarda lançamento, e o
/// saldo é a soma deles. Andando para trás a partir do saldo de hoje, cada dia anterior é o saldo do
/// dia seguinte menos os lançamentos daquele dia.
///
/// Conta sem lançamento nenhum, ou cujo primeiro lançamento é depois de hoje, fica sem série. Os dias
/// anteriores ao primeiro lançamento da conta ficam em TRAÇO (sem valor), e não em zero.
/// </summary>
public static class LinhaCurtaDoSaldo
{
    /// <param name="saldoDeHoje">
    /// O saldo LIVRE de cada conta, já calculado pelo escopo — NÃO o "total da conta". Por isso o
    /// primeiro passo para trás devolve o que a instituição já tinha realizado na conta.
    /// </param>
    public static IReadOnlyDictionary<long, IReadOnlyList<PontoDaSerie>> Series(
        SqliteConnection conn,
        IReadOnlyDictionary<long, decimal> saldoDeHoje,
        string hojeIso,
        int dias = 90)
    {
        // The dictionary that is returned: it stays empty on any early exit, and each account with
        // a series is added to it at the end of its loop.
        var vazio = new Dictionary<long, IReadOnlyList<PontoDaSerie>>();
        if (saldoDeHoje.Count == 0
            || !DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out DateTime hoje))
        {
            return vazio;
        }

        // With dias = 90 the series has 91 points, inicio plus 90 days through today inclusive.
        var inicio = hoje.AddDays(-dias);
        string inicioIso = inicio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Dictionary<long, string> primeiraDeCada;
        List<(long conta, string data, decimal valor)> lancamentos;
        try
        {
            // The first date is taken over all of the account's entries, not just those in the
            // window, so the dash only covers days before the account's real start.
            primeiraDeCada = conn
                .Query<(long conta, string primeira)>(
                    "SELECT conta_id, MIN(data) FROM lancamento WHERE "
                    + DataCalendario.SqlLente("data") + " GROUP BY conta_id")
                .ToDictionary(x => x.conta, x => x.primeira);

            // Só o que cai na janela (inicio, hoje] e pertence a uma conta com saldo conhecido. Tudo
            // que é depois de hoje fica de fora: o ponto de hoje já é `saldoDeHoje`.
            lancamentos = conn
                .Query<(long conta, string data, decimal valor)>(
                    "SELECT conta_id, data, valor FROM lancamento WHERE "
                    + "data > @inicioIso AND data <= @hojeIso", new { inicioIso, hojeIso })
                .Where(x => DataCalendario.EhValida(x.data) && saldoDeHoje.ContainsKey(x.conta))
                .ToList();
        }
        catch (SqliteException)
        {
            return vazio; // banco antigo sem a coluna — calcula sem a série.
        }

        // O que a instituição já realizou em cada conta: o saldo livre de hoje já o descontou, então o
        // primeiro passo para trás o devolve.
        var realizadoDaInstituicao = RealizadoDaInstituicao.SomaPorConta(conn, hojeIso);

        // Per account and day, the day's entries are summed. Keys are compared ordinal, like the
        // ISO dates built below.
        var porConta = lancamentos
            .GroupBy(x => x.conta)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(x => x.data)
                      .ToDictionary(d => d.Key, d => d.Sum(x => x.valor), StringComparer.Ordinal));

        foreach (var (conta, valor) in saldoDeHoje)
        {
            // Conta sem lançamento nenhum, ou cuja primeira data é depois de hoje, fica de fora: o
            // traço cobre.
            if (!primeiraDeCada.TryGetValue(conta, out string? primeira)
                || string.CompareOrdinal(primeira, hojeIso) > 0)
            {
                continue;
            }
            // porDia stays null when the account has no entries in the window, so its line is flat
            // at today's balance.
            porConta.TryGetValue(conta, out var porDia);

            var valores = new decimal?[dias + 1];
            decimal saldo = valor;
            // The walk runs from today back to inicio. Each day's point is recorded before that
            // day's entries are subtracted, so it is the balance at the end of that day.
            for (int i = dias; i >= 0; i--)
            {
                string dia = inicio.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Days before the first entry get null rather than zero. Ordinal comparison works
                // because both are yyyy-MM-dd.
                valores[i] = string.CompareOrdinal(dia, primeira) >= 0 ? saldo : null;
                // Today's point is stored before this, so the institution's realized amount only
                // affects the earlier days.
                if (i == dias)
                {
                    saldo -= realizadoDaInstituicao.GetValueOrDefault(conta);
                }
                if (porDia is not null && porDia.TryGetValue(dia, out decimal doDia))
                {
                    saldo -= doDia;
                }
            }

            // Points are emitted in ascending date order, from index 0 (inicio) up to index dias
            // (today).
            vazio[conta] = Enumerable.Range(0, dias + 1)
                .Select(i => new PontoDaSerie(
                    inicio.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    valores[i], Parcial: false))
                .ToList();
        }

        return vazio;
    }
}
