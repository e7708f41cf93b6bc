using BRABELIX.Data.Infra;
using BRABELIX.Data.Provider;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Security;

/// <summary>
/// BackupAntes is null after a password is set, because the plain copy is deleted. After a password
/// is removed, it is the .protect-bak path, which still holds the old encrypted file.
/// </summary>
public sealed record ResultadoProtecao(string CaminhoBanco, string? BackupAntes);

/// <summary>
/// Coloca (ou tira) a senha CIFRANTE do banco. O conteúdo é exportado para um
/// arquivo NOVO, e só depois o original é trocado de uma vez. Se um passo falha
/// antes da troca, o original fica intacto e o arquivo temporário é removido.
/// <para>
/// Arquivos: <c>{path}.protect-bak</c> (cópia do original, feita antes de tudo),
/// <c>{path}.protect-tmp</c> (destino do export) e os seus <c>-wal</c>/<c>-shm</c>.
/// </para>
/// </summary>
public sealed class ProtegerBancoService
{
    private readonly SqlCipherProvider _provider;
    private readonly TimedExecutor _timing;

    public ProtegerBancoService(SqlCipherProvider provider, TimedExecutor? timing = null)
    {
        _provider = provider;
        _timing = timing ?? new TimedExecutor(null);
    }

    /// <summary>Coloca a senha.</summary>
    public ResultadoProtecao Definir(string path, string senha) => Definir(path, senha, null);

    /// <summary>Tira a senha.</summary>
    public ResultadoProtecao Remover(string path, string senhaAtual) => Remover(path, senhaAtual, null);

    /// <summary>Coloca a senha, falhando de propósito no ponto do SWAP quando pedido (teste).</summary>
    internal ResultadoProtecao Definir(string path, string senha, Action? faultBeforeSwap) =>
        _timing.Run("ProtegerDefinir", () =>
        {
            // If the base does not open without a password, this fails before any backup or temp
            // file is created.
            _provider.Close(_provider.Open(path, null)); // a base precisa abrir sem senha
            return Transformar(path, origemSenha: null, destinoChave: senha,
                destinoCifrado: true, faultBeforeSwap);
        });

    /// <summary>Tira a senha, falhando de propósito no ponto do SWAP quando pedido (teste).</summary>
    internal ResultadoProtecao Remover(string path, string senhaAtual, Action? faultBeforeSwap) =>
        _timing.Run("ProtegerRemover", () =>
        {
            _provider.Close(_provider.Open(path, senhaAtual)); // a base precisa abrir com a atual
            // An empty KEY makes ATTACH create a plain destination, so the validation below opens
            // it with no password.
            return Transformar(path, origemSenha: senhaAtual, destinoChave: "",
                destinoCifrado: false, faultBeforeSwap);
        });

    private ResultadoProtecao Transformar(string path, string? origemSenha, string destinoChave,
        bool destinoCifrado, Action? faultBeforeSwap)
    {
        var bak = path + ".protect-bak";
        // Releases pooled connections so the copy below and the later swap do not meet a handle
        // still open on the file.
        SqliteConnection.ClearAllPools();
        SafeDelete(bak);
        File.Copy(path, bak, overwrite: true); // guarda o original INTACTO antes de qualquer coisa
        var tmp = path + ".protect-tmp";
        // Leftovers from an earlier aborted run are removed so that ATTACH creates a fresh file
        // instead of opening an old one.
        SafeDelete(tmp);
        SafeDelete(tmp + "-wal");
        SafeDelete(tmp + "-shm");
        try
        {
            var src = _provider.Open(path, origemSenha);
            try
            {
                // Read before the export and written onto the destination in Exportar, so the
                // schema version survives the copy.
                var userVersion = LerUserVersion(src);
                // desliga as FKs antes do export, para que vínculos órfãos do
                // original não interrompam a cópia.
                DesligarForeignKeys(src);
                Exportar(src, tmp, destinoChave, userVersion);
            }
            finally
            {
                _provider.Close(src);
            }
            // 1) o export precisa abrir — com a senha de destino, ou sem senha
            //    quando o destino é plano.
            _provider.Close(_provider.Open(tmp, destinoCifrado ? destinoChave : null));
            faultBeforeSwap?.Invoke();
            // 2) troca atômica: o original recebe o arquivo novo de uma vez.
            TrocarAtomico(tmp, path);
        }
        catch
        {
            // original intacto; o arquivo de troca e os seus -wal/-shm são removidos.
            SafeDelete(tmp);
            SafeDelete(tmp + "-wal");
            SafeDelete(tmp + "-shm");
            // Only fixed tags are logged, never the path or the password. The .protect-bak is left
            // in place on this path.
            BRABELIX.Data.Infra.SanitizedLog.Falha("ProtegerBanco", "abortado-original-intacto");
            throw;
        }
        // 3) ao colocar a senha, a cópia sem senha é apagada; ao tirá-la, a cópia
        //    (ainda com a senha antiga) é devolvida como backup.
        var backAposRemover = bak;
        if (destinoCifrado)
        {
            SafeDelete(bak);
            backAposRemover = null;
        }
        BRABELIX.Data.Infra.SanitizedLog.Evento("proteger-banco",
            destinoCifrado ? "definido" : "removido");
        return new ResultadoProtecao(path, BackupAntes: backAposRemover);
    }

