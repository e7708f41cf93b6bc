using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A conta do exterior ganha o elo com a conta corrente que a banca com o
/// próprio BRL (RT-144).
///
/// Até aqui a conta do exterior era anotação: o empréstimo ao banco saía como
/// despesa de um mesmo valor e negava os juros do trimestre. Ligada, a máquina
/// pode dar como movimento interno — a leitura da moeda que cada linha carrega é
/// o que separa o empréstimo do que aconteceu na tela do banco oficial.
/// </summary>
public sealed class M218_ContaDoExteriorLigada : IMigration
{
    public int Version => 218;
    public string Name => "conta-do-exterior-ligada";

    public void Up(SqliteConnection conn)
    {
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='aplicacao_exterior'") == 0)
            return;

        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='conta_id'") == 0)
        {
            // conta_id is added without a foreign key. M222 reads its presence as a sign that the
            // account earns interest.
            conn.Execute("ALTER TABLE aplicacao_exterior ADD COLUMN conta_id INTEGER NULL;");
        }
    }
}
