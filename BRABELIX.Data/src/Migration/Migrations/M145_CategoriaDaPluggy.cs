using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A categoria como a instituição a informou — <b>tabela própria</b>, e não colunas no espelho.
///
/// Isso é só visibilidade.
/// </summary>
public sealed class M145_CategoriaDaPluggy : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 145;

    /// <summary>O nome.</summary>
    public string Name => "of-categoria-da-pluggy";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The key is (id, texto), so the same category id seen with two different texts keeps both
        // rows.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_categoria (id TEXT NOT NULL, texto TEXT NOT NULL, visto_em TEXT NOT NULL, PRIMARY KEY (id, texto));
            """;
        cmd.ExecuteNonQuery();
    }
}
