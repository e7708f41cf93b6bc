/*
 * Creates orcamento_percentual, where each row sets the percentage for one natureza starting at a
 * vigencia month. UNIQUE (natureza, vigencia_inicio) allows one row per pair. Triggers enforce the
 * allowed natureza values on insert and on update, and a trigger checks the vigencia_inicio format
 * on insert.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

public sealed class M055_PlanoPercentualDoOrcamento : IMigration
{
    public int Version => 55;
    public string Name => "plano-percentual-do-orcamento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The triggers use RAISE(ABORT), which cancels the offending statement with the given
        // message. Inserting natureza 'moradia' fails. A vigencia_inicio of '2025-03' passes,
        // while '2025-3' does not match the GLOB.
        cmd.CommandText = """

            CREATE TABLE orcamento_percentual (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                natureza         TEXT NOT NULL,
                percentual       TEXT NOT NULL,
                vigencia_inicio  TEXT NOT NULL,
                perfil           TEXT NULL,
                criado_em        TEXT NOT NULL,
                UNIQUE (natureza, vigencia_inicio)
            );
            CREATE INDEX ix_orc_pct_vigencia ON orcamento_percentual(vigencia_inicio);

            CREATE TRIGGER tr_orc_pct_dominio_insert
            BEFORE INSERT ON orcamento_percentual
            FOR EACH ROW WHEN NEW.natureza NOT IN ('essencial','lazer','compromisso','investimento')
            BEGIN SELECT RAISE(ABORT, 'plano do orcamento: so essencial, lazer, compromisso ou investimento'); END;

            CREATE TRIGGER tr_orc_pct_dominio_update
            BEFORE UPDATE ON orcamento_percentual
            FOR EACH ROW WHEN NEW.natureza NOT IN ('essencial','lazer','compromisso','investimento')
            BEGIN SELECT RAISE(ABORT, 'plano do orcamento: so essencial, lazer, compromisso ou investimento'); END;

            CREATE TRIGGER tr_orc_pct_competencia_insert
            BEFORE INSERT ON orcamento_percentual
            FOR EACH ROW WHEN NEW.vigencia_inicio NOT GLOB '[0-9][0-9][0-9][0-9]-[0-1][0-9]'
            BEGIN SELECT RAISE(ABORT, 'vigencia do plano e competencia AAAA-MM'); END;
            """;
        cmd.ExecuteNonQuery();
    }
}
