using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A lista de a revisar fica só com o que pede decisão: se o lançamento já tem categoria,
/// já tem parte, ou é transferência, sai da fila.
///
/// Idempotente por natureza: numa segunda vez não há item que a satisfaça.
/// </summary>
public sealed class M175_ARevisarSoOQuePedeDecisao : IMigration
{
    public int Version => 175;
    public string Name => "a-revisar-so-o-que-pede-decisao";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Removes from the queue entries that already have a category, a transfer or any part.
        // Entries that are still undecided stay in the queue.
        cmd.CommandText = @"
DELETE FROM a_revisar
 WHERE lancamento_id IN (
       SELECT l.id FROM lancamento l
        WHERE l.categoria_id IS NOT NULL
           OR l.transferencia_id IS NOT NULL
           OR EXISTS (SELECT 1 FROM lancamento_parte p WHERE p.lancamento_id = l.id));";
        cmd.ExecuteNonQuery();
    }
}
