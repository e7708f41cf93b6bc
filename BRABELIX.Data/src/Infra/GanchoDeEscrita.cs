using System;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace BRABELIX.Data.Infra;

/// <summary>
/// O gancho de escrita em SQL: <c>sqlite3_update_hook</c> de conexão, que chama uma ação a
/// cada linha inserida, alterada ou apagada.
/// </summary>
public static class GanchoDeEscrita
{
    // Guarda, por conexão viva, o delegate passado ao código nativo. Sem esta raiz, o coletor
    // recolhe o delegate enquanto o código nativo ainda guarda o ponteiro para ele. Chave a
    // conexão, não o handle do SQLite. ConditionalWeakTable: libera quando a conexão some.
    private static readonly ConditionalWeakTable<SqliteConnection, delegate_update> Vivos = new();

    /// <summary>
    /// Liga o <c>update_hook</c> da conexão a <paramref name="aoEscrever"/>. Sem efeito se a
    /// conexão não tem handle.
    /// </summary>
    public static void Ligar(SqliteConnection conexao, Action aoEscrever)
    {
        var h = conexao.Handle;
        if (h == null) return; // conexão fechada

        // The operation, database, table and rowid arguments are ignored, so every row change
        // triggers the same action.
        delegate_update gancho = (_, _, _, _, _) =>
        {
            try { aoEscrever(); }
            catch { /* nunca derruba a escrita que disparou o gancho */ }
        };

        // AddOrUpdate replaces the earlier delegate for this connection, just as the native hook
        // keeps only the latest one.
        Vivos.AddOrUpdate(conexao, gancho);
        raw.sqlite3_update_hook(h, gancho, null);
    }
}
