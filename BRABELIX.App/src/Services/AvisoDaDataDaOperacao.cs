using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>
/// O alerta da data da operação: data futura e data em dia sem pregão — debaixo do campo, em tempo real (palavras que o
/// painel copia e entende). Sem data, formato errado ou o que não é apavora: em branco. Extraído para o teste alcançar
/// qualquer culture do host.
/// </summary>
public static class AvisoDaDataDaOperacao
{
    /// <summary>
    /// <paramref name="temPregao"/> é da classe <see cref="ClasseDoAtivo"/> (a UI pergunta por classe); cripto e cambial passam true — cripto
    /// circula todo dia e cambial vale todo dia útil: só o fim de semana avisa, a lista de feriados de cada um varia.
    /// </summary>
    public static string De(string iso, string hojeIso, bool temPregao = true)
    {
        // Exact invariant parsing keeps the result the same under any host culture; empty, null or
        // malformed input yields no warning rather than an error.
        if (!DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly data))
        {
            return "";
        }

        // Formatting with InvariantCulture keeps the slashes literal, e.g. 2025-03-08 becomes
        // 08/03/2025 whatever the host culture.
        string br = data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // A future date wins over the weekend check, so a future Saturday shows only the future
        // warning; an unparsable today skips this check and falls through to the weekend one.
        if (DateOnly.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly hoje) && data > hoje)
        {
            return $" Atenção: {br} é uma data futura. Confira o ano; a posição só conta isto quando a data chegar.";
        }

        // Only weekends are checked; holidays are never flagged, and temPregao false suppresses
        // the weekend warning entirely.
        if (temPregao && (data.DayOfWeek == DayOfWeek.Saturday || data.DayOfWeek == DayOfWeek.Sunday))
        {
            return $" Atenção: {br} caiu em {(data.DayOfWeek == DayOfWeek.Saturday ? "um sábado" : "um domingo")}, dia sem pregão. Confira a data.";
        }

        return "";
    }
}
