/*
 * Two immutable positional records with value-based equality that only carry data.
 */
namespace BRABELIX.Data.Services;

/// <summary>
/// AplicacaoId and GrupoId are nullable, so an allocation need not set both.
/// </summary>
public sealed record AlocacaoPercentual(long Id, long MetaId, long? AplicacaoId, long? GrupoId, decimal Percentual, string Data, string Motivo);

public sealed record CaixinhaParaConverter(long GrupoId, string Caixinha, long RestoId, decimal Fixo, decimal BaseHoje);
