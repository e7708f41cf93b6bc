namespace BRABELIX.Vocabulario;

/// <summary>
/// A classe do papel a partir do que EXISTE para responder — o valor mobiliário da CVM — em vez
/// de uma heurística de sufixo.
/// </summary>
public static class ClasseDoPapel
{
    /// <summary>De→para DECLARADO — só valores ADMINISTRATIVOS do registro. Vários valores da CVM
    /// caem num mesmo rótulo.</summary>
    private static readonly Dictionary<string, string> DePara = new(StringComparer.Ordinal)
    {
        ["Ações Ordinárias"] = "acao",
        ["Ações Preferenciais"] = "acao",
        ["Units"] = "acao",
        ["BDR"] = "bdr",
        ["Certificados de Depósito de Ações"] = "bdr",
    };

    /// <summary>A classe canônica, ou <c>null</c> quando o valor mobiliário não diz o que é. Um valor
    /// que começa por "BDR" é recibo de ação estrangeira. Quem chama não chuta: deixa o código sem tipo.</summary>
    public static string? De(string valorMobiliario)
    {
        // A null value is treated as empty, so it yields null instead of throwing.
        var chave = (valorMobiliario ?? "").Trim();
        if (chave.Length == 0) return null;
        // Exact ordinal match: accents and case must be the same as the registry text.
        if (DePara.TryGetValue(chave, out var classe)) return classe;
        // Any value beginning with "BDR" that is not in the map is still classified as bdr;
        // anything else stays unclassified.
        return chave.StartsWith("BDR", StringComparison.Ordinal) ? "bdr" : null;
    }

    /// <summary>As classes que o servidor ACEITA — qualquer outra é entrega fora do contrato.</summary>
    public static readonly IReadOnlyList<string> Conhecidas = ["acao", "fii", "etf", "bdr"];

    /// <summary>Se <c>classe</c> é uma das que o servidor aceita.</summary>
    public static bool Aceita(string? classe) => classe is not null && Conhecidas.Contains(classe);
}
