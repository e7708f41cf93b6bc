/*
 * Defines the record for one portfolio operation on an asset, with a factory for creating new
 * entries.
 */
namespace BRABELIX.Data.Domain;

/// <summary>Operação de carteira.</summary>
public sealed record Operacao(
    long Id, long AtivoId, long? ContaId,
    string Tipo, string Data,
    decimal Quantidade, decimal PrecoUnitario, decimal Custos, long? OrigemId, string CriadoEm,
    decimal Irrf = 0m, bool NaoDayTrade = false)
{
    /// <summary>
    /// Builds an operation that has not been saved yet: Id is 0, CriadoEm is empty, and NaoDayTrade
    /// keeps its false default.
    /// </summary>
    public static Operacao Nova(long ativoId, string tipo, string data,
        decimal quantidade, decimal precoUnitario, decimal custos = 0m,
        long? contaId = null, long? origemId = null, decimal irrf = 0m)
        => new(0, ativoId, contaId, tipo, data, quantidade, precoUnitario, custos, origemId, "", irrf);
}
