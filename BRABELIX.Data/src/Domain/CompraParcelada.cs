using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Uma <b>compra em parcelas</b>: a conta, a descrição, o valor total, o número de parcelas,
/// a data da compra e, opcionalmente, a categoria.
/// </summary>
public sealed record CompraParcelada(
    long Id,
    long ContaId,
    string Descricao,
    decimal ValorTotal,
    int ParcelasTotal,
    string DataCompra,
    long? CategoriaId,
    string CriadoEm)
{
    /// <summary>
    /// Id 0 and an empty CriadoEm mark a record not yet stored. Values pass through unchecked, so a
    /// zero total or zero installments is accepted here.
    /// </summary>
    public static CompraParcelada Nova(long contaId, string descricao, decimal valorTotal, int parcelasTotal, string dataCompra, long? categoriaId = null) =>
        new(0, contaId, descricao, valorTotal, parcelasTotal, dataCompra, categoriaId, "");
}
