using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Guia de Recolhimento (DARF) — COMPLEMENTAÇÃO/RETIFICAÇÃO. PURA: entrada → saída.
/// Comparação direta do valor calculado com o valor pago.
/// </summary>
public sealed class DarfMotor : IMotorDarf
{
    /// <summary>
    /// Payment slip classification compares only what was calculated with what was paid; no fine is
    /// computed here.
    /// </summary>
    public ResultadoDarf Apurar(CenarioDarf c)
    {
        decimal resultado = c.ValorCalculado - c.ValorPago; // >0 falta, <0 pago a maior
        // A zero payment takes priority over the other cases, even when the calculated value is
        // also zero.
        M13Classificacao cls = c.ValorPago == 0 ? M13Classificacao.nao_pago : // Não pago → emissão com multa
                              c.ValorPago < c.ValorCalculado ? M13Classificacao.a_complementar :
                              c.ValorPago > c.ValorCalculado ? M13Classificacao.a_restituir : M13Classificacao.quitado;
        // The flag is set only for a late competence and only when something is still owed.
        bool codigoRetif = c.Competencia == M13Competencia.atrasada
                           && (cls == M13Classificacao.a_complementar || cls == M13Classificacao.nao_pago);
        return new ResultadoDarf(cls, resultado, codigoRetif);
    }
}
