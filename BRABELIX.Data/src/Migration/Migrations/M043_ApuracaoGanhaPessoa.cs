using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 43 — a <b>apuração</b> ganha a dimensão <c>pessoa_id</c>.
/// <para>
/// <b>O grão que esta migração instala</b>: <c>(motor, competência, declaração, pessoa)</c>.
/// Duas pessoas numa mesma competência são duas linhas.
/// </para>
/// <para>
/// <b>As sentinelas moram na expressão do índice</b>, nunca no dado:
/// <list type="bullet">
///   <item><c>pessoa_id</c> ausente → <c>0</c> — a casa inteira, sem recorte.</item>
///   <item><c>declaracao_id</c> ausente → <c>0</c> — ainda não ligada a uma declaração.</item>
///   <item><c>competencia_mes</c> ausente → <c>0</c> — a apuração anual.</item>
/// </list>
/// </para>
/// <para>
/// Reconstrução da tabela: a definição de cada coluna existente, lida do
/// <c>pragma_table_info</c> → tabela nova com <c>pessoa_id</c> → cópia → troca → o índice
/// único da dimensão completa.
/// </para>
/// </summary>
public sealed class M043_ApuracaoGanhaPessoa : IMigration
{
    public int Version => 43;
    public string Name => "apuracao-ganha-pessoa";
    /// <summary>
    /// The rebuild replaces the apuracao table wholesale, so this migration asks to run with
    /// foreign-key enforcement off.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        // Column names come from the live table, in table order, so the copy carries exactly the
        // columns that exist now.
        var cols = new List<string>();
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = "SELECT name FROM pragma_table_info('apuracao');";
            using var r = pragma.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(0));
        }

        // Each name maps to a fixed definition. An unknown column throws here, before any table is
        // touched.
        var definicoes = string.Join(",\n    ", cols.Select(DefinicaoDaColuna));

        ReconstrutorDeTabela.Reconstruir(conn,
            "apuracao",
            $@"
CREATE TABLE apuracao_nova (
    {definicoes},
    pessoa_id INTEGER REFERENCES pessoa(id) ON DELETE RESTRICT
);",
            "apuracao_nova",
            cols,
            null);

        using var ix = conn.CreateCommand();
        // SQLite treats NULLs as distinct in a unique index, hence COALESCE to 0. For example, two
        // annual rows for the same motor and year with no declaration and no person both key to
        // (motor, ano, 0, 0, 0) and collide. Dropping first keeps an older index of this name from
        // surviving IF NOT EXISTS.
        ix.CommandText = @"
-- 🔑 A DIMENSÃO COMPLETA: uma apuração por (motor, competência, declaração, PESSOA) — e as
--    sentinelas moram na EXPRESSÃO (mes 0 = anual · declaracao 0 = ainda-não-ligada ·
--    pessoa 0 = a casa/sem recorte), nunca no dado.
DROP INDEX IF EXISTS ux_apuracao_dimensao;
CREATE UNIQUE INDEX IF NOT EXISTS ux_apuracao_dimensao
    ON apuracao (motor, competencia_ano, COALESCE(competencia_mes, 0),
                 COALESCE(declaracao_id, 0), COALESCE(pessoa_id, 0));";
        ix.ExecuteNonQuery();
    }

    private static string DefinicaoDaColuna(string c) => c switch
    {
        "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "motor" => "motor TEXT NOT NULL",
        "competencia_ano" => "competencia_ano INTEGER NOT NULL",
        "competencia_mes" => "competencia_mes INTEGER",
        "computado_json" => "computado_json TEXT NOT NULL",
        "computado_em" => "computado_em TEXT NOT NULL",
        "declarado_json" => "declarado_json TEXT",
        "declarado_em" => "declarado_em TEXT",
        "criado_em" => "criado_em TEXT NOT NULL",
        "declaracao_id" => "declaracao_id INTEGER REFERENCES declaracao(id) ON DELETE RESTRICT",
        _ => throw new InvalidOperationException(
            $"Coluna desconhecida em apuracao: «{c}» — a M043 precisa DECIDIR a definição dela, " +
            "não presumir."),
    };
}
