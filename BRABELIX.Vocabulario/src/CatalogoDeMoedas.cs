namespace BRABELIX.Vocabulario;

/// <summary>Uma moeda do catálogo do sistema — ISO 4217 + país ISO 3166-1 alpha-2.
/// Os ÍNDICES da lista são o salvo na preferência <c>SIS_MOEDA_BASE</c>;
/// a posição dos itens NÃO pode mudar sem migrar as preferências salvas.</summary>
public sealed record MoedaDoCatalogo(string Iso, string Nome, string PaisIso2)
{
    /// <summary>O que o checkbox exibe: ISO + nome, nunca só o código.</summary>
    public string Rotulo => $"{Iso} — {Nome}";
}

/// <summary>
/// Unknown or blank ISO codes map to index 0, which is BRL, so a stale preference never throws.
/// </summary>
public static class CatalogoDeMoedas
{
    /// <summary>
    /// Must equal the ISO at index 0, since both lookup fallbacks are meant to give the same
    /// currency.
    /// </summary>
    public const string Padrao = "BRL";

    /// <summary>O índice da moeda na lista — a chave salva na preferência SIS_MOEDA_BASE.</summary>
    public static int IndiceDe(string? iso)
    {
        // Null, empty or blank input falls back to index 0 rather than failing.
        if (string.IsNullOrWhiteSpace(iso)) return 0;
        // Catalogue entries are upper case, so "usd " matches USD at index 1.
        var alvo = iso.Trim().ToUpperInvariant();
        for (var i = 0; i < Semente.Count; i++)
            if (Semente[i].Iso == alvo) return i;
        // An ISO not in the catalogue also yields 0, which makes it indistinguishable from a saved
        // BRL.
        return 0;
    }

    /// <summary>O ISO pelo índice salvo — fora da faixa (preferência de esquema mais NOVO)
    /// cai no padrão, sem crash.</summary>
    public static string IsoDe(int indice) =>
        indice < 0 || indice >= Semente.Count ? Padrao : Semente[indice].Iso;

    // Os 15 ISOs do catálogo, na ordem dos índices salvos.
    public static readonly IReadOnlyList<MoedaDoCatalogo> Semente =
    [
        new("BRL", "Real brasileiro", "BR"),
        new("USD", "Dólar dos Estados Unidos", "US"),
        new("EUR", "Euro", "EU"),
        new("GBP", "Libra esterlina", "GB"),
        new("CHF", "Franco suíço", "CH"),
        new("JPY", "Iene japonês", "JP"),
        new("CAD", "Dólar canadense", "CA"),
        new("AUD", "Dólar australiano", "AU"),
        new("CNY", "Yuan chinês", "CN"),
        new("ARS", "Peso argentino", "AR"),
        new("UYU", "Peso uruguaio", "UY"),
        new("PYG", "Guarani paraguaio", "PY"),
        new("CLP", "Peso chileno", "CL"),
        new("MXN", "Peso mexicano", "MX"),
        new("PTE", "Escudo português (histórico)", "PT"),
    ];
}
