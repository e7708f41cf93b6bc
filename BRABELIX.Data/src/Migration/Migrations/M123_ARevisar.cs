namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M123 — a fila "a revisar". Entram de cara os lançamentos com
/// origem, sem categoria e sem transferência.
/// </summary>
public sealed class M123_ARevisar : IMigration
{
    public int Version => 123;
    public string Name => "a-revisar";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The backfill queues existing entries that have an origem but no categoria and no
        // transferencia. INSERT OR IGNORE on the primary key skips entries already queued.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS a_revisar (
    lancamento_id INTEGER PRIMARY KEY REFERENCES lancamento(id) ON DELETE CASCADE,
    entrou_em     TEXT NOT NULL
);
INSERT OR IGNORE INTO a_revisar (lancamento_id, entrou_em)
SELECT id, datetime('now') FROM lancamento
 WHERE origem_id IS NOT NULL AND categoria_id IS NULL AND transferencia_id IS NULL;";
        cmd.ExecuteNonQuery();
    }
}
