namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// EXEMPLO de migration de ADIÇÃO (v2): tabela de preferências da aplicação. Existe para exercitar a trilha
/// de update sequencial.
/// </summary>
public sealed class M002_ExemploSequencia : IMigration
{
    public int Version => 2;
    public string Name => "exemplo-sequencia";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // valor may be NULL here, unlike in app_meta. This only adds a table, so
        // PrecisaFkDesligada keeps its false default.
        cmd.CommandText = """
            CREATE TABLE app_preferencias (
              chave TEXT PRIMARY KEY,
              valor TEXT
            );
            """;
        cmd.ExecuteNonQuery();
    }
}
