/*
 * Creates assets (bem) together with their financing contracts, cost components and installments,
 * plus an apuracao table that keeps computed and declared JSON per engine and period. A contract
 * may link to an asset. A component must link to an asset and may link to a contract. An
 * installment must link to a contract and may link to a ledger entry (lancamento). Sales change
 * situacao and fill the exit fields instead of deleting the row.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M08 — bens/financiamentos + o tripé de apurações persistidas.
/// SÓ ADITIVO: 5 tabelas novas, nenhuma alteração a tabela existente. Valores-moeda sempre TEXT
/// (decimal invariant).
/// </summary>
public sealed class M008_BensApuracoes : IMigration
{
    public int Version => 8;
    public string Name => "bens-apuracoes";

    /// <summary>
    /// Single batch with no guards. It depends on lancamento and origem_import being defined
    /// elsewhere for its references.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // parcela's UNIQUE(contrato_id, numero) lets installment number 3 appear only once per
        // contract. apuracao keeps computado_json NOT NULL and declarado_json nullable, so a row
        // can exist before anything is declared. bem_componente is indexed by asset and date for
        // chronological cost reads.
        cmd.CommandText = @"
CREATE TABLE bem (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    descricao      TEXT NOT NULL,
    grupo_dirpf    TEXT,
    data_aquisicao TEXT NOT NULL,
    situacao       TEXT NOT NULL DEFAULT 'ativo' CHECK (situacao IN ('ativo','vendido','baixado')),
    data_saida     TEXT,              -- soft-close: venda encerra com data/valor, não apaga
    valor_saida    TEXT,
    origem_id      INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em      TEXT NOT NULL
);

CREATE TABLE contrato_financiamento (
    id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    bem_id               INTEGER REFERENCES bem(id) ON DELETE RESTRICT,
    descricao            TEXT NOT NULL,
    sistema              TEXT NOT NULL CHECK (sistema IN ('price','sac','outro')),
    valor_financiado     TEXT NOT NULL,
    parcelas_total       INTEGER NOT NULL,
    taxa                 TEXT,
    data_inicio          TEXT NOT NULL,
    garantia_proprio_bem INTEGER NOT NULL DEFAULT 1,   -- alienação fiduciária ⇒ FORA da ficha de dívidas
    ativa                INTEGER NOT NULL DEFAULT 1,
    criado_em            TEXT NOT NULL
);

CREATE TABLE bem_componente (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    bem_id      INTEGER NOT NULL REFERENCES bem(id) ON DELETE RESTRICT,
    tipo        TEXT NOT NULL CHECK (tipo IN ('custo_aquisicao','parcela','benfeitoria','itbi_escritura')),
    data        TEXT NOT NULL,
    valor       TEXT NOT NULL,
    contrato_id INTEGER REFERENCES contrato_financiamento(id) ON DELETE RESTRICT,
    origem_id   INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em   TEXT NOT NULL
);
CREATE INDEX ix_bem_comp_bem_data ON bem_componente(bem_id, data);

CREATE TABLE parcela (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    contrato_id    INTEGER NOT NULL REFERENCES contrato_financiamento(id) ON DELETE RESTRICT,
    numero         INTEGER NOT NULL,
    vencimento     TEXT NOT NULL,
    valor          TEXT NOT NULL,
    pago           INTEGER NOT NULL DEFAULT 0,
    data_pagamento TEXT,
    lancamento_id  INTEGER REFERENCES lancamento(id) ON DELETE RESTRICT,   -- CONCILIAÇÃO com o extrato
    origem_id      INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em      TEXT NOT NULL,
    UNIQUE (contrato_id, numero)
);

CREATE TABLE apuracao (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    motor            TEXT NOT NULL,
    competencia_ano  INTEGER NOT NULL,
    competencia_mes  INTEGER,
    computado_json   TEXT NOT NULL,
    computado_em     TEXT NOT NULL,
    declarado_json   TEXT,             -- RC5: imutável após marcar-declarado
    declarado_em     TEXT,
    criado_em        TEXT NOT NULL,
    UNIQUE (motor, competencia_ano, competencia_mes)
);
";
        // Executes all five CREATE TABLE statements and the index in order.
        cmd.ExecuteNonQuery();
    }
}
