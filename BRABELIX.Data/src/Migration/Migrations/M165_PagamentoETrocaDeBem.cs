using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M165: o pagamento de parte do valor de um bem com outro bem (a troca).
/// A categoria nova (V2-11-05-07) fica como folha de compra de bens sob V2-11-05; categorias já no ar não são alteradas.
/// A tabela de ligação entre os dois bens da troca guarda o dia, o valor dado ao usado e, quando marcado, o componente de custo do bem novo.
/// A coluna nova em bem_componente liga o componente ao lançamento correspondente.
/// </summary>
public sealed class M165_PagamentoETrocaDeBem : IMigration
{
    public int Version => 165;
    public string Name => "pagamento-e-troca-de-bem";

    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // The category insert is guarded like M157: nothing is added when V2-11-05-07 exists
            // or V2-11-05 is missing. A trade needs two different goods and a valor above zero;
            // the CAST makes non-numeric text count as zero, which fails. The unique index lets
            // each used good leave in at most one trade. Where foreign keys are enforced, RESTRICT
            // blocks deleting either good. Deleting the component only nulls componente_id.
            cmd.CommandText = """
                INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
                SELECT 'compra de bem (veículo ou imóvel)', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-07', 'Finanças', 1, 'fora_da_cesta', 'fora_da_cesta'
                WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-07') AND EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05');
                CREATE TABLE IF NOT EXISTS bem_troca (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    bem_saiu_id   INTEGER NOT NULL REFERENCES bem(id) ON DELETE RESTRICT,     -- o bem dado como parte do pagamento (o carro usado)
                    bem_entrou_id INTEGER NOT NULL REFERENCES bem(id) ON DELETE RESTRICT,     -- o bem comprado (o carro novo)
                    data          TEXT NOT NULL,                                              -- o dia da troca (a saída do usado)
                    valor         TEXT NOT NULL,                                              -- o valor dado ao usado na troca, texto invariante
                    componente_id INTEGER NULL REFERENCES bem_componente(id) ON DELETE SET NULL,   -- o que entrou no custo do bem novo (só quando o usuário marcou)
                    criado_em     TEXT NOT NULL,
                    CHECK (bem_saiu_id <> bem_entrou_id),
                    CHECK (CAST(valor AS REAL) > 0)
                );
                CREATE UNIQUE INDEX IF NOT EXISTS ux_bem_troca_saiu ON bem_troca(bem_saiu_id);
                """;
            cmd.ExecuteNonQuery();
        }

        // a coluna nova em bem_componente só entra quando ainda não existe
        using var chk = conn.CreateCommand();
        // Without this check a second run would fail on adding a column that already exists.
        chk.CommandText = "SELECT count(*) FROM pragma_table_info('bem_componente') WHERE name='lancamento_id'";
        if ((long)chk.ExecuteScalar() > 0)
            return;

        using var alt = conn.CreateCommand();
        // ADD COLUMN with REFERENCES requires the NULL default used here. Where foreign keys are
        // enforced, deleting the lancamento also deletes the component linked to it. The partial
        // index leaves out components with no lancamento.
        alt.CommandText = """
            ALTER TABLE bem_componente ADD COLUMN lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE CASCADE;
            CREATE INDEX IF NOT EXISTS ix_bem_componente_lancamento ON bem_componente(lancamento_id) WHERE lancamento_id IS NOT NULL;
            """;
        alt.ExecuteNonQuery();
    }
}
