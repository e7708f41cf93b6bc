namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M089 — O vínculo do Open Finance (U273, C-369 — 1ª etapa)</b>
///
/// <para>Liga o identificador externo do Open Finance ao registro local — aplicação, operação,
/// evento ou contrato —, com índice pelo alvo.</para>
/// </summary>
public sealed class M089_VinculoDoOpenFinance : IMigration
{
    public int Version => 89;
    public string Name => "vinculo-do-open-finance";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // One local target per external id, since id_externo is the key. alvo_id points into a
        // different table for each tipo, so it carries no reference. The index finds links from
        // the local side.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_vinculo (
                id_externo TEXT PRIMARY KEY,
                tipo       TEXT NOT NULL CHECK (tipo IN ('aplicacao','operacao','evento','contrato')),
                alvo_id    INTEGER NOT NULL,
                criado_em  TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_of_vinculo_alvo ON of_vinculo(tipo, alvo_id);
            """;
        cmd.ExecuteNonQuery();
    }
}
