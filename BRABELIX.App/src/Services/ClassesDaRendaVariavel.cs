namespace BRABELIX.App.Services;

/// <summary>As classes em que uma carteira de renda variável se abre no espelho da declaração, e a ordem em que aparecem.</summary>
public static class ClassesDaRendaVariavel
{
    /// <summary>
    /// These labels are both the text shown and the keys that PosicaoDe compares by exact string
    /// equality, so renaming one changes the sort order unless Ordem uses the same constant.
    /// </summary>
    public const string Acoes = "Ações";
    public const string Fiis = "FIIs";
    public const string Etfs = "ETFs";
    public const string Bdrs = "BDRs";
    public const string Stocks = "Stocks (exterior)";
    public const string Reits = "REITs";
    public const string EtfsNoExterior = "ETFs no exterior";
    public const string Cripto = "Cripto";
    public const string Outros = "Outros";

    /// <summary>A ordem em que as classes aparecem no espelho da declaração: a carteira brasileira, depois o exterior.</summary>
    public static readonly IReadOnlyList<string> Ordem =
    [
        Acoes, Fiis, Etfs, Bdrs, Stocks, Reits, EtfsNoExterior, Cripto, Outros
    ];

    /// <summary>A classe da declaração para uma classe do cadastro da B3; o que não é ação, FII, ETF nem BDR cai em Outros.</summary>
    public static string DaB3(string classe) => classe switch
    {
        "acao" => Acoes, "fii" => Fiis, "etf" => Etfs, "bdr" => Bdrs, _ => Outros
    };

    /// <summary>A classe da declaração de um ativo de fora do Brasil: fundo e ETF, REIT, cripto; o resto é tratado como ação.</summary>
    public static string DoExterior(string tipo) => (tipo ?? "").Trim().ToLowerInvariant() switch
    {
        "fundo" or "etf" => EtfsNoExterior,
        "reit" => Reits,
        "cripto" => Cripto,
        _ => Stocks,
    };

    /// <summary>A posição de uma classe na ordem do espelho; a que não consta vai para o fim.</summary>
    public static int PosicaoDe(string classe)
    {
        // A linear scan is enough for nine entries. Only the first match counts, so Ordem must not
        // repeat a label.
        for (var i = 0; i < Ordem.Count; i++)
            if (Ordem[i] == classe) return i;

        // An unlisted class gets Count (9), placing it after Outros (8) rather than mixing with a
        // known class.
        return Ordem.Count;
    }
}
