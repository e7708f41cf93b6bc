using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// V2-15 — onde a compra foi tirada das contas. Sem a coluna, uma fatura
/// de reserva de emergência virava despesa e passava pela aba Planejamento
/// no lugar de cair na da reserva. Aditiva: nula deixa a compra exatamente
/// como era, na operacional. Migração versionada, não edição da M002 — ela
/// roda uma vez e o banco já aplicado não a roda de novo.
/// </summary>
public sealed class M183_OrigemDaCompraParcelada : IMigration
{
    /// <summary>
    /// Version 183 orders this step after the distribution changes in 182 and before 184.
    /// </summary>
    public int Version => 183;
    public string Name => "origem-da-compra-parcelada";

    public void Up(SqliteConnection conn)
    {
        // If origem already exists the step does nothing, so running it twice leaves the table
        // unchanged.
        if (conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM pragma_table_info('compra_parcelada') "
            + "WHERE name = 'origem'") > 0)
            return;

        // ALTER TABLE ADD COLUMN with a nullable column and no default leaves every existing
        // purchase at NULL.
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "ALTER TABLE compra_parcelada ADD COLUMN origem TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}
