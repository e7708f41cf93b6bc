using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

/// <summary>
/// Tira da frase de origem a norma entre parênteses («(Lei nº …; art. …)»),
/// deixando só o texto que interessa na tela.</summary>
public static class FraseSemNorma
{
    /// <summary>Um parêntese que abre com palavra da norma — «IN», «Lei», «RIR»,
    /// «art.» — até o seu fecho.</summary>
    private static readonly Regex ParenteseDeNorma = new(@"\s*\(" +
        @"(?:IN RFB|IN \d|Lei |Lei\.|RIR|art\.|arts\.)[^()]*\)",
        RegexOptions.CultureInvariant);

    /// <summary>Uma norma depois de «;» dentro do parêntese, até antes do fecho.</summary>
    private static readonly Regex CaudaDeNorma = new(@";\s*(?:IN RFB|IN \d|Lei |RIR|art\.|arts\.)" +
        @"[^()]*(?=\))", RegexOptions.CultureInvariant);

    /// <summary>A frase sem a norma. <see cref="string.Empty" /> para o que não tem frase.</summary>
    public static string Curta(string frase)
    {
        // Both null and empty give "", so callers always get a string back.
        if (string.IsNullOrEmpty(frase)) return "";
        // Tails are removed first: with "(texto; Lei nº 1)" the "; Lei nº 1" goes and "(texto)"
        // stays, because that parenthesis doesn't start with a legal word.
        string semCauda = CaudaDeNorma.Replace(frase, "");
        string limpa = ParenteseDeNorma.Replace(semCauda, "");
        // Closes the space left before punctuation, so "valor (Lei x)." becomes "valor.".
        return Regex.Replace(limpa, @"\s+([.,;])", "$1").Trim();
    }
}
