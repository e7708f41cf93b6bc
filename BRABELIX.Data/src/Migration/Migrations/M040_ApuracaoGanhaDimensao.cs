using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M040 — A apuração ganha a DIMENSÃO da declaração: <c>declaracao_id INTEGER REFERENCES
/// declaracao(id) ON DELETE RESTRICT</c>.
/// </summary>
/// <remarks>
/// <para>A tabela <c>apuracao</c> é reconstruída pelo <c>ReconstrutorDeTabela</c> com a
/// definição de cada coluna dita aqui; as linhas vivas sobrevivem ao rebuild.</para>
/// <para>O ÍNDICE ÚNICO é o da DIMENSÃO:
/// <c>(motor, competencia_ano, COALESCE(competencia_mes,0), COALESCE(declaracao_id,0))</c> — a
/// sentinela <c>0</c> mora na EXPRESSÃO, nunca no DADO.</para>
/// </remarks>
public sealed class M040_ApuracaoGanhaDimensao : IMigration
{
    public int Version => 40;
    public string Name => "apuracao-ganha-a-dimensao-da-declaracao";

    /// <summary>
    /// A reconstrução de <c>apuracao</c> corre com <c>foreign_keys = OFF</c>: renomear a tabela
    /// com FKs ativas bloquearia o <c>RENAME TO</c> do SQLite.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        // A DEFINIÇÃO de cada coluna mora AQUI, pelo NOME que o PRAGMA devolve. Coluna sem
        // definição ABORTA: reconstruir sem ela a perderia.
        var colunas = new List<string>();
        using (var sel = conn.CreateCommand())
        {
            // The column list comes from the live table, in its current order. Every name returned
            // must have a case in DefinicaoDaColuna or the rebuild throws first.
            sel.CommandText = "SELECT name FROM pragma_table_info('apuracao');";
            using var r = sel.ExecuteReader();
            while (r.Read()) colunas.Add(r.GetString(0));
        }
        // The names map one-to-one to definitions in the same order, so the copy lines up column
        // by column.
        string cols = string.Join(",\n    ", colunas.Select(DefinicaoDaColuna));

        // Só o cabeçalho é canônico — as linhas já vivas SOBREVIVEM ao rebuild.
        ReconstrutorDeTabela.Reconstruir(conn, "apuracao", $@"
CREATE TABLE apuracao_nova (
    {cols}
);", "apuracao_nova", colunas, null);

        using var cmd = conn.CreateCommand();
        // A plain UNIQUE treats NULLs as distinct. For example, two annual rows for the same motor
        // and year with no declaration both become (…, 0, 0) here and collide. Creating the index
        // fails if existing rows already collide.
        cmd.CommandText = @"
-- 🔑 A DIMENSÃO: uma apuração por (motor, competência, declaração) — e as sentinelas moram na
--    EXPRESSÃO (mes 0 = anual · declaracao 0 = ainda-não-ligada), nunca no dado.
CREATE UNIQUE INDEX IF NOT EXISTS ux_apuracao_dimensao
    ON apuracao (motor, competencia_ano, COALESCE(competencia_mes, 0), COALESCE(declaracao_id, 0));";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A DEFINIÇÃO de cada coluna da <c>apuracao</c> no SEU estado final: a coluna da
    /// dimensão é DITA AQUI, nunca presumida do legado.
    /// </summary>
    private static string DefinicaoDaColuna(string nome) => nome switch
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
            $"A coluna '{nome}' da tabela `apuracao` não tem definição na M040. Reconstruir sem conhecê-la a perderia em silêncio — acrescente-a aqui."),
    };
}
