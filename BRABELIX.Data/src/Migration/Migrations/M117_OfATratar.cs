namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M117 — fila de avisos do Open Finance que pedem decisão do dono.
/// O campo visto_em marca o aviso já visto.
/// </summary>
public sealed class M117_OfATratar : IMigration
{
    public int Version => 117;
    public string Name => "of-a-tratar";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // chave is UNIQUE, so a notice is queued at most once. Deleting its transferencia keeps
        // the notice with a NULL link. The visto_em index serves the search for unseen (NULL)
        // notices.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS of_a_tratar (
  id               INTEGER PRIMARY KEY AUTOINCREMENT,
  tipo             TEXT NOT NULL,
  chave            TEXT NOT NULL UNIQUE,
  texto            TEXT NOT NULL,
  rota             TEXT,
  transferencia_id INTEGER REFERENCES transferencia(id) ON DELETE SET NULL,
  criado_em        TEXT NOT NULL,
  visto_em         TEXT
);
CREATE INDEX IF NOT EXISTS ix_of_a_tratar_aberto ON of_a_tratar(visto_em);";
        cmd.ExecuteNonQuery();
    }
}
