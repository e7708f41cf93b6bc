namespace BRABELIX.Data.Services;

/// <summary>
/// Uma operação de futuro do diário, pronta para a lista.
/// </summary>
public sealed record OperacaoDeFuturoNaLista(
    long Id, string Data, string Codigo, long? ContaId, string Conta,
    string Tipo, decimal Quantidade, decimal Preco, decimal Custos, decimal Irrf,
    bool NaoDayTrade, decimal Multiplicador);
