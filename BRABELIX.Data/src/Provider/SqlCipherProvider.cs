using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace BRABELIX.Data.Provider;

/// <summary>
/// Base for data-layer errors. Operation names the step that failed, such as "Open" or "Migrate".
/// </summary>
public abstract class DataException : Exception
{
    public string Operation { get; }
    protected DataException(string operation, string message, Exception? inner = null)
        : base(message, inner) => Operation = operation;
}

public sealed class InvalidPasswordException : DataException
{
    public string Path { get; }
    /// <summary>
    /// The message leaves out the path, which is kept separately in Path.
    /// </summary>
    public InvalidPasswordException(string path)
        : base("Open",
            "Não foi possível abrir a base com a credencial fornecida.") => Path = path;
}

public sealed class RekeyFailedException : DataException
{
    public bool OriginalRestored { get; }
    public string Passo { get; }
    /// <summary>Sonda de diagnóstico da troca (checkpoints, tamanho do WAL); sem senha nem caminho.</summary>
    public string Sonda { get; }
    public RekeyFailedException(bool originalRestored, Exception inner, string passo, string sonda)
        : base("Rekey",
            originalRestored
                ? "A troca de senha falhou; a base foi devolvida como estava, com a senha antiga."
                : "A troca de senha falhou e a cópia de segurança (.rekey-bak) não pôde ser devolvida.",
            inner)
    {
        OriginalRestored = originalRestored;
        Passo = passo;
        Sonda = sonda;
    }
}

public sealed class DowngradeBlockedException : DataException
{
    public int DbVersion { get; }
    public int AppMaxVersion { get; }
    public DowngradeBlockedException(int dbVersion, int appMaxVersion)
        : base("Migrate",
            $"Esta base foi gravada por uma versão mais nova do BRABELIX (schema v{dbVersion}; " +
            $"esta versão conhece até a v{appMaxVersion}). Atualize o BRABELIX para abri-la.")
    {
        DbVersion = dbVersion;
        AppMaxVersion = appMaxVersion;
    }
}

public sealed class EsquemaSemControleException : DataException
{
    public EsquemaSemControleException()
        : base("Migrate",
            "Este arquivo tem tabelas de dados mas NÃO tem o registro de versão do BRABELIX. " +
            "Pode ser uma base de outro programa, ou uma restauração incompleta. " +
            "NADA foi alterado nele. Se esta é a sua base, restaure um backup; " +
            "se não é, abra o arquivo certo.")
    { }
}

public sealed class SqlCipherProvider
{
    private static int _init;
    private readonly BRABELIX.Data.Infra.TimedExecutor _timing;

    // Timing OPCIONAL (default no-op): quem chama `new SqlCipherProvider()`
    // não emite nenhum evento de medição.
    public SqlCipherProvider(BRABELIX.Data.Infra.TimedExecutor? timing = null)
        => _timing = timing ?? new BRABELIX.Data.Infra.TimedExecutor(null);

    private static void EnsureInit()
    {
        // Only the first caller sees 0 from the exchange, so Batteries_V2.Init runs once per
        // process.
        if (Interlocked.Exchange(ref _init, 1) == 0)
        {
            Batteries_V2.Init();              // ativa o provedor nativo do SQLite
        }
    }

    public SqliteConnection Open(string path, string? password = null) =>
        _timing.Run("Open", () => OpenCore(path, password));

    // Abre SOMENTE-LEITURA: não chama `PRAGMA journal_mode=WAL` (ele ESCREVE no
    // header) e não cria arquivo. Sem pool (a conexão é fechada pelo caller).
    public SqliteConnection AbrirSomenteLeitura(string path, string? password = null) =>
        _timing.Run("AbrirSomenteLeitura", () =>
    {
        EnsureInit();
        // ReadOnly mode does not create the file, so a missing path fails instead of producing an
        // empty database.
        var sb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,                  // sem pool: a conexão é fechada pelo caller
        };
        if (password is not null) sb.Password = password;
        var conn = new SqliteConnection(sb.ConnectionString);
        try
        {
            conn.Open();
            VerifyReadable(conn);         // lê → chave errada levanta na construção
            return conn;
        }
        catch (SqliteException ex) when (IsEncryptionFailure(ex))
        {
            conn.Dispose();
            SoltarOArquivo();
            throw new InvalidPasswordException(path);
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    });

