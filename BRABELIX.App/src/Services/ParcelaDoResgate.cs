namespace BRABELIX.App.Services;

/// <summary>
/// Optional amounts default to zero and Fatias defaults to null, not to an empty list, so readers
/// must check Fatias for null first.
/// </summary>
public sealed record ParcelaDoResgate(
    decimal Credito,
    decimal FracaoDeCotas,
    decimal SaldoAntes,
    bool EhTotal,
    decimal Rendimento,
    decimal AporteProporcional = 0,
    IReadOnlyList<FatiaDoLedger>? Fatias = null,
    decimal Excesso = 0,
    decimal Tributado = 0,
    decimal TributadoDefinitivo = 0);

/// <summary>
/// Uma fatia do lote que o saque consome, com a data do aporte de onde ela veio.
/// </summary>
public sealed record FatiaDoLedger(string DataAporte, decimal Valor);
