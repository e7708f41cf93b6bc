using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Infra;

/// <summary>
/// A cerca em SQL: <c>PRAGMA query_only</c> de conexão, ligada e desligada.
///
/// O pragma cobre insert, update, delete, create e drop na conexão inteira, inclusive em
/// arquivo anexado e tabela temporária.
/// </summary>
public static class CercaDeEscrita
{
    /// <summary>Se a conexão está em cerca: <c>PRAGMA query_only</c> igual a 1.</summary>
    public static bool Ligada(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA query_only;";
        // A null result is read as 0, meaning the fence is off.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture) == 1L;
    }

    /// <summary>Liga (<c>1</c>) ou desliga (<c>0</c>) a cerca da conexão inteira.</summary>
    public static void Definir(SqliteConnection conn, bool ligada)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ligada ? "PRAGMA query_only = 1;" : "PRAGMA query_only = 0;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Suspende a cerca, se estiver ligada. Restaura ao descartar, só se foi esta chamada
    /// quem desligou e a conexão ainda está aberta.
    /// </summary>
    public static IDisposable Suspender(SqliteConnection conn)
    {
        // Already off, so there is nothing to restore. The shared no-op leaves the state untouched
        // on dispose.
        if (!Ligada(conn)) return Nada.Instancia;
        Definir(conn, false);
        return new Volta(conn);
    }

    private sealed class Volta : IDisposable
    {
        private readonly SqliteConnection _conn;
        private bool _feito;
        public Volta(SqliteConnection conn) => _conn = conn;

        public void Dispose()
        {
            // A second Dispose must not turn the fence back on after another scope has lifted it.
            if (_feito) return;
            _feito = true;
            if (_conn.State == ConnectionState.Open) Definir(_conn, true);
        }
    }

    private sealed class Nada : IDisposable
    {
        public static readonly Nada Instancia = new();
        public void Dispose() { }
    }
}
