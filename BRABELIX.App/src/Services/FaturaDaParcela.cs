using System.Globalization;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// Numa leitura por competência as compras em cartão aparecem como lançamento da FATURA. Para que o dono
/// veja a parcela e saiba o caminho de volta, escrevemos a fatura em que cada parcela foi cobrada.
///
/// Esta classe é a COMPUTAÇÃO — quais parcelas têm fatura e qual é a fatura de cada uma. O TEXTO é de quem
/// chama, porque ele é diferente conforme o lugar.
/// </summary>
public static class FaturaDaParcela
{
    /// <summary>"fatura de abril/2025".</summary>
    public static string NomeDaFatura(string vencimentoIso)
    {
        // Throws FormatException when the due date is not exactly yyyy-MM-dd; the month name comes
        // from pt-BR, so it is lowercase Portuguese.
        var d = DateTime.ParseExact(vencimentoIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"fatura de {d.ToString("MMMM", Br)}/{d:yyyy}";
    }

    /// <summary>
    /// Para cada parcela, o nome da fatura em que ela foi cobrada — chave <c>long</c>, que é o <c>Id</c>.
    /// Parcelas de conta cujas faturas não se deixam ler, ou que não caem em nenhuma fatura, ficam de fora
    /// — e aí o rótulo continua como está.
    /// </summary>
    public static IReadOnlyDictionary<long, string> DasParcelas(
        SqliteConnection conn, IEnumerable<Lancamento> parcelas, string hojeIso)
    {
        var antes = new Dictionary<long, string>();
        // An unparseable today, or a year below 2, yields an empty map, and every label stays as
        // it is.
        if (!DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hoje)
            || hoje.Year < 2)
        {
            return antes;
        }

        var faturas = new FaturaCartaoService(conn);
        foreach (var grupo in parcelas.GroupBy(l => l.ContaId))
        {
            IReadOnlyList<FaturaDoCiclo> ciclo;
            // One bad account only drops that account's instalments; the loop goes on with the
            // next account.
            try { ciclo = faturas.Faturas(grupo.Key, hojeIso); }
            catch (Exception ex) when (ex is SqliteException or FormatException or ArgumentOutOfRangeException)
            {
                continue;
            }

            foreach (var l in grupo)
            {
                // The first cycle that contains the instalment wins, so cycle order decides any
                // overlap.
                var fatura = ciclo.FirstOrDefault(f => f.Contem(l.Data, l.DataFatura));
                if (fatura is not null)
                {
                    antes[l.Id] = NomeDaFatura(fatura.VencimentoIso);
                }
            }
        }
        return antes;
    }

    private static readonly CultureInfo Br = new("pt-BR");
}
