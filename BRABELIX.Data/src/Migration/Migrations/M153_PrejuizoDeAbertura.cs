using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M153: o saldo de prejuízo a compensar na abertura, por pessoa e ano — comum, day trade e FII.</summary>
public sealed class M153_PrejuizoDeAbertura : IMigration
{
    public int Version => 153;
    public string Name => "rv-prejuizo-de-abertura";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // One row per person and year, because of the primary key. The amounts are TEXT with '0'
        // as the default. IF NOT EXISTS leaves a table that already exists as it is, whatever its
        // columns.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS rv_prejuizo_abertura (
    pessoa_id INTEGER NOT NULL,
    ano       INTEGER NOT NULL,
    comum     TEXT NOT NULL DEFAULT '0',
    day_trade TEXT NOT NULL DEFAULT '0',
    fii       TEXT NOT NULL DEFAULT '0',
    origem    TEXT NOT NULL DEFAULT '',
    criado_em TEXT NOT NULL,
    PRIMARY KEY (pessoa_id, ano)
);";
        cmd.ExecuteNonQuery();
    }
}
