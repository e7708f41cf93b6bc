namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M022 — o PROVENTO PASSA A DIZER QUAL LANÇAMENTO O PAGOU: `provento.lancamento_id`.
/// <para>A-26 U36.</para>
/// </summary>
public sealed class M022_ProventoConciliado : IMigration
{
    public int Version => 22;
    public string Name => "provento-conciliado-com-o-lancamento";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // The column is looked up first because SQLite has no ADD COLUMN IF NOT EXISTS. An
        // existing column ends the migration before the index is touched.
        bool ja;
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT COUNT(*) FROM pragma_table_info('provento') WHERE name='lancamento_id';";
            ja = Convert.ToInt32(c.ExecuteScalar()) > 0;
        }
        if (ja) return;

        using var alter = conn.CreateCommand();
        // SQLite accepts REFERENCES in ADD COLUMN only while the column's default is NULL, so this
        // column must stay without a default.
        alter.CommandText =
            // 🔑 N provento : 1 lançamento — a corretora credita vários num pagamento só.
            // ⚠️ NULO é legítimo: provento anunciado e não pago, ou pago com extrato ainda não importado.
            // ⚠️ ON DELETE SET NULL, e é decisão: apagar o lançamento (reimportar o extrato) NÃO pode apagar o
            //    provento — ele é fato da vida do ativo, não do arquivo do banco. Só se perde a conciliação.
            "ALTER TABLE provento ADD COLUMN lancamento_id INTEGER\n"
            + "    REFERENCES lancamento(id) ON DELETE SET NULL;\n"
            + "CREATE INDEX IF NOT EXISTS ix_provento_lancamento ON provento (lancamento_id);";
        alter.ExecuteNonQuery();
    }
}
