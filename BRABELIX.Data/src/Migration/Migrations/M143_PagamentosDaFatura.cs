using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O que foi <b>pago da fatura</b> e o que foram os <b>encargos</b> — a M138 deixou as duas colunas de fora.
///
/// Igual às colunas vizinhas, ambas são o <b>retrato da última importação</b>.
/// </summary>
public sealed class M143_PagamentosDaFatura : IMigration
{
    /// <summary>A versão.</summary>
    public int Version => 143;

    /// <summary>O nome.</summary>
    public string Name => "of-fatura-pagamentos-encargos";

    /// <summary>O que a migração faz.</summary>
    public void Up(SqliteConnection conn)
    {
        // The same per-column check as elsewhere, so a rerun adds only what is missing. The
        // columns are nullable because invoices stored earlier have no value for them.
        foreach (var col in new[] { "pagamentos", "encargos" })
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT count(*) FROM pragma_table_info('of_fatura') WHERE name=$n";
                cmd.Parameters.AddWithValue("$n", col);
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) continue;
            }

            using var alter = conn.CreateCommand();
            // The column name always comes from the fixed array, which is why it is interpolated.
            alter.CommandText = $"ALTER TABLE of_fatura ADD COLUMN {col} TEXT NULL";
            alter.ExecuteNonQuery();
        }
    }
}
