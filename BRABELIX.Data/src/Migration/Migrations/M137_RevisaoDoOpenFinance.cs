using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O que o Open Finance sinalizou para o usuário olhar — separado do espelho técnico de propósito.
///
/// Cada revisão feita fica guardada pela sua chave, com a data em que foi feita, e sobrevive entre importações.
/// </summary>
public sealed class M137_RevisaoDoOpenFinance : IMigration
{
    /// <summary>
    /// A versão.
    /// </summary>
    public int Version => 137;

    /// <summary>
    /// O nome.
    /// </summary>
    public string Name => "of-revisao";

    /// <summary>
    /// O que a migração faz.
    /// </summary>
    /// <param name="conn">A ligação aberta.</param>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // chave is the primary key, so each key holds a single review. IF NOT EXISTS lets a rerun
        // pass and keeps the reviews already recorded.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_revisao (chave TEXT PRIMARY KEY, feito_em TEXT NOT NULL);
            """;
        cmd.ExecuteNonQuery();
    }
}
