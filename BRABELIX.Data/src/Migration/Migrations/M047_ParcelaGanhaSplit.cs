using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 47 — a <b>parcela</b> persiste o <b>SPLIT</b>
/// (<c>amortizacao</c> + <c>juros</c>).
/// <para>
/// <c>NULL</c> = parcela sem split gravado.
/// </para>
/// </summary>
public sealed class M047_ParcelaGanhaSplit : IMigration
{
    public int Version => 47;
    public string Name => "parcela-ganha-split";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Both columns stay NULL on existing parcelas, meaning no split recorded. TEXT follows the
        // other money columns.
        cmd.CommandText = "ALTER TABLE parcela ADD COLUMN amortizacao TEXT NULL;ALTER TABLE parcela ADD COLUMN juros TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}
