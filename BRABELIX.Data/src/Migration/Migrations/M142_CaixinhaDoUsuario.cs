using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A separação dentro de uma conta e a caixinha da instituição, do lado do <b>usuário</b>.
///
/// Cada aplicação pode pertencer a um grupo e ter uma carência até uma data.
/// </summary>
public sealed class M142_CaixinhaDoUsuario : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 142;

    /// <summary>O nome.</summary>
    public string Name => "aplicacao-caixinha";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        // Grupo antes da coluna que o referencia.
        using (var cmd = conn.CreateCommand())
        {
            // Group names are unique without regard to case, so "Reserva" and "reserva" can't
            // coexist. The table is created first because grupo_id references it.
            cmd.CommandText = """

                CREATE TABLE IF NOT EXISTS aplicacao_grupo (
                    id        INTEGER PRIMARY KEY AUTOINCREMENT,
                    nome      TEXT NOT NULL UNIQUE COLLATE NOCASE,
                    criado_em TEXT NOT NULL
                );
                """;
            cmd.ExecuteNonQuery();
        }

        // With ON DELETE SET NULL, deleting a group leaves its applications ungrouped rather than
        // deleted. Both columns are nullable, so existing rows need no value.
        foreach (var (col, def) in new[]
        {
            ("grupo_id", "INTEGER NULL REFERENCES aplicacao_grupo(id) ON DELETE SET NULL"),
            ("carencia_ate", "TEXT NULL"),
        })
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name=$n";
                cmd.Parameters.AddWithValue("$n", col);
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) continue;
            }

            using var add = conn.CreateCommand();
            add.CommandText = $"ALTER TABLE aplicacao_financeira ADD COLUMN {col} {def}";
            add.ExecuteNonQuery();
        }
    }
}
