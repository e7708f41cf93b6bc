/*
 * Up adds the nullable pessoa_id column and its index only when distribuicao_pj exists without it.
 * Otherwise it returns early, so a second run does nothing.
 */
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

public sealed class M171_DistribuicaoPjGanhaPessoa : IMigration
{
    public int Version => 171;
    public string Name => "distribuicao-pj-ganha-pessoa";
    public const string SqlDeclarantes = "SELECT id FROM pessoa WHERE natureza='fisica' AND estado_ciclo='ativa' AND dependente_irpf=0";

    public void Up(SqliteConnection conn)
    {
        if (conn.ExecuteScalar<long>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='distribuicao_pj'") == 0)
            return;
        if (conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('distribuicao_pj') WHERE name='pessoa_id'") > 0)
            return;
        conn.Execute(
            "ALTER TABLE distribuicao_pj ADD COLUMN pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT;" +
            "CREATE INDEX IF NOT EXISTS ix_distrib_pj_pessoa ON distribuicao_pj(pessoa_id);");
        var declarantes = conn.Query<long>(SqlDeclarantes).ToList();
        // Rows get a person only if exactly one active natural person who is not an IRPF dependent
        // exists. With none or several, pessoa_id stays NULL on every row.
        if (declarantes.Count == 1)
            conn.Execute("UPDATE distribuicao_pj SET pessoa_id=@p WHERE pessoa_id IS NULL", new { p = declarantes[0] });
    }
}
