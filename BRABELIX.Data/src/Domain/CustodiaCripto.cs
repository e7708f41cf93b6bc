namespace BRABELIX.Data.Domain;

/// <summary>
/// Onde o cripto fica: NACIONAL, com exchange ou custodiante no Brasil; EXTERIOR, com exchange ou
/// custodiante fora do Brasil; PROPRIA, em carteira própria, sem intermediário.
/// </summary>
public static class CustodiaCripto
{
    public const string Nacional = "nacional";
    public const string Exterior = "exterior";
    public const string Propria = "propria";

    public static readonly IReadOnlyList<string> Todas = new[] { Nacional, Exterior, Propria };

    /// <summary>
    /// An unknown code comes back unchanged as its own label.
    /// </summary>
    public static string Rotulo(string codigo) => codigo switch
    {
        Nacional => "Nacional — exchange ou custodiante no Brasil (isenção de 35 mil/mês)",
        Exterior => "Exterior — exchange ou custodiante fora do Brasil (Lei 14.754: 15%, sem isenção)",
        Propria => "Carteira própria — autocustódia, sem intermediário",
        _ => codigo,
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "Nacional" returns false. Null also returns false.
    /// </summary>
    public static bool Existe(string? codigo) => codigo is not null && Todas.Contains(codigo);
}
