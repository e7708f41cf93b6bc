using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Data e descrição como a instituição as disse, por transação.
/// </summary>
public sealed class M144_TextoImportado : IMigration
{
    /// <summary>
    /// A versão.
    /// </summary>
    public int Version => 144;

    /// <summary>
    /// O nome.
    /// </summary>
    public string Name => "of-texto-importado";

    /// <summary>
    /// O que a migração faz.
    /// </summary>
    /// <param name="conn">A ligação aberta.</param>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // data and descricao are nullable, so a transaction can carry one without the other. There
        // is one row per id_externo.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_importado_texto (id_externo TEXT PRIMARY KEY, data TEXT NULL, descricao TEXT NULL, atualizado_em TEXT NOT NULL);
            """;
        cmd.ExecuteNonQuery();
    }
}
