using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M018 — <b>Transferência de ativo cripto entre custódias</b>.
///
/// Acrescenta o tipo <c>'transferencia'</c> às operações cripto e a coluna
/// <c>custodia_destino</c>: a operação diz "moveu", sem preço, em vez de simular compra e venda.
///
/// <b>🔴 Decisão forçada pelo SQLite:</b> a constraint CHECK embutida no <c>CREATE TABLE</c>
/// <b>não muda por ALTER</b>. Aceitar <c>'transferencia'</c> exige <b>recriar a tabela</b>:
/// cria a nova, copia as linhas, apaga a antiga e renomeia a nova.
/// </summary>
public sealed class M018_CriptoTransferenciaCustodia : IMigration
{
    public int Version => 18;
    public string Name => "cripto-transferencia-custodia";

    public void Up(SqliteConnection conn)
    {
        // Guarda forward-only: se a coluna de destino já existe, a tabela já foi recriada.
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = "SELECT COUNT(*) FROM pragma_table_info('cripto_operacao') WHERE name = 'custodia_destino';";
            // Without this guard a rerun would rebuild the table again. The copy below does not
            // list custodia_destino, so any stored transfer would arrive with a NULL destination
            // and fail the new CHECK.
            if (Convert.ToInt32(chk.ExecuteScalar()) > 0) return;
        }

        using var cmd = conn.CreateCommand();
        // Ids are copied explicitly so rows keep the keys other tables may point to. Copied rows
        // get custodia_destino NULL, which the new CHECKs accept because the old table allowed no
        // 'transferencia'. The old table is dropped before the rename because the target name is
        // still taken until then.
        cmd.CommandText = @"
CREATE TABLE cripto_operacao_m018 (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    cripto_ativo_id INTEGER NOT NULL REFERENCES cripto_ativo(id) ON DELETE RESTRICT,
    -- 🔑 `transferencia` entra no ENUM: MOVIMENTO DE CUSTÓDIA, nunca alienação.
    tipo            TEXT NOT NULL CHECK (tipo IN ('compra','venda','permuta','staking','mineracao',
                                                  'airdrop','transferencia')),
    data            TEXT NOT NULL,
    quantidade      TEXT NOT NULL,
    -- ⚠️ Na transferência é '0': NÃO HÁ PREÇO. O custo que viaja vem do PM da ORIGEM, não desta coluna.
    preco_unitario  TEXT NOT NULL,
    custos          TEXT NOT NULL DEFAULT '0',
    exchange        TEXT,
    custodia        TEXT NULL CHECK (custodia IS NULL OR custodia IN ('nacional','exterior','propria')),
    -- 🔑 O DESTINO — só existe na transferência, e nela é obrigatório.
    custodia_destino TEXT NULL
                     CHECK (custodia_destino IS NULL OR custodia_destino IN ('nacional','exterior','propria')),
    ativo_recebido_id     INTEGER NULL REFERENCES cripto_ativo(id) ON DELETE RESTRICT,
    quantidade_recebida   TEXT NULL,
    valor_mercado_permuta TEXT NULL,
    origem_id       INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
    criado_em       TEXT NOT NULL,
    -- §E.9-bis — a permuta (M015), intocada
    CHECK ((tipo = 'permuta') = (ativo_recebido_id IS NOT NULL)),
    CHECK ((tipo = 'permuta') = (quantidade_recebida IS NOT NULL)),
    CHECK ((tipo = 'permuta') = (valor_mercado_permuta IS NOT NULL)),
    -- §0.5 — a transferência, na mesma forma canônica: meia transferência NÃO entra,
    -- e uma compra carregando destino também não.
    CHECK ((tipo = 'transferencia') = (custodia_destino IS NOT NULL)),
    -- 🔴 Não se move o que não se sabe onde está: a ORIGEM é obrigatória na transferência.
    CHECK (tipo <> 'transferencia' OR custodia IS NOT NULL),
    -- ⚠️ Origem = destino não é movimento, é ruído.
    CHECK (tipo <> 'transferencia' OR custodia <> custodia_destino)
);

INSERT INTO cripto_operacao_m018
    (id, cripto_ativo_id, tipo, data, quantidade, preco_unitario, custos, exchange, custodia,
     ativo_recebido_id, quantidade_recebida, valor_mercado_permuta, origem_id, criado_em)
SELECT id, cripto_ativo_id, tipo, data, quantidade, preco_unitario, custos, exchange, custodia,
       ativo_recebido_id, quantidade_recebida, valor_mercado_permuta, origem_id, criado_em
  FROM cripto_operacao;

DROP TABLE cripto_operacao;
ALTER TABLE cripto_operacao_m018 RENAME TO cripto_operacao;";
        cmd.ExecuteNonQuery();
    }
}
