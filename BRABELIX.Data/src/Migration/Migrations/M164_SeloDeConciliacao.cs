using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M164: o selo de conciliação — a data até a qual os lançamentos foram conferidos e o valor conferido.
/// Um escopo 'carteira' para o conjunto inteiro e um por conta.</summary>
public sealed class M164_SeloDeConciliacao : IMigration
{
    public int Version => 164;
    public string Name => "selo-de-conciliacao";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // One seal per scope and account. The carteira scope uses conta_id 0, the NOT NULL
        // default, since the primary key does not treat NULLs as equal. conta_id has no foreign
        // key to conta.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS selo_conciliacao (
                escopo      TEXT NOT NULL CHECK (escopo IN ('conta','carteira')),
                conta_id    INTEGER NOT NULL DEFAULT 0,
                ate         TEXT NOT NULL,
                valor       TEXT NULL,
                definido_em TEXT NOT NULL,
                PRIMARY KEY (escopo, conta_id)
            );
            """;
        cmd.ExecuteNonQuery();
    }
}
