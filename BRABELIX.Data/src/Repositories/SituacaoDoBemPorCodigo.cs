namespace BRABELIX.Data.Repositories;

/// <summary>Situação (valor) de um bem por código num ano.</summary>
public sealed record SituacaoDoBemPorCodigo(long ItemId, int Ano, decimal Valor);
