using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M163: os índices que o volume do diário e da carteira pede.
/// ix_lancamento_transferencia — a cadeia de transferência;
/// ix_lancamento_conta_saldo — o saldo por conta e data;
/// ix_previsto_baixado — o previsto baixado por um lançamento;
/// ix_categoria_pai, ix_lancamento_mes e ix_lancamento_origem — a árvore de categorias, o mês e a origem do lançamento.
/// Além disso, nos contratos a termo e de aluguel, a coluna antiga papel passa a se chamar lado.</summary>
public sealed class M163_IndicesDeVolume : IMigration
{
    public int Version => 163;
    public string Name => "indices-de-volume";

    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // Partial indices hold only non-NULL rows, and the planner uses them only when the
            // query implies IS NOT NULL. ix_lancamento_mes indexes the expression
            // substr(data,1,7), the AAAA-MM prefix, so a query must use that same expression to
            // benefit.
            cmd.CommandText = """
                CREATE INDEX IF NOT EXISTS ix_lancamento_transferencia ON lancamento(transferencia_id) WHERE transferencia_id IS NOT NULL;
                CREATE INDEX IF NOT EXISTS ix_lancamento_conta_saldo ON lancamento(conta_id, data, valor);
                CREATE INDEX IF NOT EXISTS ix_previsto_baixado ON previsto(baixado_lancamento_id) WHERE baixado_lancamento_id IS NOT NULL;
                CREATE INDEX IF NOT EXISTS ix_categoria_pai ON categoria(pai_id);
                CREATE INDEX IF NOT EXISTS ix_lancamento_mes ON lancamento(substr(data,1,7));
                CREATE INDEX IF NOT EXISTS ix_lancamento_origem ON lancamento(origem_id) WHERE origem_id IS NOT NULL;
                """;
            cmd.ExecuteNonQuery();

            // o renomear de papel para lado, tabela por tabela, só onde a coluna antiga existe
            foreach (var tabela in new[] { "termo_contrato", "aluguel_contrato" })
            {
                cmd.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{tabela}') WHERE name = 'papel'";
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) continue;   // banco que nasceu já assim — ou sem a tabela
                // RENAME COLUMN needs SQLite 3.25 or later.
                cmd.CommandText = $"ALTER TABLE {tabela} RENAME COLUMN papel TO lado";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
