/*
 * Immutable positional record for one found item, with nullable AtivoId and LancamentoId.
 */
namespace BRABELIX.Data.Services;

public record ProventoAchado(
    string IdExterno,
    string Data,
    decimal Valor,
    string Descricao,
    string TipoSugerido,
    string Ticker,
    long? AtivoId,
    long? LancamentoId);
