using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O expurgo que a fonte manda junto de um bloco de cotações: um serviço (provedor) cujas cotações
/// desde uma data não valem. As cotações trazidas por ele nesse período saem da base (as informadas
/// à mão ficam); a frase diz o que saiu.
/// </summary>
public static class ExpurgoDeProvedor
{
    /// <summary>Aplica os expurgos do bloco até o dia <paramref name="hojeIso"/>; <c>null</c> quando nada saiu.</summary>
    public static string? Aplicar(SqliteConnection conn, IReadOnlyList<ExpurgoRemoto>? expurgos, string hojeIso)
    {
        if (expurgos is not { Count: > 0 }) return null;
        var frases = new List<string>();
        foreach (var e in expurgos)
        {
            if (string.IsNullOrWhiteSpace(e.Provedor) || string.IsNullOrWhiteSpace(e.Desde)
                || string.CompareOrdinal(e.Desde, hojeIso) > 0) continue;
            try
            {
                var saiu = conn.Execute(
                    "DELETE FROM cotacao_local WHERE fonte='snapshot' AND provedor=@provedor AND data>=@desde",
                    new { provedor = e.Provedor.Trim(), desde = e.Desde });
                if (saiu > 0)
                    frases.Add($"{Plural.De(saiu, "cotação", "cotações")} de {e.Provedor.Trim()} desde {BRABELIX.Vocabulario.DataDoDominio.ParaTela(e.Desde)}");
            }
            catch (SqliteException ex)
            {
                RegistroDeFalhas.Gravar(ex, "cotações: expurgo");
            }
        }
        return frases.Count == 0
            ? null
            : "A fonte avisou que estas cotações não valiam e elas saíram da base: " + string.Join("; ", frases)
              + ". A próxima atualização traz as corretas.";
    }
}
