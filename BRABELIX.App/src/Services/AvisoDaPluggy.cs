using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>
/// A frase da Pluggy para quem lê: «A Pluggy informa: «Institution downtime» (AVISO, INTERMITENTE, desde 07/12/2025); «Likely high response time» (AVISO, INTERMITENTE, desde 04/06/2024). Consulta às 16:24 de 15/07/2026.» Sem incidente ninguém imprime, mensagem de mentira nem — não é instituição reportada fora do ar (NOT_ON_BEHALF_OF_USER). Extraído da view para ser alcançado pelo teste; hora neutra (verbo presente: não sabe afirmar que a instituição pode voltar).
/// O painel copia a mensagem do estado como está e acrescenta a frase no fim; o código nunca vira fala de atendente.
/// </summary>
public static class AvisoDaPluggy
{
    /// <summary>
    /// A frase sobre a causa — em cima do que a Pluggy guardou, sem encurtar nem trocar palavra. Vazia quando não há incidente.
    /// </summary>
    public static string Frase(IReadOnlyList<IncidenteOf>? incidentes)
    {
        // Null and an empty list both produce an empty string, which the two wrappers below use as
        // their "no incident" signal.
        if (incidentes is not { Count: > 0 })
        {
            return "";
        }

        // Title, severity and state are printed as stored; a missing or unparsable start date only
        // drops the ", desde" part instead of the whole report.
        List<string> relatos = incidentes
            .Select(i => $"«{i.Titulo}» ({i.Gravidade}, {i.Estado})" + (Data(i.Desde) is { } d ? $", desde {d}" : ""))
            .ToList();
        // Only the first incident with a parsable ConsultadoEm supplies the time; if none parses,
        // the closing sentence is left out.
        string? hora = incidentes.Select(i => Hora(i.ConsultadoEm)).FirstOrDefault(h => h is not null);
        return "A Pluggy informa: " + string.Join("; ", relatos) + "." +
               (hora is null ? "" : " Consulta às " + hora + ".");
    }

    /// <summary>
    /// O antes dos dois painéis que atualizam. Vazio quando não há incidente — nunca manifesta a causa de uma recusa que só quem decide sabe de que tipo é (quem decide já junta a frase).
    /// </summary>
    public static string AntesDeAtualizar(string instituicao, IReadOnlyList<IncidenteOf>? incidentes)
    {
        string frase = Frase(incidentes);
        return frase is { Length: > 0 }
            ? $"{instituicao}: {frase} A atualização segue; se algo não vier, a causa é da instituição ou da Pluggy, não sua."
            : "";
    }

    /// <summary>
    /// O depois, quando a atualização falha em cima de um incidente: a tela da falha manifesta a causa de quem sabe. Vazio sem incidente.
    /// </summary>
    public static string CausaDaFalha(IReadOnlyList<IncidenteOf>? incidentes)
    {
        string frase = Frase(incidentes);
        return frase is { Length: > 0 }
            ? $" A causa é da instituição ou da Pluggy, não sua: {frase}"
            : "";
    }

    /// <summary>
    /// Strings without an offset are taken as UTC, then shown in the machine's local time, so a
    /// late-UTC timestamp can display as the next local day.
    /// </summary>
    private static string? Data(string iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset data)
            ? data.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Same UTC assumption as Data; the output carries hour, minute, day and month but no year,
    /// e.g. "16:24 de 15/07".
    /// </summary>
    private static string? Hora(string iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset data)
            ? data.ToLocalTime().ToString("HH:mm 'de' dd/MM", CultureInfo.InvariantCulture)
            : null;
}
