using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// V2-11-11 — o intervalo da recorrência, em meses. Era fixo em um mês, e uma
/// despesa escrita a cada sessenta dias ia como mensal.
///
/// Aditiva: as recorrências que já existem ficam com intervalo 1. O CHECK
/// limita o intervalo de 1 a 12.
/// </summary>
public sealed class M188_IntervaloDaRecorrencia : IMigration
{
    /// <summary>
    /// Version 188 comes after 187, and no version 186 appears among these steps.
    /// </summary>
    public int Version => 188;
    public string Name => "intervalo-da-recorrencia";

    public void Up(SqliteConnection conn)
    {
        // When recorrencia is absent the step does nothing.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='recorrencia'")
            == 0) return;

        // SQLite accepts a CHECK on an added column only because the default of 1 already
        // satisfies it, and existing rows receive that value.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('recorrencia') "
                + "WHERE name='intervalo_meses'") == 0)
            conn.Execute(
                "ALTER TABLE recorrencia ADD COLUMN intervalo_meses INTEGER NOT NULL "
                + "DEFAULT 1 CHECK (intervalo_meses BETWEEN 1 AND 12);");
    }
}
