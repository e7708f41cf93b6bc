using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O que a instituição <b>entregou</b>, guardado à parte do espelho.
///
/// Guardar o arquivo dentro do <c>of_espelho</c> misturaria o que a ingestão fez com o que a instituição disse.
///
/// O retrato da última leitura de cada recurso.
/// </summary>
public sealed class M146_ArquivoDoOpenFinance : IMigration
{
    /// <summary>
    /// A versão.
    /// </summary>
    public int Version => 146;

    /// <summary>
    /// O nome.
    /// </summary>
    public string Name => "of-arquivo-bruto";

    /// <summary>
    /// O que a migração faz.
    /// </summary>
    /// <param name="conn">A ligação aberta.</param>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The key is (recurso, id_externo): the same external id under two resources gives two
        // rows. A new read of the same pair must replace its json rather than add one.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_bruto (recurso TEXT NOT NULL, id_externo TEXT NOT NULL, item TEXT NULL, json TEXT NOT NULL, recebido_em TEXT NOT NULL, PRIMARY KEY (recurso, id_externo));
            """;
        cmd.ExecuteNonQuery();
    }
}
