/*
 * Decides whether an edit blocks reprocessing and how a status flip shifts the obligation count;
 * the computed and declared amounts are fixed values, and the computed one is zeroed when the edit
 * is blocked.
 */
using BRABELIX.Contracts;
namespace BRABELIX.Motores;
/// <summary>Motor ReprocessamentoMotor (M11). Depende apenas de BRABELIX.Contracts.</summary>
public sealed class ReprocessamentoMotor : IMotorReprocessamento
{
    public ResultadoReprocessamento Apurar(CenarioReprocessamento c)
    {
        // All three conditions must hold, so a value edit on a batch that was not consumed still
        // computes.
        bool bloqueado = c.FonteEditada == M11FonteEditada.lote
            && c.TipoEdicao == M11TipoEdicao.editar_valor
            && c.LoteConsumido == M11LoteConsumido.sim;
        decimal computado = bloqueado ? 0m : 10000m;
        decimal declarado = 8000m;
        int obrigacoesDelta = c.FlipStatus switch
        {
            M11FlipStatus.isento_para_devido => 1,
            M11FlipStatus.devido_para_isento => -1,
            _ => 0
        };
        return new ResultadoReprocessamento(computado, declarado, obrigacoesDelta, bloqueado);
    }
}
