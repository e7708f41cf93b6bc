using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BRABELIX.App.Services;

/// <summary>Teclas de acesso dos itens do menu: a primeira letra livre do rótulo, sem repetir uma letra dentro do mesmo menu.</summary>
public static class LetrasDeAcesso
{
    // O “Sair” encerra a sessão: a tecla é letra fixa e não pode ser disputada por outro item.
    private const string Sair = "Sair";

    /// <summary>Para cada rótulo, o texto já com o «_» antes da tecla de acesso (no rótulo do «Sair», antes da primeira letra).</summary>
    public static IReadOnlyList<string> ComAcesso(IEnumerable<string> rotulos)
    {
        // Letters are compared after Normalizar, so "é" and "E" count as the same key in this set.
        var usadas = new HashSet<char>();
        var resultado = new List<string>();
        // The list is walked twice (Contains, then foreach); materializing avoids enumerating a
        // lazy source twice.
        var lista = rotulos as IReadOnlyList<string> ?? rotulos.ToList();
        var temSair = lista.Contains(Sair);
        // Reserving "S" before the loop keeps any earlier label from taking it, so "Sair" always
        // gets its first letter.
        if (temSair) usadas.Add(Normalizar(Sair[0]));
        foreach (var rotulo in lista)
        {
            // O «Sair» leva o «_» antes da primeira letra, já reservada para ele (“_Sair”).
            if (temSair && rotulo == Sair)
            {
                resultado.Add("_" + Escapar(rotulo));
                continue;
            }
            var i = IndiceDaLetra(rotulo, usadas);
            // No free letter: the label goes out without an access key but still escaped.
            if (i < 0) { resultado.Add(Escapar(rotulo)); continue; }
            usadas.Add(Normalizar(rotulo[i]));
            // Example: "Abrir" with "A" used gives "A_brir"; any literal "_" in the label is
            // doubled so it is not read as a key marker.
            resultado.Add($"{Escapar(rotulo[..i])}_{Escapar(rotulo[i..])}");
        }
        return resultado;
    }

    /// <summary>A tecla de acesso do rótulo, sem clash com as já usadas no menu; <c>null</c> se não houver letra livre.</summary>
    public static char? Letra(string rotulo, ISet<char> usadas)
    {
        var i = IndiceDaLetra(rotulo, usadas);
        return i < 0 ? null : Normalizar(rotulo[i]);
    }

    private static int IndiceDaLetra(string rotulo, ISet<char> usadas)
    {
        for (var i = 0; i < rotulo.Length; i++)
        {
            var c = rotulo[i];
            if (!char.IsLetter(c)) continue;
            if (!usadas.Contains(Normalizar(c))) return i;
        }
        return -1;
    }

    // Sem acento e em maiúscula: “é” e “E” compartilham a tecla “E”.
    private static char Normalizar(char c)
    {
        // Decomposes to FormD and keeps the first non-mark character; if none exists, the original
        // character is used.
        var semAcento = c.ToString().Normalize(NormalizationForm.FormD)
            .FirstOrDefault(x => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(x)
                != System.Globalization.UnicodeCategory.NonSpacingMark);
        return char.ToUpperInvariant(semAcento == default ? c : semAcento);
    }

    /// <summary>
    /// A doubled "_" shows as a literal underscore instead of marking an access key.
    /// </summary>
    private static string Escapar(string s) => s.Replace("_", "__");
}
