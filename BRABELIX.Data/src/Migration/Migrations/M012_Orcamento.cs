/*
 * Creates monthly budgets per category and free-standing goals with a target and an accumulated
 * amount, in one batch.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M12: orçamento & metas GERENCIAIS. Aditiva pura.</summary>
public sealed class M012_Orcamento : IMigration
{
    public int Version => 12;
    public string Name => "orcamento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // UNIQUE(categoria_id, ano, mes) allows one budget per category per month, and deleting a
        // category deletes its budgets. mes has no range CHECK. meta.acumulado starts as the text
        // '0'.
        cmd.CommandText =
            "CREATE TABLE orcamento (" +
            "  id INTEGER PRIMARY KEY AUTOINCREMENT," +
            "  categoria_id INTEGER NOT NULL REFERENCES categoria(id) ON DELETE CASCADE," +
            "  ano INTEGER NOT NULL, mes INTEGER NOT NULL," +
            "  valor_orcado TEXT NOT NULL," +
            "  criado_em TEXT NOT NULL," +
            "  UNIQUE (categoria_id, ano, mes));" +
            "CREATE TABLE meta (" +
            "  id INTEGER PRIMARY KEY AUTOINCREMENT," +
            "  nome TEXT NOT NULL, alvo TEXT NOT NULL, acumulado TEXT NOT NULL DEFAULT '0'," +
            "  criado_em TEXT NOT NULL);";
        cmd.ExecuteNonQuery();
    }
}
