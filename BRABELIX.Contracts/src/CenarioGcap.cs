/*
 * Holds one scenario as an immutable positional record, so instances with equal fields compare
 * equal.
 */
using System;
namespace BRABELIX.Contracts
{
    /// <summary>
    /// Caso defaults to an empty string, and ValorVenda and ValorReinvestido stay null when
    /// omitted.
    /// </summary>
    public sealed record CenarioGcap(
        M03TipoBem TipoBem,
        DateOnly DataAquisicao,
        decimal ValorGanho,
        M03Isencao Isencao,
        M03Pagamento Pagamento,
        M03Origem Origem,
        DateOnly DataVenda,
        string Caso = "",
        decimal? ValorVenda = null,
        decimal? ValorReinvestido = null)
    {
    }
}
