namespace BRABELIX.Data.Services;

/// <summary>
/// Um ciclo de fatura de um cartão de crédito com a sua situação: início, fechamento e
/// vencimento como datas ISO ordenáveis (<c>string</c>), com o total de compras e de
/// pagamentos do ciclo.
/// </summary>
public sealed record FaturaDoCiclo(
    string    InicioIso,
    string    FechamentoIso,
    string    VencimentoIso,
    decimal   Compras,
    decimal   Pagamentos,
    string    Situacao
)
{
    /// <summary>O que a fatura ainda deve. Nunca negativo.</summary>
    public decimal EmAberto => Math.Max(0m, Compras - Pagamentos);

    /// <summary>
    /// O título cabe no ciclo quando a data da fatura (ou, sem ela, a data do título) fica
    /// entre o início e o fechamento, ambos inclusive, em comparação ordinal.
    /// </summary>
    public bool Contem(string data, string dataFatura) =>
        string.CompareOrdinal(dataFatura ?? data, InicioIso)   >= 0 &&
        string.CompareOrdinal(dataFatura ?? data, FechamentoIso) <= 0;
}
