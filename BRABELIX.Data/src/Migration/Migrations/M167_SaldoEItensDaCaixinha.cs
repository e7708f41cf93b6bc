/*
 * Up creates caixinha_saldo_informado, whose composite primary key holds at most one informed
 * balance per group and day. It then adds nullable columns to aplicacao_grupo and
 * aplicacao_financeira through Coluna. The CREATE uses IF NOT EXISTS, and Coluna skips any column
 * already present, so Up can run again without failing.
 */
using Microsoft.Data.Sqlite;
namespace BRABELIX.Data.Migration.Migrations;
public sealed class M167_SaldoEItensDaCaixinha : IMigration
{
    public int Version => 167;
    public string Name => "saldo-e-itens-da-caixinha";
    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand()) { cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS caixinha_saldo_informado (
    grupo_id     INTEGER NOT NULL REFERENCES aplicacao_grupo(id) ON DELETE CASCADE,
    data         TEXT NOT NULL,                 -- o dia do saldo, AAAA-MM-DD
    valor        TEXT NOT NULL,                 -- o saldo que a pessoa informou (texto invariante, como todo dinheiro da casa)
    informado_em TEXT NOT NULL,
    PRIMARY KEY (grupo_id, data)
);"; cmd.ExecuteNonQuery(); }
        // O grupo ganha a conta da caixinha e a aplicação que guarda o resto.
        Coluna(conn, "aplicacao_grupo", "conta_id", "INTEGER NULL REFERENCES conta(id) ON DELETE SET NULL");
        Coluna(conn, "aplicacao_grupo", "resto_id", "INTEGER NULL REFERENCES aplicacao_financeira(id) ON DELETE SET NULL");
        // A aplicação guarda quem a emitiu e quando.
        Coluna(conn, "aplicacao_financeira", "emissor", "TEXT NULL");
        Coluna(conn, "aplicacao_financeira", "emitida_em", "TEXT NULL");
    }
    private static void Coluna(SqliteConnection conn, string tabela, string coluna, string definicao)
    {
        using (var tem = conn.CreateCommand())
        {
            tem.CommandText = "SELECT count(*) FROM pragma_table_info('" + tabela + "') WHERE name=$n";
            tem.Parameters.AddWithValue("$n", coluna);
            if (System.Convert.ToInt64(tem.ExecuteScalar()) > 0) return;     // já existe — o comando se repete sem dano
        }
        using var cmd = conn.CreateCommand();
        // Every definition passed in allows NULL. SQLite's ADD COLUMN rejects a REFERENCES column
        // whose default is not NULL while foreign keys are enabled, and it cannot add NOT NULL
        // without a non-null default.
        cmd.CommandText = "ALTER TABLE " + tabela + " ADD COLUMN " + coluna + " " + definicao;
        cmd.ExecuteNonQuery();
    }
}
