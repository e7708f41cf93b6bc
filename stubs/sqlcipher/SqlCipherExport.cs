// Stand-in for SQLCipher's `sqlcipher_export(db)` SQL function, which SQLite3MultipleCiphers (the
// encrypting SQLite this build uses) does not have. ProtegerBancoService attaches the destination
// with `ATTACH … KEY` and calls `SELECT sqlcipher_export('destino')`; this function, registered on
// that connection, does the same copy SQLCipher does: the tables, their rows, the AUTOINCREMENT
// counters, then the indexes, views and triggers, from `main` into the attached database, which
// SQLite3MC encrypts with the key given to ATTACH (a plain file when the key is empty).
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Security;

public static class SqlCipherExport
{
    /// <summary>Registra <c>sqlcipher_export(destino)</c> nesta conexão.</summary>
    public static void Registrar(SqliteConnection conn) =>
        conn.CreateFunction("sqlcipher_export", (string destino) => Exportar(conn, destino), isDeterministic: false);

    private static int Exportar(SqliteConnection conn, string destino)
    {
        var db = "\"" + destino.Replace("\"", "\"\"") + "\"";
        // Each query yields the statements to run on the destination, in SQLCipher's order: the
        // tables first (the rows go in before any trigger exists), then what depends on them.
        string[] geradores =
        [
            $"SELECT 'CREATE TABLE {db}.' || substr(sql, 14) FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND rootpage > 0 AND sql LIKE 'CREATE TABLE %'",
            $"SELECT 'INSERT INTO {db}.' || quote(name) || ' SELECT * FROM main.' || quote(name) FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND rootpage > 0",
            $"SELECT 'DELETE FROM {db}.sqlite_sequence; INSERT INTO {db}.sqlite_sequence SELECT * FROM main.sqlite_sequence' FROM main.sqlite_master WHERE name = 'sqlite_sequence'",
            $"SELECT 'CREATE INDEX {db}.' || substr(sql, 14) FROM main.sqlite_master WHERE type = 'index' AND sql LIKE 'CREATE INDEX %'",
            $"SELECT 'CREATE UNIQUE INDEX {db}.' || substr(sql, 21) FROM main.sqlite_master WHERE type = 'index' AND sql LIKE 'CREATE UNIQUE INDEX %'",
            $"SELECT 'CREATE VIEW {db}.' || substr(sql, 13) FROM main.sqlite_master WHERE type = 'view' AND sql LIKE 'CREATE VIEW %'",
            $"SELECT 'CREATE TRIGGER {db}.' || substr(sql, 16) FROM main.sqlite_master WHERE type = 'trigger' AND sql LIKE 'CREATE TRIGGER %'",
        ];
        foreach (var gerador in geradores)
        {
            var comandos = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = gerador;
                using var r = cmd.ExecuteReader();
                while (r.Read()) comandos.Add(r.GetString(0));
            }
            foreach (var sql in comandos)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
        return 0;
    }
}
