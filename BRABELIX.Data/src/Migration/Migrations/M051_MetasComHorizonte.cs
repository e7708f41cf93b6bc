using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 51 — nasce a casa do <b>PLANEJAMENTO financeiro</b>: a <b>meta</b> e o razão
/// de <b>aloca/desaloca</b> (<c>meta_alocacao</c>).
/// <para>
/// <b>O HORIZONTE nasce obrigatório</b> — e é ELE que decide se a meta ENTRA na projeção:
/// curto/médio ficam fora, longo fica dentro.
/// </para>
/// <para>
/// O <c>tipo etiqueta|medida</c>: etiqueta reserva uma fatia (consome o colchão); medida
/// sobrevoa o total.
/// </para>
/// <para>
/// <c>ON DELETE RESTRICT</c> nos elos; <c>criado_em</c> instante TEXT ISO-8601.
/// </para>
/// </summary>
public sealed class M051_MetasComHorizonte : IMigration
{
    public int Version => 51;
    public string Name => "metas-com-horizonte";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // DROP TABLE IF EXISTS discards any earlier meta table and its rows before the new shape
        // is created. In the ledger, a meta's allocated amount follows from the signed rows: 1000
        // allocated, then 300 released as -300, leaves 700. With foreign keys enforced, ON DELETE
        // RESTRICT refuses to delete a meta or an aplicacao that still has ledger rows. The two
        // indexes serve each side's history in date order.
        cmd.CommandText = @"
DROP TABLE IF EXISTS meta;

CREATE TABLE meta (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    nome                  TEXT NOT NULL,
    -- ⛔ o alvo é TEXT-decimal, como todo dinheiro desta casa (o TypeHandler cuida)
    alvo                  TEXT NOT NULL,
    -- a data-alvo é OPCIONAL: existe meta sem prazo ('quero juntar 50 mil'), e inventar um
    -- prazo para ela seria o app respondendo o que ninguem perguntou.
    data_alvo             TEXT,
    -- 🔑 curto/medio = FORA da projecao · longo = DENTRO (CLXXVI.2 · CLXXVIII.1)
    horizonte             TEXT NOT NULL CHECK (horizonte IN ('curto','medio','longo')),
    -- ⚠️ o app SUGERE pelo prazo; ate o usuario confirmar, isto e palpite da casa
    horizonte_confirmado  INTEGER NOT NULL DEFAULT 0 CHECK (horizonte_confirmado IN (0,1)),
    -- 🔑 etiqueta = reserva fatia (consome o colchao) · medida = sobrevoa o total (FIRE)
    tipo                  TEXT NOT NULL DEFAULT 'etiqueta' CHECK (tipo IN ('etiqueta','medida')),
    encerrada_em          TEXT,
    criado_em             TEXT NOT NULL
);

CREATE TABLE meta_alocacao (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    meta_id       INTEGER NOT NULL REFERENCES meta(id) ON DELETE RESTRICT,
    aplicacao_id  INTEGER NOT NULL REFERENCES aplicacao_financeira(id) ON DELETE RESTRICT,
    -- 🔴 ASSINADO: positivo aloca, negativo desaloca. O razao e append-only.
    valor         TEXT NOT NULL,
    data          TEXT NOT NULL,
    motivo        TEXT NOT NULL CHECK (motivo IN ('alocacao','desalocacao_resgate','desalocacao_manual')),
    criado_em     TEXT NOT NULL
);
CREATE INDEX ix_meta_alocacao_meta ON meta_alocacao(meta_id, data);
CREATE INDEX ix_meta_alocacao_aplic ON meta_alocacao(aplicacao_id, data);";
        cmd.ExecuteNonQuery();
    }
}
