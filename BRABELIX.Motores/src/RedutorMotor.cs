using BRABELIX.Contracts;
namespace BRABELIX.Motores;
/// <summary>
/// Redutor de rendimento (Lei 15.270/2025): adicional = max(0; efetiva − nominal),
/// ponderado pelos dividendos pagos por cada PJ. NOMINAIS: comércio 34%, indústria 40%,
/// serviços 45%; demais setores 34%.
/// </summary>
public static class RedutorMotor
{
    public static decimal Nominal(M01Setor setor) => setor switch
    {
        M01Setor.Comercio => 0.34m,
        M01Setor.Industria => 0.40m,
        M01Setor.Servicos => 0.45m,
        _ => 0.34m
    };

    /// <summary>
    /// Σ por PJ dos dividendos pagos × adicional (efetiva + alíquota da PF − nominal).
    /// Empresa sem lucro contábil positivo fica de fora.
    /// </summary>
    public static decimal Total(IReadOnlyList<DadosPJ> pjs, decimal aePF)
    {
        if (pjs is null) return 0m;
        decimal total = 0m;
        foreach (var pj in pjs)
        {
            // This skip also avoids dividing by zero profit.
            if (pj.LucroContabilAntesTributos <= 0m) continue;
            // Effective rate = IRPJ/CSLL over accounting profit plus the individual's rate: 30/100
            // + 0.10 against an industry nominal of 0.40 adds nothing.
            var dados = pj.IrpjCsllDevidos
                / pj.LucroContabilAntesTributos + aePF;
            var adicional = dados - Nominal(pj.Setor);
            if (adicional > 0m) total += pj.DividendosPagos * adicional;
        }
        return total;
    }
}
