using System;
using System.Collections.Generic;

namespace BRABELIX.App.Services;

public static class GraficoPeriodos
{
    public const int Padrao = 24;
    /// <summary>
    /// Offered history lengths in months, ascending; Padrao is one of them, so a default selection
    /// always matches an entry.
    /// </summary>
    public static readonly IReadOnlyList<int> Disponiveis = new[] { 12, 24, 36, 60 };
}

public sealed record TracoDoGrafico(string Tipo, string Dados, string Cor, string Texto = null, string Legenda = null);

public sealed record DesenhoDoGrafico(double Largura, double Altura, IReadOnlyList<TracoDoGrafico> Tracos)
{
    /// <summary>
    /// Shared empty drawing with zero size and no strokes, usable where nothing can be drawn.
    /// </summary>
    public static readonly DesenhoDoGrafico Vazio = new DesenhoDoGrafico(0d, 0d, Array.Empty<TracoDoGrafico>());
}

/// <summary>
/// Um ponto de uma série (o gasto mensal, o saldo do dia). Valor may be null to leave a gap in the
/// series. (The same record stood twice, here and in Indicadores.cs; this copy, with the default, stays.)
/// </summary>
/// <param name="Parcial">O mês corrente, ainda aberto.</param>
public sealed record PontoDaSerie(string Rotulo, decimal? Valor, bool Parcial = false);

public sealed record ParDaSerie(string Rotulo, decimal? Receita, decimal? Despesa, decimal? ForaQueSaiu,
    decimal? ForaQueEntrou, decimal? DasEmpresas = null, decimal? ParaOsSocios = null, decimal? Acumulado = null);

public sealed record FatiaDoAnel(string Rotulo, decimal Valor, string Cor);
