namespace BRABELIX.Data.Services;

/// <summary>
/// O pedaço do patrimônio que está fora do Brasil no corte, e o que o indica.
/// </summary>
/// <param name="Exterior">Valor registrado como exterior.</param>
/// <param name="SemPaisRegistrado">Valor sem país registrado.</param>
/// <param name="ItensNoExteriorSemValor">Itens no exterior sem valor conhecido.</param>
/// <param name="ContasNoExterior">Contas em banco estrangeiro na data.</param>
/// <param name="ContasSemCotacao">Contas em moeda estrangeira sem cotação.</param>
/// <param name="BrasilPorEvidencia">Valor tido como no Brasil por evidência.</param>
/// <param name="PapeisNoExterior">Papéis em bolsa no exterior.</param>
public sealed record FronteiraDoPatrimonio(
    decimal Exterior,
    decimal SemPaisRegistrado,
    int ItensNoExteriorSemValor,
    int ContasNoExterior,
    int ContasSemCotacao = 0,
    decimal BrasilPorEvidencia = 0m,
    int PapeisNoExterior = 0)
{
    /// <summary>
    /// A soma do exterior, do Brasil por evidência e do que ficou sem país registrado.
    /// </summary>
    public decimal Total => Exterior + BrasilPorEvidencia + SemPaisRegistrado;

    /// <summary>
    /// Se há ao menos uma conta, item ou papel marcado como no exterior.
    /// </summary>
    public bool TemMarcaDeExterior =>
        ContasNoExterior > 0 || ItensNoExteriorSemValor > 0 || PapeisNoExterior > 0;
}
