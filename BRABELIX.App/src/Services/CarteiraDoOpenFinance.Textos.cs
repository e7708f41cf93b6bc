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
    public Conferencia? ConferenciaDaLeitura(JsonElement inv, string? conector, long? pessoa)
    {
        var id = S(inv, "id") ?? "";
        if (id.Length == 0 || string.IsNullOrWhiteSpace(conector)) return null;
        // Already linked (to something that still exists): nothing to recognise, nothing written.
        if (_vinculos.Obter("of-inv:" + id) is { } v && _vinculos.AlvoExiste(v.Item1, v.Item2)) return null;
        // Exactly one application the person typed in, similar and in the same currency; none or
        // several stay for the person to choose.
        var candidatas = AplicacoesQueCombinam(inv, conector, pessoa).Where(a => a.Parecida && a.MesmaMoeda).ToList();
        if (candidatas.Count != 1) return null;
        LigarAAplicacao(inv, candidatas[0].Id);
        // LigarAAplicacao answers with a message also when it refuses; only a link actually written
        // gives a new verdict.
        if (_vinculos.Obter("of-inv:" + id) is not { } ligado || !_vinculos.AlvoExiste(ligado.Item1, ligado.Item2))
            return null;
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
