/*
 * Immutable value record holding dates, the next declaration year and delivered years, which
 * default to none.
 */
using System;
using System.Collections.Generic;

namespace BRABELIX.App.Services;

public sealed record ContextoDoPlano(
    DateOnly DiaDoPagamento,
    DateOnly Hoje,
    int AnoDaProximaDeclaracao,
    IReadOnlyCollection<int>? AnosEntregues = null,
    string PortaDasTaxas = "")
{
    /// <summary>
    /// Returns an empty array when AnosEntregues is null, so callers can enumerate it without a
    /// null check.
    /// </summary>
    public IReadOnlyCollection<int> Entregues => AnosEntregues ?? Array.Empty<int>();
}
