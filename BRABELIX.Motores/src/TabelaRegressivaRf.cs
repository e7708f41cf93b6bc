namespace BRABELIX.Motores;

/// <summary>
/// Tabela regressiva do IR na fonte da renda fixa.
/// Alíquota = f(dias) entre aplicação e resgate.
///
/// Quatro faixas: 22,5% até 180 dias, 20% de 181 a 360, 17,5% de 361 a 720, 15% acima.
/// </summary>
public static class TabelaRegressivaRf
{
    public static decimal Aliquota(int dias)
    {
        // The limits are inclusive: 180 days still pays 22.5%, 181 pays 20%.
        if (dias <= 180) return 0.225m;
        if (dias <= 360) return 0.20m;
        if (dias <= 720) return 0.175m;
        return 0.15m;
    }
}
