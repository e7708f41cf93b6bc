using System.Collections.Generic;

namespace BRABELIX.Data.Services;

/// <summary>Uma linha da lista de termos para a tela.</summary>
public sealed record TermoNaLista(
    long Id,
    string Ticker,
    long? ContaId,
    string? Conta,
    string Lado,
    decimal Quantidade,
    decimal PrecoTermo,
    string Contratacao,
    string Liquidacao,
    decimal? PrecoVista,
    decimal Custos,
    decimal Irrf,
    bool Conjugada)
{
    /// <summary>
    /// Declaring it explicitly replaces the generated property; the initializer carries the
    /// constructor argument over, and without it Conjugada would always stay false.
    /// </summary>
    public bool Conjugada { get; init; } = Conjugada;
}

/// <summary>Cards do topo da tela de termos.</summary>
public sealed record ResumoDoTermo(
    int Contratos,
    int ALiquidar,
    int Ano,
    decimal ResultadoDoAno,
    IReadOnlyList<ResultadoDeTermo> ResultadosDoAno,
    IReadOnlyList<string> Entradas,
    IReadOnlyList<string> Avisos);
