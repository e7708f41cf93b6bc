using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O saldo da conta como a instituição o diz — para a tela conferir o nosso contra ele.
///
/// Guarda o último valor visto. Se um reimporte o trouxer diferente, troca — o retrato é o da hora da
/// importação.
/// </summary>
public sealed class M141_SaldoDaInstituicao : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 141;

    /// <summary>O nome.</summary>
    public string Name => "conta-saldo-da-instituicao";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // conta_id as primary key allows one institution balance per account, which matches
        // keeping only the last value seen. Deleting the account removes it when foreign keys are
        // enforced.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS conta_saldo_instituicao (
                conta_id     INTEGER PRIMARY KEY REFERENCES conta(id) ON DELETE CASCADE,
                valor        TEXT NOT NULL,
                informado_em TEXT NOT NULL,
                fonte        TEXT
            );
            """;
        cmd.ExecuteNonQuery();
    }
}
