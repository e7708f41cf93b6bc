namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M088 — O que o cartão destacou e ainda não caiu na fatura (U272, C-368 — 2ª aplicação)</b>
///
/// <para>Guarda, por lançamento, a conta, o identificador externo do Open Finance e a data do
/// pendente. Apagado o lançamento, o pendente vai junto.</para>
/// </summary>
public sealed class M088_PendenteDoCartao : IMigration
{
    public int Version => 88;
    public string Name => "pendente-do-cartao-open-finance";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // lancamento_id is the key, so an entry has at most one pending row. conta_id and
        // id_externo are stored as given, with no reference or uniqueness here.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS of_pendente (
                lancamento_id INTEGER PRIMARY KEY REFERENCES lancamento(id) ON DELETE CASCADE,
                conta_id      INTEGER NOT NULL,
                id_externo    TEXT NOT NULL,
                data          TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }
}
