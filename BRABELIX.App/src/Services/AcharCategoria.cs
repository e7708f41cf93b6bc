using System.Globalization;
using System.Text;

namespace BRABELIX.App.Services;

/// <summary>
/// A busca de categoria pelo que se digita na lista: sem acento e sem caixa, cada palavra digitada tem
/// de estar no rótulo. Serve a qualquer lista de opções, pelo rótulo que a tela dá.
/// </summary>
public static class AcharCategoria
{
    private static string Normal(string? texto)
    {
        var sb = new StringBuilder();
        foreach (var c in (texto ?? "").Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>As opções cujo rótulo contém cada palavra do filtro; filtro vazio devolve todas.</summary>
    public static IReadOnlyList<T> Filtrar<T>(IEnumerable<T> opcoes, string? filtro, Func<T, string> rotulo)
    {
        var palavras = Normal(filtro).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (palavras.Length == 0) return opcoes.ToList();
        return opcoes.Where(o => { var r = Normal(rotulo(o)); return palavras.All(r.Contains); }).ToList();
    }

    /// <summary>As filtradas, com a escolhida sempre na lista (no topo quando o filtro a deixaria de fora).</summary>
    public static IReadOnlyList<T> ComAEscolhida<T>(IEnumerable<T> opcoes, string? filtro, Func<T, string> rotulo, T? escolhida)
    {
        var lista = Filtrar(opcoes, filtro, rotulo).ToList();
        if (escolhida is not null && !lista.Contains(escolhida)) lista.Insert(0, escolhida);
        return lista;
    }

    /// <summary>
    /// A frase do leitor de tela: quantas casam com o filtro, ou que nada casou; sem filtro, nula
    /// (com a lista aberta) ou o total de opções.
    /// </summary>
    public static string Frase<T>(IEnumerable<T> opcoes, string? filtro, Func<T, string> rotulo, bool aberta)
    {
        var todas = opcoes.ToList();
        if (string.IsNullOrWhiteSpace(filtro))
            return aberta ? "" : Plural.De(todas.Count, "categoria", "categorias");
        var n = Filtrar(todas, filtro, rotulo).Count;
        return n == 0
            ? $"nenhuma categoria com «{filtro!.Trim()}»: apague uma letra ou procure por outra palavra"
            : $"{Plural.De(n, "categoria casa", "categorias casam")} com «{filtro!.Trim()}»";
    }
}
