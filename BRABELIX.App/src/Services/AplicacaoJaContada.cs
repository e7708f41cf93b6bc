using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services
{
    /// <summary>
    /// O alerta ao lançar uma movimentação cujo par, em outra conta e no mesmo
    /// dia e valor, já é aporte ou resgate de uma aplicação — e a aplicação
    /// já conta esse dinheiro.
    /// </summary>
    public static class AplicacaoJaContada
    {
        /// Mensagem vazia se nenhum par carrega o mesmo valor no mesmo dia; o
        /// alerta só explica, e o envio vai em frente.
        public static string Aviso(SqliteConnection conn, long contaId, string dataIso, decimal valor, long lancamentoId)
        {
            // Zero never matches anything worth warning about.
            if (valor == 0m) return "";
            List<(long Id, string Valor, string Conta, string Aplicacao, string Tipo)> pares;
            try
            {
                pares = conn.Query<(long Id, string Valor, string Conta, string Aplicacao, string Tipo)>(
                    @"SELECT l.id AS Id, l.valor AS Valor, c.nome AS Conta, a.nome AS Aplicacao, ea.tipo AS Tipo
                      FROM evento_aplicacao ea JOIN lancamento l ON l.id = ea.lancamento_id
                      JOIN conta c ON c.id = l.conta_id
                      JOIN aplicacao_financeira a ON a.id = ea.aplicacao_id
                      WHERE l.data = @dataIso AND l.conta_id <> @contaId AND l.id <> @lancamentoId
                        AND ea.tipo IN ('aporte','resgate')",
                    new { dataIso, contaId, lancamentoId }).ToList();
            }
            catch (SqliteException) { return ""; }

            // Only the magnitude is compared, because the pair of a transfer has the opposite
            // sign. So -500 here matches +500 on the other side.
            decimal alvo = Math.Abs(valor);
            foreach (var (id, val, conta, aplicacao, tipo) in pares)
            {
                // Stored values are text in invariant format, and any that don't parse are
                // skipped.
                if (!decimal.TryParse(val, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) continue;
                if (Math.Abs(v) != alvo) continue;
                string acao = tipo == "aporte" ? "aporte" : "resgate";
                // The leading space lets the warning be appended straight after another message.
                return $" Atenção: na conta «{conta.Trim()}», a linha #{id} do mesmo dia e do mesmo valor já é {acao} da aplicação «{aplicacao.Trim()}», "
                    + "e a aplicação já conta esse dinheiro. Se esta linha é o mesmo movimento, exclua-a para não somar duas vezes.";
            }
            return "";
        }
    }
}
