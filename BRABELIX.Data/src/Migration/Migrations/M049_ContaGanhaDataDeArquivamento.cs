using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 49 — <c>conta</c> ganha a <b>data de arquivamento</b> <c>arquivada_em</c>
/// (<c>NULL</c> = na ativa).
/// </summary>
public sealed class M049_ContaGanhaDataDeArquivamento : IMigration
{
    public int Version => 49;
    public string Name => "conta-ganha-data-de-arquivamento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Existing accounts get NULL, so every account is still active right after this runs.
        cmd.CommandText = "ALTER TABLE conta ADD COLUMN arquivada_em TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}
