using System.Globalization;
using System.Text;

namespace BRABELIX.App.Services;

public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>Um valor como a base o guarda: texto invariante; nulo continua nulo.</summary>
    private static string? EmTexto(decimal? valor) => valor?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// O nome na forma de comparar: sem acento, em maiúsculas e só letras e dígitos
    /// («Itaú Unibanco S.A.» vira «ITAUUNIBANCOSA»); nulo vira vazio.
    /// </summary>
    private static string NomeNormal(string? nome)
    {
        var sb = new StringBuilder();
        foreach (var c in (nome ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            var u = char.ToUpperInvariant(c);
            if (u is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(u);
        }
        return sb.ToString();
    }
}
