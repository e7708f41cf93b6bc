using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace BRABELIX.Vocabulario;

/// <summary>
/// A data do domínio: ISO (aaaa-mm-dd) no banco e nos serviços, dd/mm/aaaa na tela. Uma só regra
/// de leitura e de escrita para todas as telas.
/// </summary>
public static class DataDoDominio
{
    private static readonly string[] FormatosDigitados = ["dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd"];

    /// <summary>
    /// A data ISO como a tela a mostra (dd/mm/aaaa). Um texto que não é data ISO volta como veio;
    /// null volta null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(iso))]
    public static string? ParaTela(this string? iso)
    {
        if (iso is null) return null;
        // Only the first ten characters are read, so a stored "yyyy-MM-ddTHH:mm" shows its day.
        var dia = iso.Length >= 10 ? iso[..10] : iso;
        return DateOnly.TryParseExact(dia, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : iso;
    }

    /// <summary>
    /// A data digitada (dd/mm/aaaa, ou já em ISO) em ISO; null quando está em branco ou não é uma
    /// data do calendário.
    /// </summary>
    public static string? LerParaIso(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        return DateOnly.TryParseExact(texto.Trim(), FormatosDigitados, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// A recusa de uma data digitada, pelo FORMATO: null quando está em branco (o campo é
    /// facultativo) ou quando lê; senão, a mensagem para a tela, com o nome do campo.
    /// </summary>
    public static string? RecusaDigitada(string? texto, string campo) =>
        string.IsNullOrWhiteSpace(texto) || LerParaIso(texto) is not null
            ? null
            : $"A {campo} «{texto.Trim()}» não é uma data: use dd/mm/aaaa (por exemplo, 31/01/2026).";
}
