/*
 * Splits a transfer into a debit at the origin and an equal credit at the destination, and flags
 * it reconciled when the two legs cancel out.
 */
using BRABELIX.Contracts;
namespace BRABELIX.Motores;
/// <summary>Motor TransferenciaMotor (M10). Depende apenas de BRABELIX.Contracts.</summary>
public sealed class TransferenciaMotor : IMotorTransferencia
{
    public ResultadoTransferencia Apurar(CenarioTransferencia c)
    {
        decimal origem = -c.Valor;
        decimal destino = c.Valor;
        bool conciliado = origem + destino == 0m;
        return new ResultadoTransferencia(origem, destino, conciliado);
    }
}
