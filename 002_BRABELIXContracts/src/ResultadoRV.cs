namespace BRABELIX.Contracts
{
    /// <summary>
    /// ImpostoAPagar and IrrfAComensar default to zero, so callers may leave them out when nothing
    /// applies.
    /// </summary>
    public sealed record ResultadoRV(
        decimal BasePorBalde,
        decimal Imposto,
        bool Isento,
        decimal PrejuizoAcumuladoFinal,
        decimal ImpostoAPagar = 0m,
        decimal IrrfAComensar = 0m)
    {
    }
}
