using System;
using System.Data;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Infra;

/// <summary>
/// SAVEPOINT aninhado como unidade atômica de escrita.
///
/// Aninhável: quem chama pode já estar dentro de outra transação, ou de outro savepoint. O
/// savepoint se comporta como ponto interno da operação vigente, não como segunda operação.
/// Cada chamada usa um nome de savepoint único.
/// </summary>
public static class Atomico
{
    /// <summary>
    /// Shared across threads and connections. Interlocked keeps the suffixes distinct, so nested or
    /// repeated calls with the same name never collide.
    /// </summary>
    private static long _seq;

    /// <summary>
    /// Corpo que devolve valor. Abre savepoint, roda, libera. Em falha desfaz até o ponto
    /// e repassa; em sucesso libera, devolvendo o valor.
    /// </summary>
    public static T Executar<T>(SqliteConnection conn, string nome, Func<T> corpo, SqliteTransaction? tx = null)
    {
        var sp = SavepointUnico(nome);
        // The savepoint opens before the body runs. With no transaction open, SQLite's SAVEPOINT
        // starts one, and the matching RELEASE commits it.
        Exec(conn, $"SAVEPOINT {sp}", tx);
        T valor;
        try
        {
            valor = corpo();
        }
        catch
        {
            Desfazer(conn, sp, tx);
            throw;
        }
        // Liberar pode falhar por si só (SQLITE_BUSY, I/O). Tratar como o caso do corpo:
        // desfaz até o ponto e repassa.
        try { Exec(conn, $"RELEASE {sp}", tx); }
        catch { Desfazer(conn, sp, tx); throw; }
        return valor;
    }

    /// <summary>
    /// Corpo que não devolve nada: expressão-lambda de corpo-bloco não converte para
    /// <see cref="Func{TResult}"/> implicitamente, e <see cref="Executar{T}"/> exigiria
    /// um <c>return</c> do chamador onde ele só faz escrever. Daí a sobrecarga <see cref="Action"/>,
    /// que embrulha em <c>0</c> e delega.
    /// </summary>
    public static void Executar(SqliteConnection conn, string nome, Action corpo, SqliteTransaction? tx = null)
        => Executar<int>(conn, nome, () => { corpo(); return 0; }, tx);

    /// <summary>
    /// Corpo que escreve só se a própria verificação passar. Desfaz e devolve
    /// <c>false</c> quando <paramref name="corpo"/> devolve <c>false</c> — o que nunca é erro.
    /// A exceção continua sendo o caminho da falha.
    /// </summary>
    public static bool ExecutarSe(SqliteConnection conn, string nome, System.Func<bool> corpo, SqliteTransaction? tx = null)
    {
        var sp = SavepointUnico(nome);
        Exec(conn, $"SAVEPOINT {sp}", tx);
        bool ok;
        try { ok = corpo(); }
        catch { Desfazer(conn, sp, tx); throw; }
        // False means the check rejected the write, not an error. The writes are undone, and a
        // failure of that undo propagates.
        if (!ok)
        {
            DesfazerSemEngolir(conn, sp, tx);
            return false;
        }
        // Se RELEASE falhar: desfaz ao savepoint e re-lança, como em Executar.
        try { Exec(conn, $"RELEASE {sp}", tx); }
        catch { Desfazer(conn, sp, tx); throw; }
        return true;
    }

    /// <summary>
    /// Corpo que devolve valor e desfaz até o savepoint, sempre: o que é escrito aqui é
    /// temporário. Nome único por chamada permite ensaios repetidos na mesma transação.
    /// </summary>
    public static T Ensaiar<T>(SqliteConnection conn, string nome, Func<T> corpo, SqliteTransaction? tx = null)
    {
        var sp = SavepointUnico(nome);
        Exec(conn, $"SAVEPOINT {sp}", tx);
        T valor;
        try { valor = corpo(); }
        catch { Desfazer(conn, sp, tx); throw; }
        // Undone even on success, so only the returned value survives the call.
        DesfazerSemEngolir(conn, sp, tx);
        return valor;
    }

    /// <summary>
    /// <c>true</c> quando a conexão <b>não</b> está em autocommit — ou seja, há uma
    /// transação aberta por cima.
    /// </summary>
    /// <remarks>
    /// <c>sqlite3_get_autocommit</c> só é confiável com a conexão em estado Open; com a
    /// conexão fechada o <c>Handle</c> pode ser nulo. Por isso o teste da conexão antes do handle.
    /// </remarks>
    public static bool EmTransacao(SqliteConnection conn)
    {
        // A closed connection counts as outside a transaction, so the undo helpers skip their
        // statements instead of failing.
        if (conn.State != ConnectionState.Open) return false;
        var h = conn.Handle;
        return h != null && SQLitePCL.raw.sqlite3_get_autocommit(h) == 0;
    }

    /// <summary>
    /// Appends the counter, wraps the result in double quotes and doubles any inner quote, so any
    /// name is a valid quoted identifier. For example, nome fatura with counter 7 gives "fatura_7".
    /// </summary>
    private static string SavepointUnico(string nome)
        => "\"" + (nome + "_" + Interlocked.Increment(ref _seq)).Replace("\"", "\"\"") + "\"";

    private static void Desfazer(SqliteConnection conn, string sp, SqliteTransaction? tx)
    {
        // Falha no corpo: ROLLBACK até o savepoint. Se a própria operação já derrubou a
        // transação externa (SQLITE_FULL, I/O, busy timeout), o ROLLBACK TO lança
        // SqliteException. Essa exceção não deve propagar, porque mascararia o erro
        // original, que segue na pilha quando `throw;` continua.
        if (!EmTransacao(conn)) return;
        try { Exec(conn, $"ROLLBACK TO {sp}", tx); }
        catch (SqliteException) { return; }
        // ROLLBACK TO não remove o savepoint; sem o RELEASE a pilha de savepoints cresce
        // a cada chamada que acaba em erro.
        try { Exec(conn, $"RELEASE {sp}", tx); }
        catch (SqliteException) { }
    }

    private static void DesfazerSemEngolir(SqliteConnection conn, string sp, SqliteTransaction? tx)
    {
        // Desfazer sem erro prévio: aqui não há exceção original a preservar, então uma
        // falha ao desfazer precisa subir.
        if (!EmTransacao(conn)) return;
        // ROLLBACK TO leaves the savepoint on the stack, and the RELEASE that follows removes it.
        Exec(conn, $"ROLLBACK TO {sp}", tx);
        Exec(conn, $"RELEASE {sp}", tx);
    }

    private static void Exec(SqliteConnection conn, string sql, SqliteTransaction? tx)
    {
        using var cmd = conn.CreateCommand();
        // Callers inside a SqliteTransaction must pass it, because Microsoft.Data.Sqlite rejects a
        // command whose Transaction does not match the connection's pending one.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
