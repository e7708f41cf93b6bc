namespace BRABELIX.Data.Services;

/// <summary>Comparativo do mês atual com o anterior.</summary>
public sealed record ComparativoDoMes(
    string Grupo, decimal Atual, decimal Anterior,
    string DeAtual, string AteAtual, string DeAnterior, string AteAnterior)
{
    /// <summary>Diferença em valor absoluto (Atual - Anterior).</summary>
    public decimal Diferenca => Atual - Anterior;

    /// <summary>Percentual da diferença relativo ao anterior (|Atual-Anterior| / Anterior * 100). Zero quando o anterior é zero.</summary>
    public decimal Percentual => Anterior > 0
        ? Math.Round(Math.Abs(Diferenca) / Anterior * 100m, 0, MidpointRounding.AwayFromZero)
        : 0m;

    /// <summary>Verdadeiro quando o mês atual ficou abaixo do anterior.</summary>
    public bool Menos => Diferenca < 0;
}
