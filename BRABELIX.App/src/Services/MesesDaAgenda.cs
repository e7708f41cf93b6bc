using System.Globalization;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>
/// Os subtítulos dos meses da agenda: o nome do mês, quantos compromissos tem e quanto está em aberto.
/// </summary>
public static class MesesDaAgenda
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Subtítulo por mês (<c>yyyy-MM</c>) dos previstos com data.</summary>
    public static IReadOnlyDictionary<string, string> Subtitulos(IEnumerable<Previsto> previstos)
    {
        var subtitulos = new Dictionary<string, string>(StringComparer.Ordinal);
        // Dates shorter than seven characters are dropped; the first seven characters are taken as
        // yyyy-MM without checking, so any malformed prefix becomes its own key.
        foreach (var mes in previstos.Where(p => (p.Data ?? "").Length >= 7).GroupBy(p => p.Data!.Substring(0, 7)))
        {
            // Items of type "agenda" are counted as commitments but add nothing to the open
            // amount, and neither do settled items.
            var emAberto = mes.Where(p => !p.Baixado && p.Tipo != "agenda").Sum(p => p.Valor);
            // An unparseable key falls back to the raw text; "2024-03" becomes "março de 2024".
            var nome = DateTime.TryParseExact(mes.Key + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var inicio)
                ? inicio.ToString("MMMM 'de' yyyy", Br)
                : mes.Key;
            subtitulos[mes.Key] =
                $"{nome} · {Plural.De(mes.Count(), "compromisso", "compromissos")} · em aberto: {emAberto.ToString("N2", Br)}";
        }
        return subtitulos;
    }
}
