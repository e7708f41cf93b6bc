namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Baseline: o esquema inicial — a tabela <c>app_meta</c> com o marco do baseline. Existe para o framework
/// de migration nascer válido e versionar o ponto de partida; toda mudança posterior vira uma migration nova.
/// </summary>
public sealed class M001_Baseline : IMigration
{
    public int Version => 1;
    public string Name => "baseline";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // chave is the PRIMARY KEY, so running this INSERT a second time would fail. The runner
        // never reruns a recorded version.
        cmd.CommandText = """
            CREATE TABLE app_meta (
              chave TEXT PRIMARY KEY,
              valor TEXT NOT NULL
            );
            INSERT INTO app_meta(chave, valor) VALUES ('schema_baseline', '1');
            """;
        // One ExecuteNonQuery runs both statements of the text, inside the runner's transaction.
        cmd.ExecuteNonQuery();
    }
}
