/*
 * Two immutable positional records carry payment and exchange values, with value-based equality.
 */
namespace BRABELIX.Data.Services;

public sealed record PagamentoDoBem(
    long LancamentoId,
    long   ContaId,
    string Data,
    decimal Valor,
    string Descricao,
    bool   Ligado,
    bool   NoCusto);

/// <summary>
/// ComponenteId is nullable, so an exchange may have none.
/// </summary>
public sealed record TrocaDeBem(
    long Id, long BemSaiuId, long BemEntrouId,
    string Data, decimal Valor, long? ComponenteId);
