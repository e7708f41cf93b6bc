/*
 * Holds per-category monthly series for a run of periods and ranks the categories whose rise is
 * largest.
 */
using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;
public sealed record SerieDaCategoria(
    long CategoriaId, string Nome, string Grupo, MarcaDoGasto Marca,
    IReadOnlyList<decimal?> Meses, decimal Total, decimal Subida);
public sealed record EvolucaoPorCategoria(IReadOnlyList<string> Competencias, IReadOnlyList<SerieDaCategoria> Series)
{
    /// <summary>
    /// Only series with a positive Subida count, optionally limited to one Marca; ties go by name,
    /// ignoring case in the current culture, and a zero or negative quantas gives an empty list.
    /// </summary>
    public IReadOnlyList<SerieDaCategoria> QueMaisSubiram(int quantas = 5, MarcaDoGasto? marca = null) =>
        Series.Where(s => s.Subida > 0)
              .Where(s => marca is null || s.Marca == marca.Value)
              .OrderByDescending(s => s.Subida).ThenBy(s => s.Nome, StringComparer.CurrentCultureIgnoreCase)
              .Take(quantas).ToList();
}
