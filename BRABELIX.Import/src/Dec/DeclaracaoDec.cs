namespace BRABELIX.Import.Dec;

/// <summary>O que o leitor entendeu do arquivo: o cabeçalho, as fichas lidas e os avisos.</summary>
public sealed record DeclaracaoDec(
    DecCabecalho Cabecalho,
    DecDeclarante? Declarante,
    IReadOnlyList<DecDependente> Dependentes,
    IReadOnlyList<DecBem> Bens,
    IReadOnlyList<DecDivida> Dividas,
    IReadOnlyList<string> Avisos,
    DecPrejuizoRv? PrejuizoRv = null)
{
    /// <summary>Soma dos bens por valor atual.</summary>
    public decimal TotalDosBens => Bens.Sum(b => b.ValorAtual);
}
