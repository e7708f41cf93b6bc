/*
 * Immutable record holding one allocation: ids, type, target, percentage, a date kept as text, and
 * an optional reason.
 */
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Services;

public sealed record AlocacaoEmAtivo(long Id, long MetaId, string Tipo, long AlvoId, decimal Percentual, string Data, string? Motivo);
