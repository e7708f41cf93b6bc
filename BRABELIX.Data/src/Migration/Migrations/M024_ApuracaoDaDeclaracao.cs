namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M024 — A APURAÇÃO PASSA A PERTENCER A UMA DECLARAÇÃO: <c>apuracao.declaracao_id</c>.
/// </summary>
public sealed class M024_ApuracaoDaDeclaracao : IMigration
{
    public int Version => 24;
    public string Name => "apuracao-pertence-a-declaracao";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // A database that already has declaracao_id returns here, before the triggers, so they are
        // created only in the same run that adds the column.
        bool ja;
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT COUNT(*) FROM pragma_table_info('apuracao') WHERE name='declaracao_id';";
            ja = Convert.ToInt32(c.ExecuteScalar()) > 0;
        }
        if (ja) return;

        using (var alter = conn.CreateCommand())
        {
            // The column has no default, which is what lets SQLite accept REFERENCES in ADD
            // COLUMN.
            alter.CommandText =
                // 🔑 N apuração : 1 declaração. NULA enquanto o ano corre — é o estado normal, não pendência.
                // ⚠️ ON DELETE RESTRICT: apagar a declaração com apurações penduradas seria perder o vínculo
                //    calado. Quem quiser apagar desliga as apurações primeiro, e vê o que está fazendo.
                "ALTER TABLE apuracao ADD COLUMN declaracao_id INTEGER\n"
                + "    REFERENCES declaracao(id) ON DELETE RESTRICT;\n"
                + "CREATE INDEX IF NOT EXISTS ix_apuracao_declaracao ON apuracao (declaracao_id);";
            alter.ExecuteNonQuery();
        }

        // 🔴 R-IMU-1, estendida à apuração: o que foi à Receita não se reescreve.
        //    A mesma forma dos três BEFORE DELETE que a U18 soldou (fração e membro de entregue).
        using var trg = conn.CreateCommand();
        // Both triggers test OLD.declaracao_id, so a row not yet linked to a delivered declaration
        // can still be linked by UPDATE. Once it is linked, every update, unlinking included, and
        // every delete aborts the statement.
        trg.CommandText = """
            CREATE TRIGGER IF NOT EXISTS tr_apuracao_de_entregue_nao_reescreve
            BEFORE UPDATE ON apuracao
            FOR EACH ROW WHEN EXISTS (SELECT 1 FROM declaracao
                                      WHERE id = OLD.declaracao_id AND estado = 'entregue')
            BEGIN SELECT RAISE(ABORT,
              'R-IMU-1: apuracao de declaracao ENTREGUE nao se reescreve — e o retrato do ano que foi a Receita.');
            END;

            CREATE TRIGGER IF NOT EXISTS tr_apuracao_de_entregue_nao_apaga
            BEFORE DELETE ON apuracao
            FOR EACH ROW WHEN EXISTS (SELECT 1 FROM declaracao
                                      WHERE id = OLD.declaracao_id AND estado = 'entregue')
            BEGIN SELECT RAISE(ABORT,
              'R-IMU-1: apuracao de declaracao ENTREGUE nao se apaga.');
            END;
            """;
        trg.ExecuteNonQuery();
    }
}
