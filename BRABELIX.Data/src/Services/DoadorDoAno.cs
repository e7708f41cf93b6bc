namespace BRABELIX.Data.Services;

/// <summary>O doador de aluguel de um ano: a remuneração da declaração (IN RFB 1.585/2015, art. 73).</summary>
public sealed record DoadorDoAno(
    int Ano,
    IReadOnlyList<RemuneracaoDoDoador> Linhas,
    decimal TotalBruto,
    decimal TotalIrFonte,
    decimal TotalLiquido,
    IReadOnlyList<string> Avisos
)
{
    /// <summary>
    /// This text appears in every lender sentence. Changing it changes them all.
    /// </summary>
    public const string LinhaDaDeclaracao = "Rendimentos Sujeitos à Tributação Exclusiva, linha 06, Rendimentos de aplicações financeiras";
}
