/*
 * Creates mapeamento_import, which maps an import origin key to an account. Deleting the account
 * removes its mappings through ON DELETE CASCADE.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M09: memória do mapeamento de importação — chave de origem → conta. Aditiva pura.</summary>
public sealed class M009_MapeamentoImport : IMigration
{
    public int Version => 9;
    public string Name => "mapeamento-import";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // chave_origem is the primary key, so each key maps to one account. A plain INSERT of an
        // existing key fails.
        cmd.CommandText =
            "CREATE TABLE mapeamento_import (" +
            "  chave_origem TEXT PRIMARY KEY," +
            "  conta_id INTEGER NOT NULL REFERENCES conta(id) ON DELETE CASCADE," +
            "  criado_em TEXT NOT NULL);";
        cmd.ExecuteNonQuery();
    }
}
