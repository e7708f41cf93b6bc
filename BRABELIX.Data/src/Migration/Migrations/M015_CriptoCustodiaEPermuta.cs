using System;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M015 — o roteador `custodia` e as três colunas da permuta em `cripto_operacao`,
/// com o CHECK de `tipo` alargado (permuta, staking, mineracao, airdrop).
/// <para>
/// Mudança de CHECK em coluna existente ⇒ recriação da tabela: `CREATE` nova →
/// `INSERT … SELECT` → `DROP` → `RENAME`, e os índices recriados (mais o de custódia).
/// Preserva dado: tudo o que existia atravessa; custodia e as três da permuta nascem NULL.
/// </para>
/// </summary>
public sealed class M015_CriptoCustodiaEPermuta : IMigration
{
    public int Version => 15;
    public string Name => "cripto-custodia-e-permuta";

    public void Up(SqliteConnection conn)
    {
        // A guarda olha a COLUNA: uma re-execução num banco que já atravessou é no-op.
        using (var check = conn.CreateCommand())
        {
            // Without this guard, a rerun would rebuild the table again and reset custodia and the
            // three permuta columns to NULL, since the copy below does not carry them.
            check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('cripto_operacao') WHERE name = 'custodia';";
            if (Convert.ToInt32(check.ExecuteScalar()) > 0)
                return;
        }

        using var cmd = conn.CreateCommand();
        // The copy names its columns and keeps each row's id. Rows before this step can only be
        // 'compra' or 'venda', so the three permuta CHECKs hold with the new columns NULL. Each
        // CHECK compares two booleans: a 'permuta' needs all three received-leg columns set, and
        // any other tipo needs them all NULL. DROP TABLE removes the old indexes, so they are
        // created again at the end.
        cmd.CommandText = @"
PRAGMA foreign_keys = ON;

CREATE TABLE cripto_operacao_m015 (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    cripto_ativo_id INTEGER NOT NULL REFERENCES cripto_ativo(id) ON DELETE RESTRICT,
    -- §E.9 #4 — o ENUM que a A-1j abriu no documento e o banco nunca acompanhou
    tipo            TEXT NOT NULL CHECK (tipo IN ('compra','venda','permuta','staking','mineracao','airdrop')),
    data            TEXT NOT NULL,
    quantidade      TEXT NOT NULL,                 -- 18 casas (fidelidade à fonte)
    preco_unitario  TEXT NOT NULL,
    custos          TEXT NOT NULL DEFAULT '0',
    exchange        TEXT,
    -- §E.9 #13 — O ROTEADOR. NULL = o usuário ainda não informou (nunca ""nacional"" por omissão).
    custodia        TEXT NULL CHECK (custodia IS NULL OR custodia IN ('nacional','exterior','propria')),
    -- §E.9 #9-#11 (A-1k) — a perna RECEBIDA da permuta
    ativo_recebido_id     INTEGER NULL REFERENCES cripto_ativo(id) ON DELETE RESTRICT,
    quantidade_recebida   TEXT NULL,
    valor_mercado_permuta TEXT NULL,
    origem_id       INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em       TEXT NOT NULL,
    -- §E.9-bis — o invariante da permuta, na forma canônica do §0.5 (igualdade entre booleanos).
    -- MEIA PERMUTA NÃO ENTRA: é a metade que forma o custo do lote novo.
    CHECK ((tipo = 'permuta') = (ativo_recebido_id IS NOT NULL)),
    CHECK ((tipo = 'permuta') = (quantidade_recebida IS NOT NULL)),
    CHECK ((tipo = 'permuta') = (valor_mercado_permuta IS NOT NULL))
);

-- PRESERVA DADO: tudo o que existia atravessa; custodia e as três da permuta nascem NULL.
INSERT INTO cripto_operacao_m015
    (id, cripto_ativo_id, tipo, data, quantidade, preco_unitario, custos, exchange, origem_id, criado_em)
SELECT id, cripto_ativo_id, tipo, data, quantidade, preco_unitario, custos, exchange, origem_id, criado_em
  FROM cripto_operacao;

DROP TABLE cripto_operacao;
ALTER TABLE cripto_operacao_m015 RENAME TO cripto_operacao;

CREATE INDEX ix_cripto_op_ativo_data ON cripto_operacao(cripto_ativo_id, data);
CREATE INDEX ix_cripto_op_data       ON cripto_operacao(data);
CREATE INDEX ix_cripto_op_custodia   ON cripto_operacao(custodia);";
        cmd.ExecuteNonQuery();
    }
}
