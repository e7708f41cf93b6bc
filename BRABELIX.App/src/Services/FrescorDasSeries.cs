using System.Globalization;
using BRABELIX.Data.Services;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

// Avisa quando uma série de mercado (cotações, Tesouro, taxas, fundos, criptoativos) tem o
// dado mais recente atrasado além da tolerância da sua cadência.
public static class FrescorDasSeries
{
    // Séries com cadência cobrada: nome mostrado no app, tolerância de atraso e se o atraso
    // conta em dias úteis. Dólar e índices ficam de fora.
    private static readonly (string Serie, string Nome, int Tolerancia, bool UsaCalendario)[] Cadencias =
    {
        ("SERIE_COTACAO_B3",     "cotações da B3",   2, true),
        ("SERIE_PRECO_TESOURO",  "Tesouro Direto",   2, true),
        ("SERIE_TAXAS_DIARIAS",  "CDI e SELIC",      2, true),
        ("SERIE_COTACAO_EUA",    "cotações dos EUA", 2, true),
        ("SERIE_COTA_FUNDO",     "cotas de fundos",  3, true),
        ("SERIE_COTACAO_CRIPTO", "criptoativos",     3, false),   // tempo corrido, sem calendário
    };

    // Atraso em dias úteis (ou corridos, para criptoativos) entre a data do dado e hoje;
    // a série entra na lista quando o atraso alcança a tolerância.
    public sealed record Atrasada(string Nome, DateOnly DataDoDado, int Atraso, bool EmDiasUteis);

    // Séries sem cadência cobrada: só o nome mostrado no app.
    private static readonly (string Serie, string Nome)[] OutrasSeries =
    {
        ("CATALOGO_ATIVOS", "catálogo de ativos"),
        ("CATALOGO_FUNDOS", "catálogo de fundos"),
        ("SERIE_INDICES", "índices (IPCA e outros)"),
        ("USD", "dólar"),
        ("avisos_proventos_cvm", "avisos de proventos (CVM)"),
        ("rotulos_publicos", "nomes públicos dos ativos"),
    };

    // Nome legível da série; código desconhecido com sublinhado vira texto em minúsculas.
    public static string NomeDaSerie(string serie)
    {
        foreach (var c in Cadencias)
        {
            // The cadence list is searched first, so a code in both lists takes its name from the
            // cadence list.
            if (c.Serie == serie) return c.Nome;
        }
        foreach (var (Serie, Nome) in OutrasSeries)
        {
            if (Serie == serie) return Nome;
        }
        // Codes without an underscore are returned unchanged, keeping their original case.
        if (!serie.Contains('_')) return serie;
        return serie.Replace('_', ' ').ToLowerInvariant();
    }

    // Dias úteis estritamente entre a data do dado e hoje.
    public static int DiasUteisEntre(DateOnly dado, DateOnly hoje)
    {
        int n = 0;
        // Starts the day after the data and stops before today. If the data date is today or
        // later, the loop never runs and the result is 0.
        for (DateOnly d = dado.AddDays(1); d < hoje; d = d.AddDays(1))
        {
            if (CalendarioFiscal.EhDiaUtil(d)) n++;
        }
        return n;
    }

    // Compara o dado mais recente de cada série com hoje.
    public static IReadOnlyList<Atrasada> Atrasadas(IEnumerable<CarimboDeSerie> carimbos, DateOnly hoje)
    {
        // Only stamps whose DataValor has at least 10 characters count; the first 10 are parsed as
        // yyyy-MM-dd. Unparseable dates drop out, and a series with none keeps DateOnly.MinValue
        // as a marker.
        var maisRecente = carimbos
            .Where(c => c.DataValor is { Length: >= 10 })
            .GroupBy(c => c.Serie, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.Select(c => DateOnly.TryParseExact(c.DataValor![..10], "yyyy-MM-dd",
                         CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    ? (DateOnly?)d
                    : null).Where(d => d.HasValue).Select(d => d!.Value).DefaultIfEmpty(DateOnly.MinValue).Max(),
                StringComparer.Ordinal);

        var fora = new List<Atrasada>();
        foreach (var (serie, nome, tolerancia, usaCalendario) in Cadencias)
        {
            // Series with no stamp or no valid date are skipped, not reported as late.
            if (!maisRecente.TryGetValue(serie, out var dataDoDado) || dataDoDado == DateOnly.MinValue) continue;
            // Both counts exclude the data day and today: data from yesterday gives 0. For crypto,
            // data on the 1st checked on the 5th gives 5 - 1 - 1 = 3, which reaches the tolerance
            // of 3.
            int atraso = usaCalendario ? DiasUteisEntre(dataDoDado, hoje) : hoje.DayNumber - dataDoDado.DayNumber - 1;
            if (atraso >= tolerancia) fora.Add(new Atrasada(nome, dataDoDado, atraso, usaCalendario));
        }
        return fora;
    }

    // Micro-frase com as séries paradas.
    public static string Frase(IReadOnlyList<Atrasada> atrasadas)
    {
        if (atrasadas.Count == 0) return "";
        // The prefix starts with a separator so the phrase can be appended to other text. An empty
        // list returns an empty string, so nothing is appended.
        string prefixo = atrasadas.Count == 1 ? " · parada: " : " · paradas: ";
        return prefixo + string.Join(", ",
            atrasadas.Select(a => a.Nome + " (dado de " + a.DataDoDado.ToString("dd/MM", CultureInfo.InvariantCulture) + ")"));
    }
}
