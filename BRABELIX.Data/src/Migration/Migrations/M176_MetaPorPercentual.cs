/*
 * Up creates meta_alocacao_percentual, where each row is one dated allocation entry for a goal,
 * plus three indexes that pair goal, application or group with data. The table CHECK compares the
 * two IS NULL results, so a row passes only when exactly one of aplicacao_id and grupo_id is set.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A meta passa a ter alocações em percentual, cada uma sobre uma aplicação ou sobre um grupo —
/// exatamente um dos dois, como exige o CHECK.
/// </summary>
public sealed class M176_MetaPorPercentual : IMigration
{
    public int Version => 176;
    public string Name => "meta-por-percentual";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // While foreign keys are enforced, ON DELETE RESTRICT blocks deleting any goal,
        // application or group that an entry still references.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS meta_alocacao_percentual (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    meta_id       INTEGER NOT NULL REFERENCES meta(id) ON DELETE RESTRICT,
    aplicacao_id  INTEGER NULL REFERENCES aplicacao_financeira(id) ON DELETE RESTRICT,
    grupo_id      INTEGER NULL REFERENCES aplicacao_grupo(id) ON DELETE RESTRICT,
    -- ASSINADO, em pontos percentuais: positivo aloca, negativo desaloca. O razao e append-only.
    percentual    TEXT NOT NULL,
    data          TEXT NOT NULL,
    motivo        TEXT NOT NULL CHECK (motivo IN ('alocacao','desalocacao_manual','conversao')),
    criado_em     TEXT NOT NULL,
    CHECK ((aplicacao_id IS NULL) <> (grupo_id IS NULL))
);
CREATE INDEX IF NOT EXISTS ix_meta_alocacao_percentual_meta ON meta_alocacao_percentual(meta_id, data);
CREATE INDEX IF NOT EXISTS ix_meta_alocacao_percentual_aplic ON meta_alocacao_percentual(aplicacao_id, data);
CREATE INDEX IF NOT EXISTS ix_meta_alocacao_percentual_grupo ON meta_alocacao_percentual(grupo_id, data);";
        cmd.ExecuteNonQuery();
    }
}
