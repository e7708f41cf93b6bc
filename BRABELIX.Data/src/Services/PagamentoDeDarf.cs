/*
 * Result record for a DARF payment: entry, reuse flag and total.
 */
using System.Text.Json.Serialization;

namespace BRABELIX.Data.Services;

public sealed record PagamentoDeDarf(long LancamentoId, bool LigadoAExistente, decimal Total);
