/*
 * Adds a nullable lancamento_id, with its own index, to both operacao and evento_exterior, and
 * seeds the Finanças categories compra de ativo (V2-11-05-05) and venda de ativo (V2-11-05-06).
 * TemColuna checks each table on its own. A database where only one table already has the column
 * gets the ALTER for the other table alone. The built prefix and the two guarded inserts then run
 * as a single command.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M127 — a perna do dinheiro da operação: operacao e evento_exterior
/// ganham lancamento_id, e nascem as categorias de compra e de venda
/// de ativo.
/// </summary>
public sealed class M127_PernaDoDinheiro : IMigration
{
    public int Version => 127;
    public string Name => "perna-do-dinheiro-da-operacao";

    /// <summary>Os códigos das categorias de compra e de venda de ativo.</summary>
    public const string CodigoCompra = "V2-11-05-05";
    public const string CodigoVenda = "V2-11-05-06";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // Starts empty. Each missing column appends its ALTER and CREATE INDEX, so when both
        // columns exist only the inserts remain.
        var cols = "";
        if (!TemColuna(conn, "operacao", "lancamento_id"))
            cols += "ALTER TABLE operacao ADD COLUMN lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;" +
                "CREATE INDEX IF NOT EXISTS ix_operacao_lanc ON operacao(lancamento_id);";
        if (!TemColuna(conn, "evento_exterior", "lancamento_id"))
            cols += "ALTER TABLE evento_exterior ADD COLUMN lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;" +
                "CREATE INDEX IF NOT EXISTS ix_evento_ext_lanc ON evento_exterior(lancamento_id);";

        using var cmd = conn.CreateCommand();
        // Compra gets natureza_orcamento 'investimento' and venda gets 'fora_da_cesta'. Each
        // insert is skipped when its code already exists. Neither requires the parent V2-11-05 to
        // exist.
        cmd.CommandText = cols + @"
INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
SELECT 'compra de ativo', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-05', 'Finanças', 1, 'investimento', 'fora_da_cesta'
WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-05');
INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
SELECT 'venda de ativo', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-06', 'Finanças', 1, 'fora_da_cesta', 'fora_da_cesta'
WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-06');";
        cmd.ExecuteNonQuery();
    }

    private static bool TemColuna(Microsoft.Data.Sqlite.SqliteConnection conn, string tabela, string coluna)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info($tabela);";
        cmd.Parameters.AddWithValue("$tabela", tabela);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            if (rd.GetString(0).Equals(coluna, StringComparison.Ordinal)) return true;
        return false;
    }
}
