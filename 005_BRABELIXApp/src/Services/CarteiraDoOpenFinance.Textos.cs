using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BRABELIX.App.Services;

public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>
    /// A conferência do título que a leitura ligou ao que você já tinha informado (uma aplicação da
    /// declaração ou lançada à mão, não nascida do Open Finance); nula quando o título não está ligado
    /// a uma aplicação assim.
    /// </summary>
    public Conferencia? ConferenciaDaLeitura(JsonElement inv, string conector, long? pessoa)
    {
        var id = S(inv, "id") ?? "";
        if (id.Length == 0 || _vinculos.Obter("of-inv:" + id) is not { } v || v.tipo != "aplicacao"
            || !_vinculos.AlvoExiste(v.tipo, v.alvoId) || DoOpenFinance(v.alvoId)) return null;
        return ConferirInvestimento(inv, conector, pessoa);
    }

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