    private SqliteConnection OpenCore(string path, string? password)
    {
        EnsureInit();
        var sb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false               // sem pool: a conexão é fechada pelo caller
        };
        if (password is not null) sb.Password = password;
        var conn = new SqliteConnection(sb.ConnectionString);
        try
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                // journal_mode=WAL writes to the database header, so it runs only on this
                // read-write path. foreign_keys is per connection and off by default in SQLite, so
                // every connection opened here turns it on. The foreign-key refusal in Excluir
                // depends on it.
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
                cmd.ExecuteNonQuery();
            }
            VerifyReadable(conn);         // lê → chave errada levanta na construção
            return conn;
        }
        catch (SqliteException ex) when (IsEncryptionFailure(ex))
        {
            conn.Dispose();
            SoltarOArquivo(); // a abertura falhou sem escrever nada; só libera o lock do arquivo
            throw new InvalidPasswordException(path);
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    // Libera o lock do arquivo após uma abertura que falhou.
    private static void SoltarOArquivo()
    {
        // Clearing pools and running finalizers releases native handles still held by discarded
        // connections, so the file can be opened again, moved or deleted.
        SqliteConnection.ClearAllPools();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// SQLCipher does not check the key when the connection opens. The first page read fails
    /// instead, so this query makes a wrong key fail at open time.
    /// </summary>
    private static void VerifyReadable(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
        cmd.ExecuteScalar();
    }

    public void Close(SqliteConnection conn) => _timing.Run("Close", () => CloseCore(conn));

    // Diagnóstico: resultado curto do wal_checkpoint(TRUNCATE) da última conexão
    // fechada. Só diagnóstico: ninguém decide por ela.
    public static string? UltimoCheckpoint { get; private set; }

    // Corpo não-medido de Close: checkpoint, fecha e libera o lock.
    private static void CloseCore(SqliteConnection conn)
    {
        // A connection that is not open skips the checkpoint but is still closed and disposed.
        if (conn.State == System.Data.ConnectionState.Open)
        {
            using (var ck = conn.CreateCommand())
            {
                // TRUNCATE copies the WAL into the main file and, when it completes, resets the
                // WAL file to zero bytes.
                ck.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                using var rd = ck.ExecuteReader();
                // Lê a linha (busy, log, ckpt) devolvida pelo checkpoint.
                UltimoCheckpoint = rd.Read()
                    ? $"busy={rd.GetInt64(0)} log={rd.GetInt64(1)} ckpt={rd.GetInt64(2)}"
                    : "sem-linha";
            }
        }
        conn.Close();
        conn.Dispose();
        // Pooling is off for connections opened here, but this also clears any pooled handle that
        // would keep the file locked.
        SqliteConnection.ClearAllPools(); // libera o lock que o pool manteria
    }

    // Fecha sem emitir evento de medição.
    public static void CloseUntimed(SqliteConnection conn) => CloseCore(conn);

    /// <summary>
    /// Se o arquivo da base está cifrado: <c>false</c> quando começa pelo cabeçalho do SQLite sem
    /// senha («SQLite format 3\0») ou está vazio, <c>true</c> quando não, e <c>null</c> quando não
    /// dá para dizer (arquivo ausente, ilegível ou menor que o cabeçalho).
    /// </summary>
    public static bool? EstaProtegido(string caminho)
    {
        try
        {
            using var fs = File.Open(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var cabecalho = new byte[16];
            var n = fs.Read(cabecalho, 0, cabecalho.Length);
            if (n == 0) return false;
            if (n < cabecalho.Length) return null;
            return !cabecalho.AsSpan().SequenceEqual("SQLite format 3\0"u8);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // Falha de CHAVE, não de arquivo: SQLITE_NOTADB (código 26), "file is not a
    // database" — e SQLCipher reporta a mesma coisa para arquivo plaintext.
    private static bool IsEncryptionFailure(SqliteException ex) =>
        ex.SqliteErrorCode == 26 ||
        ex.Message.Contains("not a database", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("file is encrypted", StringComparison.OrdinalIgnoreCase);
}
