/*
 * Immutable records with value equality and no logic: a rule outcome, the input for a new rule,
 * and two preview summaries, the second pairing each long id with an outcome.
 */
using System.Collections.Generic;

namespace BRABELIX.Data.Services;
public sealed record ResultadoDasRegras(
    RegraDeCategoria? Vencedora, long CategoriaId, string? Nome, string? Etiqueta, bool PorAproximacao);

/// <summary>
/// Nome and Etiqueta default to null when omitted.
/// </summary>
public sealed record NovaRegraDeCategoria(
    string Operador,
    string Texto,
    long? ContaId,
    decimal? ValorMin,
    decimal? ValorMax,
    long CategoriaId,
    string? Nome = null,
    string? Etiqueta = null);

public sealed record PreviaDaRegra(long RegraId, int Casa, int SemCategoria);
public sealed record PreviaDaAplicacao(
    int Linhas,
    int ComCategoriaFiscal,
    int TrocamONome,
    int GanhamEtiqueta,
    IReadOnlyList<(long LancamentoId, ResultadoDasRegras Resultado)> Itens);