    /// <summary>Exporta o conteúdo da base aberta para <paramref name="tmpTarget"/>, levando
    /// junto o <c>user_version</c>. Chave vazia cria um destino sem senha.</summary>
    private static void Exportar(SqliteConnection origem, string tmpTarget, string chaveDestino, int userVersion)
    {
        SqlCipherExport.Registrar(origem);
        using var cmd = origem.CreateCommand();
        // Quotes are doubled so a path or key with an apostrophe stays inside the literal: d'a
        // becomes 'd''a'.
        cmd.CommandText = $"ATTACH DATABASE '{QuoteLiteral(tmpTarget)}' AS destino KEY '{QuoteLiteral(chaveDestino)}';";
        cmd.ExecuteNonQuery();
        try
        {
            cmd.CommandText = "SELECT sqlcipher_export('destino');";
            cmd.ExecuteNonQuery();
            cmd.CommandText = $"PRAGMA destino.user_version = {userVersion};";
            cmd.ExecuteNonQuery();
        }
        finally
        {
            // Runs in finally so the source connection never stays attached to tmp, which would
            // keep a handle on it during validation and swap.
            cmd.CommandText = "DETACH DATABASE destino;";
            cmd.ExecuteNonQuery();
        }
    }

    private static int LerUserVersion(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void DesligarForeignKeys(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys=OFF;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Troca o original pelo export validado, depois de remover os <c>-wal</c>/<c>-shm</c>
    /// dos dois. Uma trava transitória no arquivo faz a troca ser tentada de novo,
    /// com pools limpos, coleta e espera crescente entre as tentativas.
    /// </summary>
    private static void TrocarAtomico(string tmp, string path)
    {
        // Side files from either database must not be paired with the swapped main file, or a
        // stale WAL could be replayed onto different content.
        SafeDelete(path + "-wal");
        SafeDelete(path + "-shm");
        SafeDelete(tmp + "-wal");
        SafeDelete(tmp + "-shm");
        IOException? vistoPor = null;
        const int tentativas = 10;
        // The first attempt has no wait. After that, waits are 25, 50 … 225 ms, about 1.1 s in
        // total over 10 attempts.
        for (var i = 0; i < tentativas; i++)
        {
            SqliteConnection.ClearAllPools();
            // Finalizing unreferenced connection objects releases file handles that they may still
            // hold.
            if (i > 0) { GC.Collect(); GC.WaitForPendingFinalizers(); Thread.Sleep(25 * i); }
            // With a null backup, tmp takes the place of path and no longer exists. Only
            // IOException is retried, and any other exception propagates at once.
            try { File.Replace(tmp, path, null); return; }
            catch (IOException e) { vistoPor = e; }
        }
        // This is never null here: every one of the 10 failed attempts sets it.
        throw vistoPor!;
    }

    /// <summary>
    /// Every error is swallowed, so a file that cannot be deleted stays where it is without notice.
    /// </summary>
    private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

    private static string QuoteLiteral(string s) => s.Replace("'", "''");
}
