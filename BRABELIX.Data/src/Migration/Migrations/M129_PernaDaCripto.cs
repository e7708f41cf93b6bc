/*
 * Adds lancamento_id to cripto_operacao as a nullable reference to lancamento, set to NULL when
 * that lancamento is deleted, plus an index on it. The whole step is skipped when the column
 * already exists.
 */
namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M129 — a perna do dinheiro da operação de cripto: cripto_operacao
/// ganha lancamento_id.
/// </summary>
public sealed class M129_PernaDaCripto : IMigration
{
    public int Version => 129;
    public string Name => "perna-do-dinheiro-da-cripto";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "PRAGMA table_info(cripto_operacao);";
            using var rd = probe.ExecuteReader();
            // Column 1 of each table_info row is the column name. A match returns before the
            // ALTER, so the index is not created again either.
            while (rd.Read())
                if (rd.GetString(1).Equals("lancamento_id", StringComparison.Ordinal)) return;
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE cripto_operacao ADD COLUMN lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;" +
                          "CREATE INDEX IF NOT EXISTS ix_cripto_op_lanc ON cripto_operacao(lancamento_id);";
        cmd.ExecuteNonQuery();
    }
}
