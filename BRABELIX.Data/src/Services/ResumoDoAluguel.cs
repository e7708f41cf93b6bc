
namespace BRABELIX.Data.Services;

/// <summary>
/// O que a tela mostra, já pronto.
/// </summary>
public sealed record ResumoDoAluguel(
    int Contratos,
    int VendasEmAberto,
    int Ano,
    decimal ResultadoDoTomador,
    decimal LiquidoDoDoador,
    IReadOnlyList<ResultadoDoTomador> ResultadosDoAno,
    IReadOnlyList<RemuneracaoDoDoador> Doador,
    IReadOnlyList<string> Avisos);
