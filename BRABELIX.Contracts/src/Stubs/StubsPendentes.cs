/*
 * Supplies placeholder engines for M06 to M14: nine sealed classes, each implementing one engine
 * interface with an Apurar that ignores its scenario and throws NotImplementedException naming the
 * engine. Binding one of these to its interface lets the program compile and resolve that engine,
 * but any call to calculate fails at that point instead of returning a result.
 */
using System;

namespace BRABELIX.Contracts.Stubs
{
    /// <summary>Stubs M06-M14, sem cálculo.</summary>
    public sealed class PrevidenciaStub : IMotorPrevidencia { public ResultadoPrevidencia Apurar(CenarioPrevidencia c) => throw new NotImplementedException("M06 Previdencia — motor não codificado (Bloco D)."); }
    /// <summary>
    /// The scenario argument is never read, so even a null c reaches the throw; callers always get
    /// the exception, never a null or empty result.
    /// </summary>
    public sealed class CriptoStub    : IMotorCripto    { public ResultadoCripto Apurar(CenarioCripto c)       => throw new NotImplementedException("M07 Cripto — motor não codificado (Bloco D)."); }
    public sealed class CarneStub     : IMotorCarne     { public ResultadoCarne Apurar(CenarioCarne c)         => throw new NotImplementedException("M08 Carne — motor não codificado (Bloco D)."); }
    public sealed class DividendoPJStub : IMotorDividendoPJ { public ResultadoDividendoPJ Apurar(CenarioDividendoPJ c) => throw new NotImplementedException("M09 DividendoPJ — motor não codificado (Bloco D)."); }
    public sealed class TransferenciaStub : IMotorTransferencia { public ResultadoTransferencia Apurar(CenarioTransferencia c) => throw new NotImplementedException("M10 Transferencia — motor não codificado (Bloco D)."); }
    public sealed class ReprocessamentoStub : IMotorReprocessamento { public ResultadoReprocessamento Apurar(CenarioReprocessamento c) => throw new NotImplementedException("M11 Reprocessamento — motor não codificado (Bloco D)."); }
    public sealed class CadeiaPatrimonialStub : IMotorCadeiaPatrimonial { public ResultadoCadeiaPatrimonial Apurar(CenarioCadeiaPatrimonial c) => throw new NotImplementedException("M12 CadeiaPatrimonial — motor não codificado (Bloco D)."); }
    public sealed class DarfStub      : IMotorDarf      { public ResultadoDarf Apurar(CenarioDarf c)           => throw new NotImplementedException("M13 DARF — motor não codificado (Bloco D)."); }
    /// <summary>
    /// Replacing a stub needs only a class implementing the same interface; the stubs hold no
    /// fields or state for a real engine to carry over.
    /// </summary>
    public sealed class InfraStub     : IMotorInfra     { public ResultadoInfra Apurar(CenarioInfra c)         => throw new NotImplementedException("M14 Infra — motor não codificado (Bloco D)."); }
}
