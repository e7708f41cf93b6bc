using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M156: o histórico de posições informadas da aplicação — antes havia um campo só (aplicacao_financeira.posicao_em).
/// Basta uma posição informada por dia.</summary>
public sealed class M156_PosicoesInformadas : IMigration
{
    public int Version => 156;
    public string Name => "posicoes-informadas";

    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // The primary key (aplicacao_id, data) allows one position per day. CASCADE removes
            // the history together with its application.
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS posicao_informada_hist (aplicacao_id INTEGER NOT NULL REFERENCES aplicacao_financeira(id) ON DELETE CASCADE, data TEXT NOT NULL, valor TEXT NOT NULL, PRIMARY KEY (aplicacao_id, data))";
            cmd.ExecuteNonQuery();
        }

        // O campo antigo fica como está. Aqui só se herda a posição que havia, como estava lá.
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='posicao_em'";
            // Without posicao_em there is no former position to carry over.
            if ((long)check.ExecuteScalar() == 0) return;   // base sem o campo
        }

        using var cmd2 = conn.CreateCommand();
        // Only posicao_em with exactly 10 characters, the AAAA-MM-DD length, is copied, with
        // valor_aplicado as its value. OR IGNORE keeps a row already present for that day, so a
        // rerun adds nothing.
        cmd2.CommandText = "INSERT OR IGNORE INTO posicao_informada_hist(aplicacao_id, data, valor) SELECT id, posicao_em, valor_aplicado FROM aplicacao_financeira WHERE posicao_em IS NOT NULL AND length(posicao_em) = 10";
        cmd2.ExecuteNonQuery();
    }
}
