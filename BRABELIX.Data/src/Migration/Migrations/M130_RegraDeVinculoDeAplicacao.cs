namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M130 — a regra que vincula um lançamento a uma aplicação
/// financeira, pela chave.
/// </summary>
public sealed class M130_RegraDeVinculoDeAplicacao : IMigration
{
    public int Version => 130;
    public string Name => "regra-de-vinculo-de-aplicacao";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // chave is the primary key, so a chave maps to a single aplicacao. vezes starts at 1.
        // Deleting the aplicacao deletes its rules.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS regra_vinculo_aplicacao (
    chave         TEXT PRIMARY KEY,
    aplicacao_id  INTEGER NOT NULL REFERENCES aplicacao_financeira(id) ON DELETE CASCADE,
    vezes         INTEGER NOT NULL DEFAULT 1,
    atualizado_em TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }
}
