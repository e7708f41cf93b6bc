using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M155: el tipo del provento anunciado y su origen.
/// Cuatro columnas nuevas y nada más; cada una se crea solo si aún no existe.</summary>
public sealed class M155_TipoDoProventoAnunciado : IMigration
{
    public int Version => 155;
    /// <summary>
    /// Skips when V2-01-01-05 already exists, so running the step again never adds a second copy.
    /// </summary>
    public string Name => "tipo-do-provento-anunciado";

    public void Up(SqliteConnection conn)
    {
        void Coluna(string tabela, string coluna)
        {
            using var check = conn.CreateCommand();
            // Table and column names go straight into the SQL text. They come only from the
            // literal calls below.
            check.CommandText = $"SELECT count(*) FROM pragma_table_info('{tabela}') WHERE name='{coluna}'";
            // COUNT(*) comes back as Int64, so the cast to long holds.
            if ((long)check.ExecuteScalar() > 0)   // ya hay columna
                return;
            using var add = conn.CreateCommand();
            add.CommandText = $"ALTER TABLE {tabela} ADD COLUMN {coluna} TEXT";
            add.ExecuteNonQuery();
        }

        Coluna("provento_anunciado", "tipo");
        Coluna("provento_anunciado", "tipo_origem");
        Coluna("provento_compromisso", "tipo_sugerido");
        // tipo_origem exists in two tables, and each table is checked separately.
        Coluna("provento_compromisso", "tipo_origem");
    }
}
