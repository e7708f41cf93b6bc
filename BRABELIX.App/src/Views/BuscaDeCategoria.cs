using System.Globalization;

namespace BRABELIX.App.Views;

/// <summary>
/// A busca do <see cref="SeletorDeCategoria"/>: o termo casa com o nome da categoria ignorando
/// acento e caixa (CompareInfo "pt-BR", como a <see cref="BuscaNaLista"/>).
/// </summary>
public static class BuscaDeCategoria
{
    private static readonly CompareInfo Comparar = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;
    private const CompareOptions SemAcentoNemCaixa = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>O termo aparece em algum ponto do texto.</summary>
    public static bool Acha(string texto, string? termo) => Trecho(texto, termo) is not null;

    /// <summary>O texto começa pelo termo.</summary>
    public static bool Comeca(string texto, string? termo)
        => !string.IsNullOrWhiteSpace(termo) && Comparar.IsPrefix(texto, termo.Trim(), SemAcentoNemCaixa);

    /// <summary>Onde o termo está no texto (para o negrito), ou null sem termo ou sem achado.</summary>
    public static (int Inicio, int Comprimento)? Trecho(string texto, string? termo)
    {
        if (string.IsNullOrWhiteSpace(termo) || string.IsNullOrEmpty(texto)) return null;
        var inicio = Comparar.IndexOf(texto, termo.Trim(), SemAcentoNemCaixa, out var comprimento);
        return inicio < 0 ? null : (inicio, comprimento);
    }
}
