namespace BRABELIX.Data.Repositories;

using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

/// <summary>
/// As COMPRAS PARCELADAS do cartão: a tabela <c>compra_parcelada</c> guarda o GRUPO
/// (conta, descrição, valor total, nº de parcelas), e cada parcela é um
/// <see cref="Domain.Lancamento"/> com <c>compra_parcelada_id</c> apontando pra esse grupo.
/// </summary>
public sealed class CompraParceladaRepository : RepositorioBase
{
    /// <summary>
    /// These aliases map the snake_case columns onto the CompraParcelada member names. Keep them in
    /// step with that type.
    /// </summary>
    private const string Cols =
        "id AS Id, conta_id AS ContaId, descricao AS Descricao, valor_total AS ValorTotal, " +
        "parcelas_total AS ParcelasTotal, data_compra AS DataCompra, categoria_id AS CategoriaId, " +
        "criado_em AS CriadoEm";

    public CompraParceladaRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    #region métodos públicos

    /// <summary>
    /// Grava o grupo e devolve o <see cref="CompraParcelada"/> atualizado, com <c>Id</c> atribuído
    /// e <c>CriadoEm</c> preenchido. Aceita a <paramref name="tx"/> que o chamador abriu, pra gravar
    /// grupo e filhas atômicos; sem ela, cada chamada vai pra uma transação própria do SQLite.
    /// </summary>
    public CompraParcelada Inserir(CompraParcelada c, SqliteTransaction? tx = null) => Timing.Run("CompraParcelada.Inserir", () =>
    {
        // This timestamp is read once so that the stored row and the returned copy carry the same
        // value.
        var agora = Agora();
        // Passing tx makes the insert join the caller's transaction. last_insert_rowid() shares
        // the command, so it reads this insert's id.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO compra_parcelada(conta_id,descricao,valor_total,parcelas_total,data_compra,categoria_id,criado_em) " +
            "VALUES(@ContaId,@Descricao,@ValorTotal,@ParcelasTotal,@DataCompra,@CategoriaId,@Agora); SELECT last_insert_rowid();",
            new { c.ContaId, c.Descricao, c.ValorTotal, c.ParcelasTotal, c.DataCompra, c.CategoriaId, Agora = agora }, tx);
        // The with expression returns a new copy, so the instance the caller passed keeps its old
        // Id and CriadoEm.
        return c with { Id = id, CriadoEm = agora };
    });

    /// <summary>O grupo pelo Id. Null = não existe (ou já foi apagado).</summary>
    public CompraParcelada? Obter(long id) => Timing.Run("CompraParcelada.Obter", () =>
        Conn.QuerySingleOrDefault<CompraParcelada?>($"SELECT {Cols} FROM compra_parcelada WHERE id=@id", new { id }));

    /// <summary>
    /// As parcelas-lançamento filhas do grupo, ordenadas por data (a primeira parcela primeiro).
    /// </summary>
    public IReadOnlyList<Lancamento> Filhas(long compraId) => Timing.Run("CompraParcelada.Filhas", () =>
        Conn.Query<Lancamento>(
            "SELECT id AS Id, conta_id AS ContaId, data AS Data, valor AS Valor, categoria_id AS CategoriaId, " +
            "descricao AS Descricao, transferencia_id AS TransferenciaId, origem_id AS OrigemId, criado_em AS CriadoEm, " +
            "id_externo AS IdExterno, observacao AS Observacao, conciliado AS Conciliado, anexo_id AS AnexoId, " +
            "bem_id AS BemId, parcela_id AS ParcelaId, beneficiario_id AS BeneficiarioId, " +
            "compra_parcelada_id AS CompraParceladaId, ir_retido AS IrRetido, inss_retido AS InssRetido, " +
            "fonte_pagadora AS FontePagadora, para_quem_id AS ParaQuemId, data_fatura AS DataFatura " +
            "FROM lancamento WHERE compra_parcelada_id=@compraId ORDER BY data, id",
            new { compraId }).AsList());

    /// <summary>
    /// Apaga o grupo e TODOS os seus lançamentos-filhos numa transação só. Retorna quantos
    /// lançamentos foram apagados.
    /// </summary>
    public int ExcluirEmBloco(long compraId) => Timing.Run("CompraParcelada.ExcluirEmBloco", () =>
    {
        // This opens its own transaction on Conn, so it is not meant to run inside one the caller
        // already holds.
        using var tx = Conn.BeginTransaction();
        try
        {
            // Children are deleted first, so no instalment is left pointing at a group that is
            // gone.
            var apagadosLanc = Conn.Execute(
                "DELETE FROM lancamento WHERE compra_parcelada_id=@compraId",
                new { compraId }, tx);
            // An id that does not exist deletes nothing, still commits, and returns 0.
            Conn.Execute("DELETE FROM compra_parcelada WHERE id=@compraId", new { compraId }, tx);
            tx.Commit();
            return apagadosLanc;
        }
        catch
        {
            // The rollback undoes both deletes together, and the rethrow hands the caller the
            // original exception.
            tx.Rollback();
            throw;
        }
    });

    /// <summary>
    /// Ids dos lançamentos DESTA conta que pertencem a um grupo incompleto: o grupo tem menos
    /// filhas que <c>parcelas_total</c> E a soma das filhas, em módulo, fica abaixo do
    /// <c>valor_total</c>.
    /// </summary>
    public IReadOnlySet<long> Orfas(long contaId) => Timing.Run("CompraParcelada.Orfas", () =>
        Conn.Query<long>(
            "SELECT l.id FROM lancamento l JOIN compra_parcelada c ON c.id = l.compra_parcelada_id " +
            "WHERE l.conta_id=@contaId AND (SELECT count(*) FROM lancamento f WHERE f.compra_parcelada_id = c.id) < c.parcelas_total " +
            "  AND abs((SELECT total(CAST(f.valor AS REAL)) FROM lancamento f WHERE f.compra_parcelada_id = c.id)) < abs(CAST(c.valor_total AS REAL)) - 0.005",
            new { contaId }).ToHashSet());
    #endregion
}
