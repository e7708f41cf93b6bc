using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

/// <summary>
/// Mascara o CPF que um texto traz, deixando só os dois últimos dígitos: nenhuma
/// mensagem visível carrega os 11 dígitos.
/// </summary>
public static class TextoSemDocumento
{
    // Onze dígitos seguidos, sem dígito antes nem depois.
    private static readonly Regex OnzeDigitos = new("(?<!\\d)\\d{11}(?!\\d)", RegexOptions.Compiled);

    /// <summary>
    /// Null and empty strings come back unchanged; runs of 10 or 12 or more digits are never masked
    /// because of the lookarounds.
    /// </summary>
    public static string? Mascarar(string? texto)
        => string.IsNullOrEmpty(texto) ? texto : OnzeDigitos.Replace(
            texto,
            m => "***.***.***-" + m.Value[^2..]);
}
