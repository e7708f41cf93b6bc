using System;
using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.Import.Pdf;

/// <summary>
/// Uma linha do PDF reconstruida a partir das palavras de mesma coordenada Y,
/// com cada fragmento guardado junto da sua coordenada X.
/// </summary>
public sealed record LinhaDeTexto(
    int Pagina,
    double Y,
    IReadOnlyList<(double X, string Texto)> Colunas)
{
    /// <summary>
    /// As palavras da linha na ordem das colunas, separadas por " | " para o log ficar
    /// legivel.
    /// </summary>
    public string Texto => string.Join(" | ", Colunas.Select(c => c.Texto));

    /// <summary>True se algum fragmento da linha tem o trecho. Case-sensitive,
    /// porque os rotulos do laudo sao fixos e maiusculizar destroi o que importa.</summary>
    public bool Contem(string trecho) =>
        Colunas.Any(c => c.Texto.Contains(trecho, StringComparison.Ordinal));
}
