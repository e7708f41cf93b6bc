using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Quando uma cobrança sumiu da instituição sem ter sido consumida.
/// </summary>
public sealed class M140_PendenteAusente : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 140;

    /// <summary>O nome.</summary>
    public string Name => "of-pendente-ausente";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT count(*) FROM pragma_table_info('of_pendente') WHERE name='ausente_desde'";
            // Returning when the column already exists makes a second run a no-op. The new column
            // is nullable, so rows already present stay valid.
            if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;
        }

        using var alter = conn.CreateCommand();
        alter.CommandText = "ALTER TABLE of_pendente ADD COLUMN ausente_desde TEXT NULL";
        alter.ExecuteNonQuery();
    }
}
