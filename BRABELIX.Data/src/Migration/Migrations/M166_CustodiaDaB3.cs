/*
 * Creates the tables for B3 custody positions and for loans granted, with their receipts. Up sends
 * every CREATE statement in one command on the caller's connection. IF NOT EXISTS lets a rerun
 * skip tables that already exist.
 */
using System;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A custódia da B3, carregada do extrato: a posição por ticker, instituição de
/// custódia e data (o filtro «Data» do extrato), única por essa tríade.
///
/// O empréstimo concedido (grupo 05, código 01) é o espelho da dívida: o crédito
/// a receber de outra pessoa, numa tabela só dele, com os recebimentos ligados
/// aos lançamentos.
/// </summary>
public sealed class M166_CustodiaDaB3 : IMigration
{
    public int    Version => 166;
    public string Name    => "custodia-da-b3";

    /// <summary>
    /// The referenced tables origem_import, pessoa and lancamento must exist when these foreign
    /// keys are enforced, so this migration has to run after they are created.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Quantities and money are kept as TEXT. Loading the same day, ticker and institution
        // twice breaks the custody UNIQUE constraint instead of adding a row. Deleting a person
        // who is the creditor on a loan is refused, while deleting a debtor only clears
        // devedor_pessoa_id. Deleting a loan or a lancamento removes its receipt rows, and
        // UNIQUE(lancamento_id) lets each lancamento back only one receipt across all loans.
        // SQLite applies these foreign-key actions only when foreign keys are enabled on the
        // connection.
        cmd.CommandText =
            "\r\nCREATE TABLE IF NOT EXISTS custodia_b3 (\r\n    id           INTEGER PRIMARY KEY AUTOINCREMENT,\r\n    data         TEXT NOT NULL,                 -- o dia da posição (o filtro «Data» do extrato), AAAA-MM-DD\r\n    ticker       TEXT NOT NULL,                 -- o código de negociação, em maiúsculas\r\n    instituicao  TEXT NOT NULL,                 -- a instituição de custódia, como o extrato a escreve\r\n    quantidade   TEXT NOT NULL,\r\n    preco        TEXT NULL,                     -- o preço de fechamento do dia\r\n    valor        TEXT NULL,                     -- o valor atualizado\r\n    cpf          TEXT NULL,                     -- o CPF do cabeçalho do extrato (só os dígitos)\r\n    origem_id    INTEGER NULL REFERENCES origem_import(id) ON DELETE SET NULL,\r\n    criado_em    TEXT NOT NULL,\r\n    UNIQUE (data, ticker, instituicao)\r\n);\r\nCREATE INDEX IF NOT EXISTS ix_custodia_b3_data ON custodia_b3(data);\r\n-- o empréstimo concedido (grupo 05, código 01): o crédito a receber de outra pessoa, o espelho da dívida\r\nCREATE TABLE IF NOT EXISTS emprestimo_concedido (\r\n    id                 INTEGER PRIMARY KEY AUTOINCREMENT,\r\n    pessoa_id          INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT,   -- o credor (quem emprestou)\r\n    devedor            TEXT NOT NULL,                                            -- o nome do devedor, como a tela o diz\r\n    devedor_cpf        TEXT NULL,                                                -- o CPF da declaração (só os dígitos; a tela não o mostra)\r\n    devedor_pessoa_id  INTEGER NULL REFERENCES pessoa(id) ON DELETE SET NULL,    -- o devedor, quando ele está em Pessoas\r\n    descricao          TEXT NOT NULL,\r\n    saldo_inicial      TEXT NOT NULL,                                            -- o saldo a receber no dia da abertura\r\n    saldo_anterior     TEXT NULL,                                                -- o saldo de 31/12 do ano anterior (o da declaração)\r\n    saldo_em           TEXT NOT NULL,                                            -- o dia da abertura, AAAA-MM-DD\r\n    valor_parcela      TEXT NULL,\r\n    parcelas_restantes INTEGER NULL,\r\n    inicio             TEXT NULL,                                                -- o primeiro recebimento esperado\r\n    origem_id          INTEGER NULL REFERENCES origem_import(id) ON DELETE SET NULL,\r\n    ativo              INTEGER NOT NULL DEFAULT 1,\r\n    criado_em          TEXT NOT NULL\r\n);\r\nCREATE TABLE IF NOT EXISTS emprestimo_concedido_recebimento (\r\n    id             INTEGER PRIMARY KEY AUTOINCREMENT,\r\n    emprestimo_id  INTEGER NOT NULL REFERENCES emprestimo_concedido(id) ON DELETE CASCADE,\r\n    lancamento_id  INTEGER NOT NULL REFERENCES lancamento(id) ON DELETE CASCADE,\r\n    criado_em      TEXT NOT NULL,\r\n    UNIQUE (lancamento_id)\r\n);";
        // The statements run in order. If one fails, the ones before it stay applied unless the
        // caller has opened a transaction.
        cmd.ExecuteNonQuery();
    }
}
