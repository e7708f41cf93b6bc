/*
 * Immutable record holding three decimal totals plus text and an amount for the next release and
 * maturity.
 */
using BRABELIX.Import;

namespace BRABELIX.App.Services;

public sealed record DisponibilidadeDasAplicacoes(
    decimal Hoje,
    decimal Travado,
    string ProximaLiberacao,
    string QuemLibera,
    decimal SemInformacao,
    string ProximoVencimento,
    string QuemVence,
    decimal ValorQueVence)
{
    /// <summary>
    /// ValorQueVence is not checked, so a record with only that amount set still counts as empty.
    /// </summary>
    public bool Vazia => Hoje == 0m && Travado == 0m && SemInformacao == 0m;
}
