using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// U145/U146 — a retenção de IRRF do INVESTIDOR vira marcação por operação;
/// a coluna já nasce com valor ('0').
/// </summary>
public sealed class M056_IrrfNaOperacao : IMigration
{
    public int Version => 56;
    public string Name => "irrf-na-operacao";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // SQLite requires a non-null default to add a NOT NULL column. Every existing trade
        // therefore gets '0', meaning no withholding.
        cmd.CommandText = """

            ALTER TABLE operacao ADD COLUMN irrf TEXT NOT NULL DEFAULT '0';

            """;
        cmd.ExecuteNonQuery();
    }
}
