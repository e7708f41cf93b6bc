using BRABELIX.Contracts;
namespace BRABELIX.Motores;
/// <summary>Motor PrevidenciaMotor (M06). Depende apenas de BRABELIX.Contracts.</summary>
public sealed class PrevidenciaMotor : IMotorPrevidencia
{
    public ResultadoPrevidencia Apurar(CenarioPrevidencia c)
    {
        decimal baseResgate;
        decimal aliquotaPonderada;
        decimal ir;

        if (c.Evento is M06Evento.resgate)
        {
            // A PGBL redemption is taxed in full; the other plans are taxed only on the excess
            // over contributions, never below zero.
            baseResgate = c.TipoPlano == M06TipoPlano.PGBL
                ? c.ValorResgate
                // Demais planos: benefício = valor do resgate menos os aportes.
                : Math.Max(0m, c.ValorResgate - c.SomaAportes);
        }
        else
        {
            baseResgate = 0m;
        }

        if (c.Regime == M06Regime.regressivo)
        {
            // Com as fatias de aporte informadas, cada fatia é tributada pelo degrau do seu prazo.
            if (c.Fatias is { Count: > 0 } fatias
                && fatias.Sum(x => x.Valor) > 0)
            {
                var totalAportes = fatias.Sum(x => x.Valor);
                // The tax weights each slice's rate by its share of contributions: base 1000 with
                // slices of 600 at 35% and 400 at 10% gives 250.
                ir = Round2(fatias.Sum(x => baseResgate * x.Valor
                    * Degrau(x.Meses)) / totalAportes);
                aliquotaPonderada = fatias.Sum(x => x.Valor * Degrau(x.Meses)) / totalAportes;
            }
            else
            {
                // A zero base with no stated term is allowed and falls to the first step, whose
                // result is zero anyway.
                if (baseResgate > 0m && c.MesesAcumulacao is null)
                {
                    // Ausência de prazo é ausência de insumo.
                    throw new ArgumentException(
                        "Resgate no regime REGRESSIVO sem o PRAZO DE ACUMULAÇÃO (meses). A "
                        + "alíquota é a da tabela do art. 1º da Lei 11.053/2004 — seis degraus, "
                        + "escolhidos pelos meses desde a aplicação — e responder com um degrau "
                        + "presumido é o defeito que a U101 matou.",
                        nameof(CenarioPrevidencia.MesesAcumulacao));
                }
                aliquotaPonderada = Degrau(c.MesesAcumulacao ?? 0);
                // Unlike the slice path, this tax and the progressive tax below are not rounded.
                ir = baseResgate * aliquotaPonderada;
            }
        }
        else
        {
            // Any regime other than regressive uses a flat 15%.
            aliquotaPonderada = 0.15m;
            ir = baseResgate * aliquotaPonderada;
        }

        var flagRob = c.Evento == M06Evento.portabilidade;
        return new ResultadoPrevidencia(baseResgate, aliquotaPonderada, ir, flagRob);
    }

    /// <summary>
    /// Degrau da tabela regressiva (Lei 11.053/2004), pelo prazo em meses:
    /// até 24/48/72/96/120 meses, e acima disso.
    /// </summary>
    public static decimal Degrau(int meses) =>
        meses switch
        {
            <= 24 => 0.35m,
            <= 48 => 0.30m,
            <= 72 => 0.25m,
            <= 96 => 0.20m,
            <= 120 => 0.15m,
            _ => 0.10m,
        };

    private static decimal Round2(decimal v) => Math.Round(v, 2, System.MidpointRounding.AwayFromZero);
}
