/*
 * Holds a month's totals and top items in a record and derives from them the balance and how
 * spending compares with the usual amount.
 */
namespace BRABELIX.Data.Services;

// O que o resumo do mês traz: os totais e os dois "maiores" por item. Só leitura.
public sealed record ResumoDoMes(
    int Ano,
    int Mes,
    int Lancamentos,
    decimal Entradas,
    decimal Saidas,
    decimal NormalDasSaidas,
    int MesesNoNormal,
    IReadOnlyList<ItemDoResumo> MaioresCategorias,
    IReadOnlyList<ItemDoResumo> MaioresEstabelecimentos)
{
    public decimal Entradas { get; init; } = Entradas;
    public decimal Saidas { get; init; } = Saidas;
    public decimal NormalDasSaidas { get; init; } = NormalDasSaidas;
    public int MesesNoNormal { get; init; } = MesesNoNormal;
    public IReadOnlyList<ItemDoResumo> MaioresCategorias { get; init; } = MaioresCategorias;
    public IReadOnlyList<ItemDoResumo> MaioresEstabelecimentos { get; init; } = MaioresEstabelecimentos;

    public decimal Resultado => Entradas - Saidas;

    public bool TemNormal => MesesNoNormal > 0;

    /// <summary>
    /// Positive when the month's spending is above the usual amount.
    /// </summary>
    public decimal DiferencaDoNormal => Saidas - NormalDasSaidas;

    /// <summary>
    /// Null unless the usual amount is above zero; for example, 1200 against 1000 gives (1.2 − 1) ×
    /// 100 = 20, and Math.Round rounds halves to the even whole number.
    /// </summary>
    public decimal? PercentualDoNormal =>
        NormalDasSaidas > 0
            ? Math.Round((Saidas / NormalDasSaidas - 1m) * 100m)
            : null;
}
