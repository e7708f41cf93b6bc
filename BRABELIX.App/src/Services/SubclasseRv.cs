/*
 * Classifies a variable-income ticker into one of four subclass constants. It normalizes the
 * ticker, splits a four-character root from the suffix, then checks in order: the fixed-income ETF
 * roots, fund-like classes, a registered conversion, and the share suffix. The class is stateless.
 */
namespace BRABELIX.App.Services;

/// <summary>Subclasse do ativo de renda variável, pelo sufixo do ticker e pela classe do ativo.</summary>
public static class SubclasseRv
{
    public const string Comum       = "";
    public const string EtfRendaFixa = "etf_rf";
    public const string Unit        = "unit";
    public const string Direito     = "direito";

    private static readonly HashSet<string> EtfsDeRendaFixa = new(StringComparer.OrdinalIgnoreCase)
    {
        "BDAP", "FIXA", "SELI", "BOL5", "BPRE", "BLFT", "AMAB", "PACC", "PACL", "PACG", "LTNB",
        "MARG", "PFJR", "AUPO", "AREA", "DEBB", "SFIX", "WEJR", "LIQB", "MIDB", "LFIN", "PACB",
        "LLFT", "GPOS", "GPCA", "IMBB", "B5MB", "10BK", "03BK", "3PRE", "POSB", "GLFT", "GICP",
        "LFTB", "NTNS", "LFTS", "NTNF", "LFIX", "IMAB", "B5P2", "IB5M", "IRFM", "IDKA", "T10R",
        "5PRE", "CDIB", "LFTI", "LTMG", "NCDI", "HYBR", "HGBR", "NLFA", "LLBR", "NB10", "NB02",
        "NB05", "PHIP", "LFTX", "XB30", "XB35", "XB45", "XB50", "XB60", "XCDI", "PREX", "XF33",
        "XF37", "LTBX",
    };

    /// <summary>Subclasse de um ticker — <c>conversaoRegistrada</c> quando o papel já é a ação em que virou.</summary>
    public static string De(string ticker, string classe, bool conversaoRegistrada = false)
    {
        // A null ticker becomes empty, and uppercasing lets the ordinal "F" check below match a
        // lowercase f.
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        // A trailing F is dropped only past five characters, e.g. "PETR4F" becomes "PETR4" while
        // "ABCDF" stays.
        if (t.EndsWith("F", StringComparison.Ordinal) && t.Length > 5)
            t = t[..^1];

        // Anything shorter than five characters has no suffix.
        if (t.Length < 5) return Comum;

        var radical = t[..4];
        var sufixo  = t[4..];

        // This runs before the class checks, so "IMAB11" is etf_rf whatever the classe.
        if (sufixo == "11" && EtfsDeRendaFixa.Contains(radical))
            return EtfRendaFixa;

        // Only fii can give Direito here, via suffixes 12–14.
        if (classe is "fii" or "etf" or "bdr")
            return sufixo is "12" or "13" or "14" && classe == "fii" ? Direito : Comum;

        if (conversaoRegistrada) return Comum;
        if (classe != "acao") return Comum;

        return sufixo switch
        {
            "11"                                          => Unit,
            "14" or "13" or "10" or "9" or "2" or "1" or "12" => Direito,
            _                                             => Comum,
        };
    }
}
