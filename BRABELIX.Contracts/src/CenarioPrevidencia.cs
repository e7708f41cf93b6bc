/*
 * Immutable records holding a pension scenario's inputs and its result: base, rate, tax and a
 * preserved-clock flag.
 */
using System.Collections.Generic;

namespace BRABELIX.Contracts;

/// <summary>
/// MesesAcumulacao and Fatias default to null when omitted.
/// </summary>
public sealed record CenarioPrevidencia(
    M06TipoPlano TipoPlano,
    M06Regime Regime,
    M06Evento Evento,
    M06TempoAcumulacao TempoAcumulacao,
    M06PgblDeducao PgblDeducao,
    decimal ValorResgate,
    decimal SomaAportes,
    string Caso = "",
    int? MesesAcumulacao = null,
    IReadOnlyList<FatiaDeAporte>? Fatias = null);

public sealed record ResultadoPrevidencia(
    decimal Base,
    decimal Aliquota,
    decimal Imposto,
    bool RelogioRegressivoPreservado);
