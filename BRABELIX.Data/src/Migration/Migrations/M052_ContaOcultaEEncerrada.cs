using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 52 — a <c>conta</c> ganha a BANDEIRA de <b>OCULTA</b>
/// (<c>0</c> = visível, <c>1</c> = oculta).
/// <para>
/// <b>Sem coluna de encerramento</b>: só a bandeira. Os triggers de <c>INSERT</c> e
/// <c>UPDATE</c> garantem que ela só aceite <c>0</c> ou <c>1</c>.
/// </para>
/// </summary>
public sealed class M052_ContaOcultaEEncerrada : IMigration
{
    public int Version => 52;
    public string Name => "conta-oculta-e-encerrada";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // NOT NULL on ADD COLUMN needs the default, and every existing account starts visible (0).
        cmd.CommandText =
            "ALTER TABLE conta ADD COLUMN oculta INTEGER NOT NULL DEFAULT 0;";
        cmd.ExecuteNonQuery();

        // O domínio 0/1 da bandeira, guardado no INSERT e no UPDATE.
        cmd.CommandText =
            @"
CREATE TRIGGER IF NOT EXISTS tr_conta_oculta_0_1_insert
BEFORE INSERT ON conta
FOR EACH ROW WHEN NEW.oculta NOT IN (0,1)
BEGIN SELECT RAISE(ABORT, 'oculta e bandeira: so aceita 0 ou 1'); END;

CREATE TRIGGER IF NOT EXISTS tr_conta_oculta_0_1_update
BEFORE UPDATE ON conta
FOR EACH ROW WHEN NEW.oculta NOT IN (0,1)
BEGIN SELECT RAISE(ABORT, 'oculta e bandeira: so aceita 0 ou 1'); END;";
        // The same command object gets new text. The column already exists when the triggers are
        // created.
        cmd.ExecuteNonQuery();
    }
}
