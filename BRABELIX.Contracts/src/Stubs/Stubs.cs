/*
 * Each class implements one engine interface with an Apurar that throws NotImplementedException
 * for every input, so code wired to one of them fails only when a calculation is requested, not on
 * construction.
 */
namespace BRABELIX.Contracts.Stubs;

public sealed class IrpfmStub : IMotorIrpfm
{
    /// <summary>
    /// The argument is never read; the message names the module.
    /// </summary>
    public ResultadoIrpfm Apurar(CenarioIrpfm c) => throw new NotImplementedException("M01 IRPFM — motor não codificado (Bloco D).");
}

public sealed class RvStub : IMotorRV
{
    public ResultadoRV Apurar(CenarioRV c) => throw new NotImplementedException("M02 RV — motor não codificado (Bloco D).");
}

public sealed class GcapStub : IMotorGcap
{
    public ResultadoGcap Apurar(CenarioGcap c) => throw new NotImplementedException("M03 GCAP — motor não codificado (Bloco D).");
}

public sealed class ComeCotasStub : IMotorComeCotas
{
    public ResultadoComeCotas Apurar(CenarioComeCotas c) => throw new NotImplementedException("M04 ComeCotas — motor não codificado (Bloco D).");
}

public sealed class ExteriorStub : IMotorExterior
{
    public ResultadoExterior Apurar(CenarioExterior c) => throw new NotImplementedException("M05 Exterior — motor não codificado (Bloco D).");
}
