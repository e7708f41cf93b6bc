namespace BRABELIX.App.Services;

/// <summary>
/// Um aporte reexpresso em cotas: o valor aplicado, a cota usada na conversão (e a data
/// dela) e a quantidade de cotas que resultou.
/// </summary>
public sealed record LoteEmCotas(string DataAporte, decimal Valor, decimal CotaDoAporte, string DataCotaUsada, decimal Cotas);

/// <param name="Falta">O que ficou de fora, em voz.</param>
public sealed record PosicaoEmCotas(
    IReadOnlyList<LoteEmCotas> Lotes,
    decimal Cotas,
    CotaEncontrada? CotaNaData,
    string? Falta)
{
    /// <summary>Quanto valem hoje, pela cota que se leu; zero quando não há cota nenhuma na posição.</summary>
    public decimal ValorDeMercado => CotaNaData is null ? 0m : decimal.Round(Cotas * CotaNaData.Cota, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// O rendimento de UMA parcela dos aportes, achado pela cota de MERCADO de cada momento,
/// não pelo caixa.
/// </summary>
public sealed record RendimentoPelaCota(
    decimal Rendimento,
    CotaEncontrada? CotaDoFato,
    CotaEncontrada? CotaBase,
    decimal Cotas,
    string Origem);
