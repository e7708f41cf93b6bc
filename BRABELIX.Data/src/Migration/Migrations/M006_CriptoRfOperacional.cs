/*
 * Creates the schema for crypto assets and their buy/sell operations, for fixed-income and fund
 * applications with their dated events, for locally stored quotes, for key-value preferences and
 * for a single-row backup counter. Everything runs as one multi-statement SQL batch in Up.
 * Quantities, prices and money are TEXT, so decimal values keep their full scale. References use
 * ON DELETE RESTRICT, so SQLite refuses to delete a referenced asset, application or import origin
 * while rows still point at it, as long as foreign-key enforcement is on for the connection.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M006 — modalidades D–F (cripto + RF/fundos).
/// SÓ ADITIVO: tabelas novas, com FKs NOT NULL para o ativo/aplicação e `origem_id` opcional.
/// Moedas e valores SEMPRE TEXT (decimais): a fonte tem 18 casas e REAL perde
/// precisão nos custos médios. Também cria preferências e o contador de backup (singleton).
/// </summary>
public sealed class M006_CriptoRfOperacional : IMigration
{
    /// <summary>
    /// Position of this step in the IMigration sequence, between the fifth and seventh migrations.
    /// </summary>
    public int Version => 6;
    public string Name => "cripto-rf-operacional";

    /// <summary>
    /// The batch has no IF NOT EXISTS, so it can run only once, on a database that does not yet
    /// have these tables. A second run fails at the first CREATE TABLE.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Statements run in the order written, so each table exists before its indexes.
        // cripto_ativo.simbolo is UNIQUE, so each symbol has one row. cotacao_local's
        // UNIQUE(ativo_ref, data, fonte) lets one 'snapshot' quote and one 'manual' quote coexist
        // for the same reference and date, but not two of the same source. The contador_backup row
        // with id 1 is seeded here, so later code can update it without inserting it first.
        cmd.CommandText = @"
CREATE TABLE cripto_ativo (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    simbolo   TEXT NOT NULL UNIQUE,
    nome      TEXT,
    ativa     INTEGER NOT NULL DEFAULT 1,
    criado_em TEXT NOT NULL
);

CREATE TABLE cripto_operacao (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    cripto_ativo_id INTEGER NOT NULL REFERENCES cripto_ativo(id) ON DELETE RESTRICT,
    tipo            TEXT NOT NULL CHECK (tipo IN ('compra','venda')),
    data            TEXT NOT NULL,
    quantidade      TEXT NOT NULL,                 -- 18 casas (fidelidade à fonte)
    preco_unitario  TEXT NOT NULL,
    custos          TEXT NOT NULL DEFAULT '0',
    exchange        TEXT,
    origem_id       INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em       TEXT NOT NULL
);
CREATE INDEX ix_cripto_op_ativo_data ON cripto_operacao(cripto_ativo_id, data);
CREATE INDEX ix_cripto_op_data       ON cripto_operacao(data);

CREATE TABLE aplicacao_financeira (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    classe          TEXT NOT NULL CHECK (classe IN ('rf','fundo')),
    tipo            TEXT NOT NULL CHECK (tipo IN ('cdb','lci','lca','tesouro','rdb','fundo_aberto','outro')),
    nome            TEXT NOT NULL,
    indexador       TEXT CHECK (indexador IN ('pre','pos_cdi','ipca','selic','outro')),
    taxa_contratada TEXT,
    prazo_fiscal    TEXT CHECK (prazo_fiscal IN ('curto','longo')),   -- fundos → alimenta M04
    data_aplicacao  TEXT NOT NULL,
    data_vencimento TEXT,
    valor_aplicado  TEXT NOT NULL,
    conta_id        INTEGER REFERENCES conta(id) ON DELETE RESTRICT,
    ativa           INTEGER NOT NULL DEFAULT 1,
    origem_id       INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em       TEXT NOT NULL
);

CREATE TABLE evento_aplicacao (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    aplicacao_id  INTEGER NOT NULL REFERENCES aplicacao_financeira(id) ON DELETE RESTRICT,
    tipo          TEXT NOT NULL CHECK (tipo IN ('aporte','resgate','rendimento','come_cotas','ir_retido')),
    data          TEXT NOT NULL,
    valor         TEXT NOT NULL,
    origem_id     INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em     TEXT NOT NULL
);
CREATE INDEX ix_evento_aplic_data ON evento_aplicacao(aplicacao_id, data);

CREATE TABLE cotacao_local (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    ativo_ref TEXT NOT NULL,                       -- ticker / símbolo / ISO-moeda
    data      TEXT NOT NULL,
    valor     TEXT NOT NULL,
    fonte     TEXT NOT NULL CHECK (fonte IN ('snapshot','manual')),
    carimbo   TEXT NOT NULL,
    criado_em TEXT NOT NULL,
    UNIQUE (ativo_ref, data, fonte)
);

CREATE TABLE preferencia (
    chave         TEXT PRIMARY KEY,
    valor         TEXT NOT NULL,
    atualizado_em TEXT NOT NULL
);

CREATE TABLE contador_backup (
    id                        INTEGER PRIMARY KEY,   -- singleton id=1
    fechamentos_desde_ultimo  INTEGER NOT NULL DEFAULT 0,
    ultimo_backup_em          TEXT
);
INSERT INTO contador_backup(id, fechamentos_desde_ultimo, ultimo_backup_em) VALUES (1, 0, NULL);
";
        // Runs the whole batch. Nothing is read back.
        cmd.ExecuteNonQuery();
    }
}
