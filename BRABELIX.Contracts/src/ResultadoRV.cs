namespace BRABELIX.Contracts
{
    /// <summary>
    /// ImpostoAPagar and IrrfACompensar default to zero, so callers may leave them out when nothing
    /// applies.
    /// </summary>
    public sealed record ResultadoRV(
        decimal BasePorBalde,
        decimal Imposto,
        bool Isento,
        decimal PrejuizoAcumuladoFinal,
        decimal ImpostoAPagar = 0m,
        decimal IrrfACompensar = 0m)
    {
    }
}
