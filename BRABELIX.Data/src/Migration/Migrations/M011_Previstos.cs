/*
 * Creates previsto, which holds expected future entries of four kinds, each optionally tied to an
 * account, a category and the ledger entry that settled it.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M11: previstos futuros (NÃO são lancamentos confirmados). Aditiva pura.</summary>
public sealed class M011_Previstos : IMigration
{
    public int Version => 11;
    public string Name => "previstos";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The delete rules differ by column. Deleting an account deletes its previstos. Deleting a
        // category or a lancamento keeps the previsto and sets that column to NULL, so a settled
        // previsto reverts to having no baixado_lancamento_id.
        cmd.CommandText =
            "CREATE TABLE previsto (" +
            "  id INTEGER PRIMARY KEY AUTOINCREMENT," +
            "  tipo TEXT NOT NULL CHECK (tipo IN ('recorrencia','pagar','receber','agenda'))," +
            "  conta_id INTEGER REFERENCES conta(id) ON DELETE CASCADE," +
            "  categoria_id INTEGER REFERENCES categoria(id) ON DELETE SET NULL," +
            "  data TEXT NOT NULL," +
            "  valor TEXT NOT NULL," +
            "  descricao TEXT," +
            "  grupo TEXT," +
            "  baixado_lancamento_id INTEGER REFERENCES lancamento(id) ON DELETE SET NULL," +
            "  criado_em TEXT NOT NULL);";
        cmd.ExecuteNonQuery();
    }
}
