using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>Dedução por dependente MENSAL; ausente (null) antes de abril de 2015.</summary>
public static class DeducaoPorDependenteMensal
{
    /// <summary>
    /// Null means there was no deduction before April 2015; from then on the amount is a flat
    /// 189.59 for every month.
    /// </summary>
    public static decimal? Valor(Competencia c) =>
        c.Ano <= 2015 && (c.Ano != 2015 || c.Mes < 4) ? null : 189.59m;
}

/// <summary>Desconto simplificado mensal.</summary>
public static class DescontoSimplificadoMensal
{
    /// <summary>Vigente de agosto de 2023 em diante.</summary>
    public static bool Vigente(Competencia c) =>
        c.Ano > 2023 || (c.Ano == 2023 && c.Mes >= 8);

    /// <summary>
    /// Before August 2023 the result is 0 rather than null, so callers cannot tell an absent
    /// discount from a zero one.
    /// </summary>
    public static decimal Valor(Competencia c) =>
        Vigente(c) ? TabelaProgressivaMensal.SimplificadoMensal(c) : 0m;
}
