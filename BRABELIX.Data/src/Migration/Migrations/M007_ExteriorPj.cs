/*
 * Adds tables for foreign investments and their dated events, and for legal entities with yearly
 * figures and monthly distributions. It then adds a nullable fonte_pj_id column to the existing
 * provento table. Each foreign event stores its amount in the original currency, the exchange rate
 * used and the BRL amount side by side. The final ALTER needs provento to exist already, and
 * existing provento rows get NULL in the new column.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M 07 — modalidade G (conta no exterior) + H (declarante-PJ).
/// SÓ ADITIVO: tabelas novas + 1 ALTER aditivo em
/// `provento` (`fonte_pj_id`, NULL). Valores-moeda sempre TEXT (decimais).
/// `evento_exterior.valor_brl` é gravado para auditoria (valor_moeda×cotação).
/// </summary>
public sealed class M007_ExteriorPj : IMigration
{
    public int Version => 7;
    public string Name => "exterior-pj";

    /// <summary>
    /// Like the other migrations, Up runs a single batch with no existence checks, so a second run
    /// fails on the first CREATE TABLE.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The evento_exterior table CHECK ties imposto_reembolsavel to tipo. For example, tipo
        // 'imposto_pago' with 1 is accepted, 'imposto_pago' with 2 is rejected, and 'rendimento'
        // with 0 is rejected. pj_dado_anual allows one row per entity per year. distribuicao_pj
        // limits competencia_mes to 1–12 and indexes entity, year and month for per-period reads.
        cmd.CommandText = @"
CREATE TABLE aplicacao_exterior (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    nome      TEXT NOT NULL,
    tipo      TEXT,
    moeda     TEXT NOT NULL,
    pais      TEXT,
    ativa     INTEGER NOT NULL DEFAULT 1,
    criado_em TEXT NOT NULL
);

CREATE TABLE evento_exterior (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    aplicacao_exterior_id INTEGER NOT NULL REFERENCES aplicacao_exterior(id) ON DELETE RESTRICT,
    tipo                  TEXT NOT NULL CHECK (tipo IN ('rendimento','perda','imposto_pago')),
    data                  TEXT NOT NULL,
    valor_moeda           TEXT NOT NULL,
    cotacao_informada     TEXT NOT NULL,               -- PTAX venda, fato gerador (4 casas preservadas)
    valor_brl             TEXT NOT NULL,               -- gravado p/ auditoria; recompute confere = moeda×cotação
    imposto_reembolsavel  INTEGER,                     -- só p/ imposto_pago; NULL nos demais (CHECK abaixo)
    origem_id             INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em             TEXT NOT NULL,
    CHECK (
        (tipo =  'imposto_pago' AND imposto_reembolsavel IN (0,1)) OR
        (tipo <> 'imposto_pago' AND imposto_reembolsavel IS NULL)
    )
);
CREATE INDEX ix_evento_ext_aplic_data ON evento_exterior(aplicacao_exterior_id, data);

CREATE TABLE pessoa_juridica (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    nome      TEXT NOT NULL,
    cnpj      TEXT,
    setor     TEXT NOT NULL DEFAULT 'geral34' CHECK (setor IN ('geral34','financeiras40','bancos45')),
    ativa     INTEGER NOT NULL DEFAULT 1,
    criado_em TEXT NOT NULL
);

CREATE TABLE pj_dado_anual (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    pj_id             INTEGER NOT NULL REFERENCES pessoa_juridica(id) ON DELETE RESTRICT,
    ano               INTEGER NOT NULL,
    irpj_csll_devidos TEXT NOT NULL,
    lucro_contabil    TEXT NOT NULL,
    criado_em         TEXT NOT NULL,
    UNIQUE (pj_id, ano)
);

CREATE TABLE distribuicao_pj (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    pj_id            INTEGER NOT NULL REFERENCES pessoa_juridica(id) ON DELETE RESTRICT,
    competencia_ano  INTEGER NOT NULL,
    competencia_mes  INTEGER NOT NULL CHECK (competencia_mes BETWEEN 1 AND 12),
    valor            TEXT NOT NULL,
    estoque_pre2026  INTEGER NOT NULL DEFAULT 0,
    irrf_informado   TEXT NOT NULL DEFAULT '0',
    origem_id        INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em        TEXT NOT NULL
);
CREATE INDEX ix_distrib_pj_comp ON distribuicao_pj(pj_id, competencia_ano, competencia_mes);

-- MIGRAÇÃO PROMETIDA (copy-not-delete): vínculo fonte-PJ do provento (M09). Aditivo, NULL — F1 intacta.
ALTER TABLE provento ADD COLUMN fonte_pj_id INTEGER REFERENCES pessoa_juridica(id) ON DELETE RESTRICT;
";
        // Runs the batch. The ALTER TABLE comes last, after pessoa_juridica exists for its
        // reference.
        cmd.ExecuteNonQuery();
    }
}
