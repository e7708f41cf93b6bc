/*
 * Immutable records pairing an infrastructure scenario with a result made of three boolean checks.
 */
namespace BRABELIX.Contracts;

public sealed record ResultadoInfra(bool Integro, bool Atomico, bool DowngradeBloqueado);

/// <summary>
/// Caso is optional and defaults to an empty string.
/// </summary>
public sealed record CenarioInfra(
    M14Operacao Operacao, M14EstadoSenha EstadoSenha, M14Interrupcao Interrupcao,
    M14VersaoSchema VersaoSchema, string Caso = "");
