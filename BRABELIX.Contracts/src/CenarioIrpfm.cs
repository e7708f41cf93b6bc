using System.Collections.Generic;

namespace BRABELIX.Contracts;

/// <summary>
/// Cenário único de entrada do IRPFM.
/// Tudo em R$.
/// </summary>
public sealed record CenarioIrpfm(
    decimal RendaBrutaAnual,
    M01RendimentoExcluido TipoExcluido,
    decimal ValorExcluido,
    M01Pgbl Pgbl,
    M01Dividendo Dividendo,
    M01Exterior Exterior,
    bool RuralPositivo,
    string Caso = "",                              // rótulo de rastreio do cenário
    decimal ImpostoJaPago = 0m,
    IReadOnlyList<DadosPJ>? DadosPjs = null,
    decimal? ValorRural = null,
    decimal? IrrfDividendo = null,
    decimal? EfeitoPgblNaDeducao = null);
