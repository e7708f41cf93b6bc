using System.Collections.Generic;
using Dapper;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Baixa atômica de uma parcela de financiamento paga:
/// marca a parcela como paga e — quando aplicável — grava os componentes
/// (amortização/juros) no custo do bem, tudo numa única transação. É a
/// operação que o repositório genérico de domínio (<see cref="ParcelaRepository"/>)
/// não concentra porque cruza 2 tabelas e mexe em custo.
/// </summary>
public sealed class BaixaParcelaRepository : RepositorioBase
{
    public BaixaParcelaRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>Baixa a parcela paga. Havendo bem, grava no custo dele um
    /// componente (amortização/juros) para cada valor diferente de zero.
    /// <paramref name="txExterna"/> permite
    /// compor a baixa ao sincronizar (o contrato inteiro vai numa transação só).</summary>
    public void Baixar(long parcelaId, long? bemId, long? contratoId, long? lancamentoId,
        string dataPagamento, IReadOnlyList<(string Tipo, decimal Valor)> componentes,
        Microsoft.Data.Sqlite.SqliteTransaction? txExterna = null) => Timing.Run("BaixaParcela.Baixar", () =>
    {
        var agora = Agora();
        // The method opens its own transaction only when the caller passes none. With txExterna,
        // committing and rolling back belong to the caller.
        var tx = txExterna ?? Conn.BeginTransaction();
        try
        {
            Conn.Execute(
                "UPDATE parcela SET pago=1, lancamento_id=@lancamentoId, data_pagamento=@dataPagamento WHERE id=@parcelaId",
                new { parcelaId, lancamentoId, dataPagamento }, transaction: tx);
            // Without a bemId only the instalment is marked, and the components are ignored.
            if (bemId is { } b)
                foreach (var (tipo, valor) in componentes)
                {
                    // Zero values are skipped so the cost gets no empty rows. Negative values are
                    // inserted as given.
                    if (valor == 0m) continue;
                    Conn.Execute(
                        "INSERT INTO bem_componente(bem_id,tipo,data,valor,contrato_id,origem_id,criado_em) " +
                        "VALUES(@bem,@tipo,@data,@valor,@contratoId,NULL,@agora)",
                        new { bem = b, tipo, data = dataPagamento, valor, contratoId, agora }, transaction: tx);
                }
            // Commit and dispose only a transaction this method opened. An external one stays open
            // for the rest of the caller's batch.
            if (txExterna is null) { tx.Commit(); tx.Dispose(); }
        }
        catch
        {
            // The rollback undoes both the paid mark and any component rows already inserted. With
            // an external transaction the exception is rethrown untouched, and the caller decides.
            if (txExterna is null) { tx.Rollback(); tx.Dispose(); }
            throw;
        }
    });
}
