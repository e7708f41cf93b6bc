/*
 * Creates the futures schema: a contract table keyed by a unique code, and an operation table
 * whose rows are each a buy or a sell pointing to one contract, plus indexes for reading
 * operations by contract and date and by account. Every CREATE statement uses IF NOT EXISTS, so
 * running Up on a base that already has these objects changes nothing. Numbers are stored as text,
 * and the CHECK clauses cast them to REAL to keep the multiplier, quantity and price positive and
 * the costs and IRRF non-negative.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M161: os contratos futuros e as operações que os movimentam.
/// O contrato guarda a raiz, o vencimento, o multiplicador e a linha do demonstrativo; a operação,
/// a compra ou a venda com quantidade, preço, custos e IRRF.
/// </summary>
public sealed class M161_ContratosFuturos : IMigration
{
    public int Version => 161;
    public string Name => "contratos-futuros";

    /// <summary>
    /// The operation table references futuro_contrato with ON DELETE RESTRICT, so a contract that
    /// still has operations cannot be deleted while SQLite enforces foreign keys.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // CAST to REAL decides the checks: a quantity of '0' gives 0.0, fails quantidade > 0, and
        // the insert is rejected; likewise linha accepts only the four listed values.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS futuro_contrato (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo         TEXT NOT NULL UNIQUE,                    -- WINJ26: a raiz, a letra do mês e o ano
    raiz           TEXT NOT NULL,                           -- WIN
    vencimento     TEXT,                                    -- AAAA-MM-DD (nulo quando a raiz ⛔ tem regra conferida e o usuário ⛔ informou)
    multiplicador  TEXT NOT NULL,                           -- reais por ponto, informado no cadastro (WIN 0.20, WDO 10, conferidos na B3)
    linha          TEXT NOT NULL DEFAULT 'outros',          -- a linha do Demonstrativo do programa
    criado_em      TEXT NOT NULL,
    CHECK (linha IN ('dolar','indice','juros','outros')),
    CHECK (CAST(multiplicador AS REAL) > 0),
    CHECK (length(codigo) > 0 AND length(raiz) > 0)
);

CREATE TABLE IF NOT EXISTS futuro_operacao (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    contrato_id    INTEGER NOT NULL REFERENCES futuro_contrato(id) ON DELETE RESTRICT,
    conta_id       INTEGER REFERENCES conta(id) ON DELETE RESTRICT,
    tipo           TEXT NOT NULL,
    data           TEXT NOT NULL,
    quantidade     TEXT NOT NULL,                           -- contratos
    preco          TEXT NOT NULL,                           -- em pontos (o índice) ou em reais por mil dólares (o dólar)
    custos         TEXT NOT NULL DEFAULT '0',
    irrf           TEXT NOT NULL DEFAULT '0',
    origem_id      INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    nao_day_trade  INTEGER NOT NULL DEFAULT 0,
    criado_em      TEXT NOT NULL,
    CHECK (tipo IN ('compra','venda')),
    CHECK (nao_day_trade IN (0,1)),
    CHECK (CAST(quantidade AS REAL) > 0 AND CAST(preco AS REAL) > 0),
    CHECK (CAST(custos AS REAL) >= 0 AND CAST(irrf AS REAL) >= 0)
);
CREATE INDEX IF NOT EXISTS ix_futuro_operacao_contrato_data ON futuro_operacao(contrato_id, data);
CREATE INDEX IF NOT EXISTS ix_futuro_operacao_conta ON futuro_operacao(conta_id);";
        // ExecuteNonQuery runs all statements in the text, in order, in one call.
        cmd.ExecuteNonQuery();
    }
}
