using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

// Ver Parcela.AnexoId. Sem esta coluna a comparação é desligada e o motor assevera
// um «não expedido» que talvez já o seja · o dinheiro fica sem lastro e sem diagnóstico.
public sealed class M241_ComprovanteDaParcela : IMigration
{
    public int Version => 241;
    public string Name => "comprovante-da-parcela";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // Unlike the other steps, this one does not check that the parcela table exists. It only
        // skips when anexo_id is already present.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('parcela') WHERE name='anexo_id'") > 0) return;

        conn.Execute("ALTER TABLE parcela ADD COLUMN anexo_id INTEGER REFERENCES anexo(id)");
    }
}
