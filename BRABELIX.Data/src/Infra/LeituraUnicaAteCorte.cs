using System;
using System.Collections.Generic;
using System.Text;

namespace BRABELIX.Data.Infra;

/// <summary>
/// Leitura única por chave, feita até o limite <see cref="Corte"/>, e o recorte em C# de
/// cada pedido por um corte menor ou igual a esse limite.
/// </summary>
public sealed class LeituraUnicaAteCorte<TChave, TValor>
{
    /// <summary>O limite único com que toda leitura é feita.</summary>
    public string Corte { get; }
    /// <summary>
    /// Entries are never evicted, so each list lives as long as this instance.
    /// </summary>
    private readonly Dictionary<TChave, List<TValor>> _lidas = new();

    /// <summary>Construtor.</summary>
    public LeituraUnicaAteCorte(string corte) => Corte = corte;

    /// <summary>
    /// Recorta o resultado da leitura única pelo corte pedido. Devolve <c>null</c> quando o
    /// corte pedido passa do limite <see cref="Corte"/>.
    /// </summary>
    /// <param name="ler">
    /// Monta e materializa a leitura a partir do limite <see cref="Corte"/>; chamada uma vez por chave.
    /// </param>
    /// <param name="dataDe">
    /// A coluna-data a recortar de cada item.
    /// </param>
    public List<TValor>? Recorte(TChave chave, string corte, Func<string, List<TValor>> ler, Func<TValor, string> dataDe)
    {
        // Data read only up to Corte cannot answer a later cut-off, so null marks the request as
        // out of range.
        if (!TextoDoSqlite.MenorOuIgual(corte, Corte)) return null;
        // Reads with Corte, not the requested cut-off, once per key. For example, with Corte "B",
        // a request for "A" reads up to "B" and keeps only items at or below "A".
        if (!_lidas.TryGetValue(chave, out var lidas)) _lidas[chave] = lidas = ler(Corte);
        // Recorte por menor-ou-igual com a mesma comparação de texto do SQLite, para igualar
        // o que a consulta recortaria.
        var recorte = new List<TValor>(lidas.Count);
        foreach (var item in lidas) if (TextoDoSqlite.MenorOuIgual(dataDe(item), corte)) recorte.Add(item);
        return recorte;
    }
}

/// <summary>
/// Comparação de texto do SQLite: <c>memcmp</c> dos bytes do texto codificado em UTF-8.
/// Na faixa ASCII coincide com <see cref="string.CompareOrdinal(string, string)"/>; fora dela
/// compara os bytes UTF-8, independente da cultura.
/// </summary>
public static class TextoDoSqlite
{
    /// <summary>
    /// <c>&lt;=</c> do SQL sobre texto.
    /// </summary>
    /// <returns><c>true</c> se <paramref name="a"/> vem antes ou é igual a <paramref name="b"/>.</returns>
    public static bool MenorOuIgual(string a, string b)
    {
        // For pure ASCII, UTF-16 ordinal order equals UTF-8 byte order, so no encoding is needed.
        // Outside ASCII, surrogate pairs can order differently, hence the byte comparison.
        if (EhAscii(a) && EhAscii(b)) return string.CompareOrdinal(a, b) <= 0;
        return Encoding.UTF8.GetBytes(a).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b)) <= 0;
    }

    private static bool EhAscii(string s) { foreach (var c in s) if (c > 127) return false; return true; }
}
