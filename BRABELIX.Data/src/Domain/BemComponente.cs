namespace BRABELIX.Data.Domain;

/// <summary>
/// Um item do custo de um bem — o terreno, a construção, o acabamento, as reformas, um veículo, uma participação.
/// </summary>
public sealed record BemComponente(long Id, long BemId, string Tipo, string Data, decimal Valor, long? ContratoId, long? OrigemId, string CriadoEm)
{
    /// <summary>Um componente novo, ainda sem Id nem data de criação.</summary>
    public static BemComponente Novo(long bemId, string tipo, string data, decimal valor, long? contratoId = null, long? origemId = null)
        => new(0, bemId, tipo, data, valor, contratoId, origemId, "");
}
