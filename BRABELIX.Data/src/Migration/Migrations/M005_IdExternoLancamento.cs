namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M005 — <c>lancamento.id_externo</c>: o identificador da transação na origem da importação.
/// Coluna NOVA, opcional: lançamentos digitados à mão não têm origem externa (NULL). Acompanha um índice
/// de consulta.
/// </summary>
public sealed class M005_IdExternoLancamento : IMigration
{
    public int Version => 5;
    public string Name => "id-externo-lancamento";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // ADD COLUMN without a default leaves existing rows NULL and needs no rebuild, hence no
        // PrecisaFkDesligada. The index is not UNIQUE, so repeated id_externo values are accepted.
        cmd.CommandText = """
            ALTER TABLE lancamento ADD COLUMN id_externo TEXT;
            CREATE INDEX ix_lancamento_id_externo ON lancamento(id_externo);
            """;
        cmd.ExecuteNonQuery();
    }
}
