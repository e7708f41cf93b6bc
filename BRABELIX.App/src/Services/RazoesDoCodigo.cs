/*
 * Sorts server reason strings: "judged" means the reason is a known one, and "needs another" is a
 * subset meaning the code cannot be retried.
 */
namespace BRABELIX.App.Services;




public static class RazoesDoCodigo
{





    static readonly HashSet<string> Julgadas = new(StringComparer.Ordinal)
    {
        "codigo-errado", "expirado", "usado", "tentativas", "travado", "prova-invalida",
        "email-invalido", "muitas-tentativas",
    };





    /// <summary>
    /// Every entry is also in Julgadas, so PrecisaDeOutro true implies ServidorJulgou true.
    /// </summary>
    static readonly HashSet<string> Esgotadas = new(StringComparer.Ordinal)
    {
        "usado", "expirado", "tentativas", "travado",
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive; null or unknown reasons give false.
    /// </summary>
    public static bool ServidorJulgou(string razao) => razao is not null && Julgadas.Contains(razao);
    public static bool PrecisaDeOutro(string razao) => razao is not null && Esgotadas.Contains(razao);
}
