using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O valor como a Pluggy o disse, por transação — para a tela conferir o nosso contra ele, linha a linha.
///
/// Sem isso a comparação é de <b>total contra total</b>, e duas divergências podem se cancelar sem que ninguém
/// veja.
/// </summary>
public sealed class M139_ValorImportado : IMigration
{
    /// <summary>
    /// A versão.
    /// </summary>
    public int Version => 139;

    /// <summary>
    /// O nome.
    /// </summary>
    public string Name => "of-valor-importado";

    /// <summary>
    /// O que a migração faz.
    /// </summary>
    /// <param name="conn">A ligação aberta.</param>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // One row per id_externo. A new value for the same transaction has to replace the row,
        // because the primary key rejects a second one.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_importado (id_externo TEXT PRIMARY KEY, valor TEXT NOT NULL, atualizado_em TEXT NOT NULL);
            """;
        cmd.ExecuteNonQuery();
    }
}
