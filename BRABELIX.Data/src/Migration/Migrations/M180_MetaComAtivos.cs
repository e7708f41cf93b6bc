/*
 * Up creates meta_alocacao_ativo, with one dated allocation entry per row for a goal on a single
 * asset, indexed by goal and data and by tipo, alvo_id and data. alvo_id points to ativo or
 * aplicacao_exterior according to tipo and has no REFERENCES clause, so SQLite checks no target
 * for it. motivo accepts only 'alocacao' and 'desalocacao_manual', without the 'conversao' that
 * meta_alocacao_percentual allows.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O percentual da meta pode ser declarado sobre um ATIVO — da B3 ou do exterior —, além da
/// aplicação e do grupo.
/// </summary>
public sealed class M180_MetaComAtivos : IMigration
{
    public int Version => 180;
    public string Name => "meta-com-ativos";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS meta_alocacao_ativo (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    meta_id     INTEGER NOT NULL REFERENCES meta(id) ON DELETE RESTRICT,
    -- 'b3' = ativo.id (a posicao pelas operacoes); 'exterior' = aplicacao_exterior.id
    tipo        TEXT NOT NULL CHECK (tipo IN ('b3','exterior')),
    alvo_id     INTEGER NOT NULL,
    -- ASSINADO, em pontos percentuais: positivo aloca, negativo desaloca. O razao e append-only.
    percentual  TEXT NOT NULL,
    data        TEXT NOT NULL,
    motivo      TEXT NOT NULL CHECK (motivo IN ('alocacao','desalocacao_manual')),
    criado_em   TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_meta_alocacao_ativo_meta ON meta_alocacao_ativo(meta_id, data);
CREATE INDEX IF NOT EXISTS ix_meta_alocacao_ativo_alvo ON meta_alocacao_ativo(tipo, alvo_id, data);";
        cmd.ExecuteNonQuery();
    }
}
