using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Ganho de capital na alienação de criptoativos. Custódia interna: isenta até o limite mensal
/// de alienações e, acima dele, tabela progressiva de <see cref="TabelaGcap"/>. Demais custódias:
/// 15% sobre o ganho.
/// </summary>
public sealed class CriptoMotor : IMotorCripto
{
    public ResultadoCripto Apurar(CenarioCripto c)
    {
        // Transfers, staking and airdrops owe nothing here and return the volume untouched.
        if (c.Operacao is M07Operacao.transferencia or M07Operacao.staking or M07Operacao.airdrop)
            return new ResultadoCripto(0m, 0m, false, false, c.VolumeAlienacoesMes);

        var volume = c.VolumeAlienacoesMes;
        // The gain is the volume minus the average cost, never below zero.
        var lucroLiquido = Math.Max(0m, volume - c.CustoMedio);

        // Só a venda entra na soma do volume do mês.
        decimal volumeMes = c.Operacao == M07Operacao.venda ? volume : 0m;

        if (c.Custodia == M07Custodia.nacional)
        {
            // Alienações do mês dentro do limite: isento.
            if (volume <= IsencaoNacionalMes)
                return new ResultadoCripto(lucroLiquido, 0m, Isento: true, GeraDarf4600: false, CustoBaseNovoLote: volumeMes);

            decimal imposto = TabelaGcap.Imposto(lucroLiquido);

            bool avisoApp4 = imposto > 0m;
            return new ResultadoCripto(lucroLiquido, imposto, false, avisoApp4, volumeMes);
        }

        // Outside internal custody, the flat 15% applies with no monthly exemption: a 10,000 gain
        // owes 1,500.
        decimal gcapIntl = lucroLiquido * 0.15m;
        return new ResultadoCripto(lucroLiquido, gcapIntl, false, false, volumeMes);
    }

    /// <summary>
    /// Limite mensal de alienações para a isenção na custódia interna.
    /// </summary>
    private const decimal IsencaoNacionalMes = 35_000m;
}
