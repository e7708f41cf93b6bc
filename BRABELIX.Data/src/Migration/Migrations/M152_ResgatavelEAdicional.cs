using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M152: dois campos a mais na aplicação — o valor resgatável e a taxa adicional.</summary>
/// <remarks>Esta migração só dá os campos; cada um é criado apenas se ainda não existir.</remarks>
public sealed class M152_ResgatavelEAdicional : IMigration
{
    public int Version => 152;
    public string Name => "aplicacao-resgatavel-e-adicional";

    public void Up(SqliteConnection conn)
    {
        // Both columns are TEXT.
        string[] cols = ["valor_resgatavel", "taxa_adicional"];

        foreach (string c in cols)
        {
            using var check = conn.CreateCommand();
            check.CommandText = "SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name=$n";
            check.Parameters.AddWithValue("$n", c);

            // Each column is checked on its own. A base that already has one of them gets only the
            // other.
            if (Convert.ToInt64(check.ExecuteScalar()) > 0)
                continue;

            using var add = conn.CreateCommand();
            // SQLite cannot bind a column name as a parameter, so the name comes from the fixed
            // list above.
            add.CommandText = "ALTER TABLE aplicacao_financeira ADD COLUMN " + c + " TEXT";
            add.ExecuteNonQuery();
        }
    }
}
