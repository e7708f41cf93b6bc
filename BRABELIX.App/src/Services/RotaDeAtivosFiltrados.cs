namespace BRABELIX.App.Services;

/// <summary>
/// A rota da tela de ativos com uma lista de códigos de negociação.</summary>
public static class RotaDeAtivosFiltrados
{
    public const string Tipo = "ativos-filtrados";

    /// <summary>O parâmetro da rota que leva os códigos.</summary>
    private const string Chave = "tickers=";

    /// <summary>
    /// Tickers are joined with commas and not escaped, so a ticker holding ',' or '?' would split
    /// when read back.
    /// </summary>
    public static string Montar(IEnumerable<string> tickers) => $"tela.ativos?{Chave}{string.Join(",", tickers)}";

    /// <summary>A rota sem os parâmetros, e o item com os códigos se houver algum.</summary>
    public static (string BaseDaRota, ItemSelecionado? Sobre) Ler(string rota)
    {
        int fim = rota.IndexOf('?');
        // Only a query that starts with "tickers=" becomes an item; any other query is dropped and
        // only the base route is returned.
        if (fim < 0 || !rota[(fim + 1)..].StartsWith(Chave, StringComparison.Ordinal)) return (fim < 0 ? rota : rota[..fim], null);
        string lista = rota[(fim + 1 + Chave.Length)..];
        // The id is 0, and the raw list is both the request and the text; Tickers later splits it,
        // trims it and upper-cases it.
        return (rota[..fim], new ItemSelecionado(Tipo, 0, lista, lista));
    }

    /// <summary>Os códigos da lista, tirados do item que enviou até aqui.</summary>
    public static IReadOnlyList<string> Tickers(ItemSelecionado? sobre)
        => sobre?.Tipo != Tipo || sobre.Pedido is not { } lista
            ? []
            : lista.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Select(x => x.ToUpperInvariant()).ToList();
}
