using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// INFRA — Infrações. Motor sem I/O: Entrada → Saída.
/// </summary>
public sealed class InfraMotor : IMotorInfra
{
    /// <summary>
    /// Always returns true and applicable; only the downgrade flag depends on the schema version.
    /// </summary>
    public ResultadoInfra Apurar(CenarioInfra c)
    {
        bool downgradeBloqueado = c.VersaoSchema == M14VersaoSchema.futura_downgrade;
        return new ResultadoInfra(true, true, downgradeBloqueado);
    }
}
