using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// ORÇAMENTO PASSA A TER DONO ·a chave era (categoria, ano, mes) e agora e
/// (categoria, ano, mes, pessoa). Ate aqui a linha não dizia de quem era a meta.
/// </summary>
public sealed class M239_OrcamentoPorPessoa : IMigration
{
    public int Version => 239;
    public string Name => "orcamento-por-pessoa";

    /// <summary>MIGRADOR QUE TOCA SEMÂNTICA + BANDEIRA PROPRIA ADR-018, nao o IR.</summary>
    public bool PrecisaFkDesligada => true;

    public const string Indice = "ux_orcamento_categoria_mes_pessoa";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='orcamento'") == 0)
            return;                                     // base sem a tabela — nada a elevar

        // SQLite cannot add a column that carries an ON DELETE clause and also rebuild the keys in
        // place. So the table is rebuilt with its current columns plus pessoa_id, and every old
        // column must be known to Definicao.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('orcamento') WHERE name='pessoa_id'") == 0)
        {
            var colunas = conn.Query<string>("SELECT name FROM pragma_table_info('orcamento')").ToList();
            var definicao = string.Join(",\n    ", colunas.Select(Definicao));
            ReconstrutorDeTabela.Reconstruir(conn, "orcamento", @"
CREATE TABLE orcamento_nova (
    " + definicao + @",
    pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT
);", "orcamento_nova", colunas);
        }

        // O RECORTE «DA FAMÍLIA TODA» tambem e uma META. O COALESCE não e cosmético: sem ele
        // dois NULL não conflitariam entre si e o mesmo orçamento da família duplicaria.
        conn.Execute(
            "CREATE UNIQUE INDEX IF NOT EXISTS " + Indice +
            " ON orcamento (categoria_id, ano, mes, COALESCE(pessoa_id, 0));");
        // This index supports lookups of budgets by person, and the NULL rows are included in it.
        conn.Execute("CREATE INDEX IF NOT EXISTS ix_orcamento_pessoa ON orcamento (pessoa_id);");
    }

    /// <summary>
    /// Any column not listed here stops the upgrade with an exception instead of copying it with a
    /// guessed type.
    /// </summary>
    private static string Definicao(string c) => c switch
    {
        "id"           => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "categoria_id" => "categoria_id INTEGER NOT NULL REFERENCES categoria(id) ON DELETE RESTRICT",
        "ano"          => "ano INTEGER NOT NULL",
        "mes"          => "mes INTEGER NOT NULL",
        "valor_orcado" => "valor_orcado TEXT NOT NULL",
        "criado_em"    => "criado_em TEXT NOT NULL",
        _ => throw new InvalidOperationException(
            $"Coluna desconhecida na tabela do orçamento: «{c}» — a M239 precisa DECIDIR a definição dela, não presumir."),
    };
}
