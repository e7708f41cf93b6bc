using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Carnê-Leão mensal. A base é a renda bruta menos o maior entre as deduções informadas e o
/// desconto simplificado da competência; o imposto sai da tabela progressiva mensal, menos a
/// redução mensal.
/// </summary>
public sealed class CarneMotor : IMotorCarne
{
    public ResultadoCarne Apurar(CenarioCarne c)
    {
        // Without a competence, the January 2026 tables are used.
        var comp = c.Competencia ?? Competencia.PadraoJan2026;
        var desconto = DescontoSimplificadoMensal.Valor(comp);
        // The larger of the informed deductions and the simplified discount is taken, so the base
        // never loses from informing small deductions.
        var deducao = Math.Max(c.Deducoes, desconto);

        var baseCalc = Math.Max(0m, c.RendaBruta - deducao);
        var imposto = TabelaProgressivaMensal.Imposto(baseCalc, comp);
        var reducao = ReducaoMensal3A.Reduzir(c.RendaBruta, imposto, comp);
        // The reduction can exceed the gross tax; the floor keeps the amount to pay at zero or
        // more.
        var aPagar = Math.Max(0m, imposto - reducao);

        // Credito is always returned as zero.
        return new ResultadoCarne(
            BaseLiquida: baseCalc,
            Credito: 0m,
            Imposto: aPagar,
            Reducao: reducao,
            ImpostoTabela: imposto);
    }
}
