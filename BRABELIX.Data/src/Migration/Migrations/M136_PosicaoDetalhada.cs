using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O retrato da aplicação que o recibo de posição trouxe inteiro, em vez das duas linhas que viravam lançamento.
///
/// O que faltava: o valor original, o valor bruto, e quanto de IR e de IOF se preveem num resgate.
///
/// Vai em colunas próprias, em texto, e não no <c>detalhes_json</c> da operação.
/// </summary>
public sealed class M136_PosicaoDetalhada : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 136;

    /// <summary>O nome.</summary>
    public string Name => "aplicacao-posicao-detalhada";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        // Each column is checked and added on its own, so a database that already has some of them
        // gets only the missing ones.
        foreach (var coluna in new[] { "valor_original", "valor_bruto", "ir_previsto", "iof_previsto" })
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name=$n";
                cmd.Parameters.AddWithValue("$n", coluna);
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) continue;
            }

            using var alter = conn.CreateCommand();
            // The interpolated name always comes from the fixed array above; a parameter can't
            // stand for a column name.
            alter.CommandText = $"ALTER TABLE aplicacao_financeira ADD COLUMN {coluna} TEXT";
            alter.ExecuteNonQuery();
        }
    }
}
