namespace BRABELIX.Data.Domain;

/// <summary>Renda fixa isenta de IR para pessoa física: LCI/LCA pelo tipo; CRI, CRA, debênture incentivada e isenção declarada pelo produto.</summary>
public static class RendaFixaIsenta
{
    /// <summary>
    /// These values are also written raw into Sql, so they must contain no quotes. EhIsentaPf
    /// compares them exactly, with no trimming or case folding.
    /// </summary>
    public const string DebentureIncentivada = "debenture_incentivada";
    public const string DeclaradaIsenta = "isenta_0403_declarada";

    /// <summary>Isenta para PF pelo tipo ou pelo produto.</summary>
    public static bool EhIsentaPf(string? tipo, string? produto) =>
        tipo is "lci" or "lca" || produto is "cri" or "cra" or DebentureIncentivada or DeclaradaIsenta;

    /// <summary>O mesmo predicado em SQL, sobre o alias da tabela informado.</summary>
    public static string Sql(string alias) =>
        $"({alias}.tipo IN ('lci','lca') OR COALESCE({alias}.produto,'') IN ('cri','cra','{DebentureIncentivada}','{DeclaradaIsenta}'))";

    /// <summary>Subtipo que começa com <c>DEBENTURE</c>.</summary>
    public static bool EhDebenture(string? subtipo) => (subtipo ?? "").Trim().ToUpperInvariant().StartsWith("DEBENTURE");

    /// <summary>Produto isento a partir do subtipo do título — CRI e CRA; os demais, nulo.</summary>
    public static string? ProdutoDoSubtipo(string? subtipo) => (subtipo ?? "").Trim().ToUpperInvariant() switch
    {
        "CRI" => "cri",
        "CRA" => "cra",
        _ => null,
    };
}
