namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M025 — recria os índices que o serviço-rebuild da M018 levou embora sem reconstruí-los.
/// <para>A-32b #5. A M018 reconstruiu `cripto_operacao` sem recriar estes três índices; o
/// `cripto_carteira.py:880` consulta por `ativo_id` + faixa de data, e sem eles vasculha a tabela.</para>
/// <para>Aditiva e idempotente (<c>IF NOT EXISTS</c>): não perde dado, não deriva caso, não exige o serviço.</para>
/// </summary>
public sealed class M025_IndicesQueSumiram : IMigration
{
    public int Version => 25;
    public string Name => "recria-os-indices-que-a-M018-levou";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var c = conn.CreateCommand();
        // IF NOT EXISTS makes a rerun a no-op. The composite index serves date ranges only when
        // cripto_ativo_id is compared by equality; date-only ranges use the second index.
        c.CommandText = """
            CREATE INDEX IF NOT EXISTS ix_cripto_op_ativo_data ON cripto_operacao(cripto_ativo_id, data);
            CREATE INDEX IF NOT EXISTS ix_cripto_op_data       ON cripto_operacao(data);
            CREATE INDEX IF NOT EXISTS ix_cripto_op_custodia   ON cripto_operacao(custodia);
            """;
        c.ExecuteNonQuery();
    }
}
