/*
 * Stores the installments of a financing plan in the parcela table. Inserir creates a row without
 * amortizacao or juros. AtualizarRecalculo later sets valor, amortizacao and juros, but only while
 * pago=0. MarcarPaga sets pago=1 with the lancamento and payment date, after which recalculation
 * no longer changes that row.
 */
using System.Collections.Generic;
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Parcelas do plano de um financiamento. Só o repositório grava
/// <c>Amortizacao</c>/<c>Juros</c>; o domínio nunca faz dinheiro (FIB).
/// </summary>
public sealed class ParcelaRepository : RepositorioBase
{
    public ParcelaRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// Includes amortizacao and juros, which among the writes here only AtualizarRecalculo sets.
    /// </summary>
    private const string Cols =
        """
        id AS Id, contrato_id AS ContratoId, numero AS Numero, vencimento AS Vencimento,
        valor AS Valor, pago AS Pago, data_pagamento AS DataPagamento,
        lancamento_id AS LancamentoId, origem_id AS OrigemId, criado_em AS CriadoEm,
        amortizacao AS Amortizacao, juros AS Juros
        """;

    /// <summary>Atualiza o valor (e a decomposição) de uma parcela no
    /// recálculo de competência — só parcelas não pagas passam
    /// por aqui (ver UpsertParcelasComputadas).</summary>
    public void AtualizarRecalculo(long id, decimal valor, decimal amortizacao, decimal juros,
        Microsoft.Data.Sqlite.SqliteTransaction? tx = null) => Timing.Run("Parcela.AtualizarRecalculo",
        () => Conn.Execute(
            "UPDATE parcela SET valor=@valor, amortizacao=@amortizacao, juros=@juros WHERE id=@id AND pago=0",
            new { id, valor, amortizacao, juros }, transaction: tx));

    /// <summary>
    /// Returns p with Id and CriadoEm replaced, without reading the row back, and any Amortizacao
    /// or Juros carried by p is not stored.
    /// </summary>
    public Parcela Inserir(Parcela p, Microsoft.Data.Sqlite.SqliteTransaction? tx = null) => Timing.Run("Parcela.Inserir", () =>
    {
        var agora = Agora();
        try
        {
            var id = Conn.ExecuteScalar<long>(
                """
                INSERT INTO parcela(contrato_id,numero,vencimento,valor,
                    pago,data_pagamento,lancamento_id,origem_id,criado_em)
                VALUES(@ContratoId,@Numero,@Vencimento,@Valor,
                    @Pago,@DataPagamento,@LancamentoId,@OrigemId,@Agora);
                SELECT last_insert_rowid();
                """, new { p.ContratoId, p.Numero, p.Vencimento, p.Valor,
                    p.Pago, p.DataPagamento, p.LancamentoId, p.OrigemId, Agora = agora }, tx);
            return p with { Id = id, CriadoEm = agora };
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (IsUniqueViolation(ex))
        {
            // A unique-constraint failure surfaces as RegistroDuplicadoException naming the
            // installment number, while any other SqliteException propagates unchanged.
            throw new RegistroDuplicadoException("parcela", $"o número {p.Numero} deste contrato");
        }
    });

    public Parcela? Obter(long id) => Timing.Run("Parcela.Obter",
        () => Conn.QuerySingleOrDefault<Parcela>($"SELECT {Cols} FROM parcela WHERE id=@id", new { id }));

    /// <summary>
    /// Gives all installments of the contract, paid or not, ordered by number, or an empty list
    /// when there are none.
    /// </summary>
    public IReadOnlyList<Parcela> DoContrato(long contratoId) => Timing.Run("Parcela.DoContrato",
        () => Conn.Query<Parcela>($"SELECT {Cols} FROM parcela WHERE contrato_id=@contratoId ORDER BY numero",
            new { contratoId }).AsList());

    /// <summary>
    /// Has no pago condition and no transaction parameter, so calling it on an already paid row
    /// overwrites lancamento_id and data_pagamento.
    /// </summary>
    public void MarcarPaga(long id, long lancamentoId, string dataPagamento) => Timing.Run("Parcela.MarcarPaga",
        () => Conn.Execute(
            "UPDATE parcela SET pago=1, lancamento_id=@lancamentoId, data_pagamento=@dataPagamento WHERE id=@id",
            new { id, lancamentoId, dataPagamento }));
}
