using BRABELIX.Contracts;

namespace BRABELIX.App.Services;

// Saldo de prejuizo e IRRF a compensar por categoria — digitado da declaração anterior.
public sealed record SaldoDigitado(
    decimal Comum, decimal Fii, decimal DayTrade,
    decimal IrrfSwing, decimal IrrfFii, decimal IrrfDayTrade);

/// <summary>
/// Pairs a labelled group with its scenario and the result calculated for it.
/// </summary>
public sealed record BaldeRv(string Rotulo, CenarioRV Cenario, ResultadoRV Resultado);
