using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>O que ficou fora da cesta, por motivo: quantidade e valor de cada faixa.</summary>
public sealed record DescarteDaCesta(
    int SemCategoria,      decimal ValorSemCategoria,
    int SemGrupoDoIpca,    decimal ValorSemGrupoDoIpca,
    int ForaDaCesta,       decimal ValorForaDaCesta)
{
    /// <summary>
    /// TemAlgo reads this count rather than the values, so discarded items worth zero still count
    /// as left out.
    /// </summary>
    public int Total => SemCategoria + SemGrupoDoIpca + ForaDaCesta;
    public decimal ValorTotal => ValorSemCategoria + ValorSemGrupoDoIpca + ValorForaDaCesta;
    /// <summary>Verdadeiro quando algum item foi descartado.</summary>
    public bool TemAlgo => Total > 0;
}
