/*
 * Carries one scenario as an immutable positional record with value-based equality.
 */
namespace BRABELIX.Contracts
{
    /// <summary>
    /// Caso defaults to an empty string, and IrrfRetido and IrrfAcumulado default to zero when
    /// callers leave them out.
    /// </summary>
    public sealed record CenarioRV(
        M02Modalidade Modalidade,
        decimal VolumeVendasSwingMes,
        decimal Resultado,
        M02PrejuizoAcumulado PrejuizoAcumulado,
        decimal ValorPrejuizoAcumulado,
        bool MesIsento,
        M02AtivoTipo AtivoTipo,
        string Caso = "",
        decimal IrrfRetido = 0m,
        decimal IrrfAcumulado = 0m)
    {
    }
}
