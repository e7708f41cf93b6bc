/*
 * Immutable record comparing one Competencia's budget: income, per-slice results, and amounts
 * outside the basket or lacking classification or category. Its flags and totals are recomputed
 * from the stored fields on every read.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace BRABELIX.Data.Services;

public sealed record ComparacaoDoOrcamento(
    string Competencia,
    decimal Renda,

    IReadOnlyList<FatiaDoOrcamento> Fatias,

    // Fora da cesta.
    decimal ForaQueSaiu,
    decimal ForaQueEntrou,

    decimal SemClassificacao,
    int LancamentosSemClassificacao,

    bool TemPlano,
    int LancamentosNoMes,

    decimal SemCategoria = 0m,
    int LancamentosSemCategoria = 0,
    decimal SemCategoriaQueSaiu = 0m,
    decimal SemCategoriaQueEntrou = 0m,

    decimal SemClasseQueSaiu = 0m,
    decimal SemClasseQueEntrou = 0m)
{
    public bool TemSemCategoria => LancamentosSemCategoria > 0;

    /// <summary>
    /// Net outside-basket amount is outflow minus inflow, e.g. 300 out and 120 in give 180, while
    /// ForaQueAndou adds them for 420.
    /// </summary>
    public decimal ForaDaCesta => ForaQueSaiu - ForaQueEntrou;

    public decimal ForaQueAndou => ForaQueSaiu + ForaQueEntrou;

    public bool ForaTemAlgo => ForaQueSaiu != 0 || ForaQueEntrou != 0;

    public bool TemRenda => Renda > 0;

    public bool TemLancamento => LancamentosNoMes > 0;

    public bool TemSemClassificacao => LancamentosSemClassificacao > 0;

    public IEnumerable<FatiaDoOrcamento> Estouradas =>
        Fatias.Where(f => f.Estourou);

    /// <summary>
    /// Ordinal, case-sensitive match on Natureza; returns the first hit or null.
    /// </summary>
    public FatiaDoOrcamento? Fatia(string n) =>
        Fatias.FirstOrDefault(f => f.Natureza == n);

    /// <summary>
    /// Sums every slice's realized value; an empty list gives 0.
    /// </summary>
    public decimal TotalRealizado => Fatias.Sum(f => f.ValorRealizado);
}
