/*
 * Holds one immutable result: two gain amounts, Faixa, the tax and an exemption flag.
 */
namespace BRABELIX.Contracts
{
    public sealed record ResultadoGcap(
        decimal GanhoBruto,
        decimal GanhoReduzido,
        decimal Faixa,
        decimal Imposto,
        bool Isento)
    {
    }
}
