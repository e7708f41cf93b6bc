/*
 * Holds a redemption's come-cotas scenario and result, day count and credit, plus two optional
 * init-only values.
 */
using BRABELIX.Contracts;

namespace BRABELIX.App.Services;

public sealed record ResultadoDoResgate(CenarioComeCotas Cenario, ResultadoComeCotas Resultado, int Dias, decimal Credito)
{
    public bool FundoDeAcoes { get; init; }

    public decimal JaTributadoNoCusto { get; init; }
}
