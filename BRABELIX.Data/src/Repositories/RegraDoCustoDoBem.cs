/*
 * Holds a rule, a set of contract ids and an optional contract price and date, against which
 * ForaDoCusto checks components.
 */
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

public sealed record RegraDoCustoDoBem(
    BemComponenteRepository.RegraDoFinanciado? Regra,
    IReadOnlySet<long> ContratosForaDoCusto,
    decimal? PrecoDoContrato = null,
    string? DataDoContrato = null)
{
    public bool SemGarantia =>
        Regra == BemComponenteRepository.RegraDoFinanciado.SemGarantia;

    /// <summary>
    /// True only under SemGarantia and when the component's ContratoId is non-null and in
    /// ContratosForaDoCusto; a null ContratoId yields false.
    /// </summary>
    public bool ForaDoCusto(BemComponente c) =>
        SemGarantia
        && c.ContratoId is { } id
        && ContratosForaDoCusto.Contains(id);
}
