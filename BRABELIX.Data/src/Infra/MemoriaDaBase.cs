using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Infra;

/// <summary>
/// MEMÓRIA POR BASE — o que um cálculo devolveu fica guardado para a MESMA conexão enquanto
/// o selo da base (total de mudanças · data_version · schema_version) não mudar.
///
/// <para><b>O selo é pegado com a conexão ABERTA</b>; sem selo, nada é guardado e o
/// cálculo roda sempre.</para>
///
/// <para><b>Por que o valor volta com o SELO que o calculou.</b> Só se guarda o que foi
/// calculado sem escrita no meio: se o selo de depois difere do de antes, o valor é
/// devolvido mas não lembrado.</para>
/// </summary>
public static class MemoriaDaBase
{
    // Presa na CONEXÃO: quando a conexão some, a memória dela some junto.
    private static readonly ConditionalWeakTable<SqliteConnection, Caixa> Caixas = new();

    /// <summary>
    /// Devolve o valor lembrado para <paramref name="chave"/> se a base não mudou desde que
    /// foi calculado; senão calcula, e lembra se nada escreveu durante o cálculo.
    /// </summary>
    public static T Lembrar<T>(SqliteConnection conn, string chave, Func<T> calcular)
    {
        // When the connection is closed or the seal cannot be read, nothing is cached and calcular
        // runs on every call.
        if (Selo(conn) is not { } antes)
            return calcular();                         // sem pragma, memória nenhuma ajuda

        // Each connection has its own box, and the box lives only as long as its connection.
        var caixa = Caixas.GetOrCreateValue(conn);

        lock (caixa)
        {
            // Any change to the seal since the box was last used clears every key at once, not
            // only the key being asked for.
            if (caixa.Selo != antes)                   // escrita entre os dois: o que guardo não vale mais
            {
                caixa.Valores.Clear();
                caixa.Selo = antes;
            }
            // A stored value of another type is treated as a miss and is recalculated.
            if (caixa.Valores.TryGetValue(chave, out var visto) && visto is T ja)
                return ja;
        }

        // The computation runs outside the lock, so two callers may compute the same key at the
        // same moment. The last one to finish wins.
        var feito = calcular();

        // A SAÍDA fica no selo com que CHAMOU — não no de agora: se algo escreveu durante
        // o cálculo, o valor não é lembrado.
        if (Selo(conn) is { } depois && depois == antes)
            lock (caixa)
            {
                // The value is stored only if the seal before and after the computation match and
                // no other caller has moved the box to a newer seal.
                if (caixa.Selo == antes)               // outro chamador pode ter trocado o selo entretanto
                    caixa.Valores[chave] = feito!;
            }

        return feito;
    }

    /// <summary>
    /// <c>null</c> quando a conexão não está aberta ou o selo não pode ser lido.
    /// </summary>
    public static (long escritas, long dados, long schema)? Selo(SqliteConnection conn)
    {
        try
        {
            if (conn.State != System.Data.ConnectionState.Open || conn.Handle is null)
                return null;
            var db = conn.Handle;
            // total_changes counts writes made through this connection, and data_version changes
            // on commits from other connections. With schema_version added, the seal changes
            // whenever any of the three changes.
            return (SQLitePCL.raw.sqlite3_total_changes(db), Pragma(db, "PRAGMA data_version"), Pragma(db, "PRAGMA schema_version"));
        }
        catch (InvalidOperationException) { return null; }
    }

    // Lê o pragma direto no handle nativo; a falha vira InvalidOperationException,
    // que o Selo engole.
    private static long Pragma(SQLitePCL.sqlite3 db, string sql)
    {
        // A failure to prepare or step the statement becomes InvalidOperationException, which Selo
        // turns into null.
        if (SQLitePCL.raw.sqlite3_prepare_v2(db, sql, out var cmd) != SQLitePCL.raw.SQLITE_OK)
            throw new InvalidOperationException(sql);
        using (cmd)
        {
            if (SQLitePCL.raw.sqlite3_step(cmd) != SQLitePCL.raw.SQLITE_ROW)
                throw new InvalidOperationException(sql);

            return SQLitePCL.raw.sqlite3_column_int64(cmd, 0);
        }
    }

    private sealed class Caixa
    {
        public (long escritas, long dados, long schema) Selo;

        // Chave ORDINAL: `NOME` e `nome` são chaves diferentes.
        public readonly Dictionary<string, object> Valores = new(StringComparer.Ordinal);
    }
}
