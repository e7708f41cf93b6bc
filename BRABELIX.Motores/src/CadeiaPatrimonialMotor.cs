using BRABELIX.Contracts;
namespace BRABELIX.Motores;
/// <summary>
/// Motor de Cadeia Patrimonial (M12): devolve o valor base e os anos de histórico a
/// considerar. Depende apenas de BRABELIX.Contracts.
/// </summary>
public sealed class CadeiaPatrimonialMotor : IMotorCadeiaPatrimonial
{
    public ResultadoCadeiaPatrimonial Apurar(CenarioCadeiaPatrimonial c)
    {
        // Both outputs carry the input value unchanged.
        decimal valorDeclaravel = c.ValorBase;
        decimal valorGerencial = c.ValorBase;
        // Any value other than One or Five, including ones not named in the enum, yields 15 years.
        int snapshotsPorAno = c.AnosHistorico switch
        {
            M12AnosHistorico.um => 1,
            M12AnosHistorico.cinco => 5,
            _ => 15
        };
        return new ResultadoCadeiaPatrimonial(valorDeclaravel, valorGerencial, snapshotsPorAno);
    }
}
