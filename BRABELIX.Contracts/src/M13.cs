/*
 * Immutable value records: a DARF scenario with calculated and paid amounts, and its result.
 */
namespace BRABELIX.Contracts;

public sealed record CenarioDarf(
    M13CalculadoVsPago CalculadoVsPago, M13Competencia Competencia, M13Codigo Codigo,
    decimal ValorCalculado, decimal ValorPago, string Caso = "");

public sealed record ResultadoDarf(
    M13Classificacao Classificacao,
    decimal Diferenca,
    bool TemMora);
