using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A data em que a instituição informou cada posição investida.
///
/// Sem isso, a posição importada fica datada do dia da importação, e não do dia em que a instituição a informou.
/// </summary>
public sealed class M135_PosicaoInformada : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 135;

    /// <summary>O nome.</summary>
    public string Name => "aplicacao-posicao-informada";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // The column is checked first because SQLite has no ADD COLUMN IF NOT EXISTS; this
            // lets a rerun skip the ALTER instead of failing on a duplicate column.
            cmd.CommandText = "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='posicao_em'";
            if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
            {
                using var alter = conn.CreateCommand();
                alter.CommandText = "ALTER TABLE aplicacao_financeira ADD COLUMN posicao_em TEXT";
                alter.ExecuteNonQuery();
            }
        }

        // A data, do lado da origem: do layout da importação de posição. Se não sair dali, fica a data de
        // criação da aplicação. Só as aplicações vinculadas ao Open Finance.
        using var backfill = conn.CreateCommand();
        // The pattern requires the layout to end in a 10-character date after the last '|'. For a
        // 23-character layout, substr starts at 14, right after the 13-character prefix. Only rows
        // still null are filled, so a rerun keeps earlier values.
        backfill.CommandText = """
            UPDATE aplicacao_financeira SET posicao_em = COALESCE(
                (SELECT CASE WHEN o.layout LIKE 'of:%|posicao|____-__-__' THEN substr(o.layout, length(o.layout) - 9, 10) END
                   FROM origem_import o WHERE o.id = aplicacao_financeira.origem_id),
                substr(aplicacao_financeira.criado_em, 1, 10))
            WHERE posicao_em IS NULL
              AND id IN (SELECT alvo_id FROM of_vinculo WHERE tipo = 'aplicacao');
            """;
        backfill.ExecuteNonQuery();
    }
}
