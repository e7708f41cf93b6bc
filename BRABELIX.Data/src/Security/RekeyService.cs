using System.Security.Cryptography;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Provider;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Security;

/// <summary>
/// Troca de senha SEGURA e confirmada: cópia <c>.rekey-bak</c> do banco ANTES do
/// PRAGMA, e a cópia só é apagada depois de a base abrir com a senha nova.
/// Em qualquer falha, a cópia é restaurada no lugar do original e a falha é
/// relançada como <see cref="RekeyFailedException"/>.
/// </summary>
public sealed class RekeyService
{
    private readonly SqlCipherProvider _provider;
    private readonly TimedExecutor _timing;

    public RekeyService(SqlCipherProvider provider, TimedExecutor? timing = null)
    {
        _provider = provider;
        _timing = timing ?? new TimedExecutor(null);
    }

    /// <summary>Troca a senha do banco e confirma abrindo de novo com ela.</summary>
    public void Rekey(string path, string oldPassword, string newPassword) =>
        Rekey(path, oldPassword, newPassword, null);

    /// <summary>
    /// O mesmo, porém com falha de PROPÓSITO logo após o PRAGMA e antes da abertura
    /// com a senha nova (<paramref name="faultAfterRekey"/>), para teste.
    /// </summary>
    internal void Rekey(string path, string oldPassword, string newPassword, Action? faultAfterRekey) =>
        _timing.Run("Rekey", () =>
        {
            // Empty is refused here; the only way to leave the base with no password is
            // ProtegerBancoService.Remover.
            if (string.IsNullOrEmpty(newPassword))
                throw new ArgumentException(
                    "A nova senha não pode ser vazia — para deixar a base sem senha, use «Remover senha…».",
                    nameof(newPassword));

            var fase = "prova-da-senha-antiga";
            // A wrong old password fails here, before the backup exists, and surfaces as the
            // provider's own exception, not RekeyFailedException.
            _provider.Close(_provider.Open(path, oldPassword)); // a base abre com a antiga
            // sonda de diagnóstico: cada fase acrescenta uma chave.
            var sonda = "antiga-vazia=" + (string.IsNullOrEmpty(oldPassword) ? "SIM" : "nao")
                + "; nova-vazia=" + (string.IsNullOrEmpty(newPassword) ? "SIM" : "nao")
                + "; ck-prova=" + (SqlCipherProvider.UltimoCheckpoint ?? "?");

            fase = "copia-de-seguranca";
            // cópia do banco ANTES de qualquer PRAGMA
            var bak = path + ".rekey-bak";
            SafeDelete(bak);
            // This copy sits outside the try, so a failure here propagates as is and nothing is
            // restored.
            File.Copy(path, bak, overwrite: true);
            var hashAntes = HashPagina1(path);
            try
            {
                fase = "abrir-com-a-antiga";
                var conn = _provider.Open(path, oldPassword);
                try
                {
                    fase = "pragma-rekey";
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "PRAGMA rekey = '" + QuoteLiteral(newPassword) + "';";
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    // The connection is closed before the WAL size and hash are read and before
                    // the check with the new password.
                    _provider.Close(conn);
                }
                sonda += "; ck-rekey=" + (SqlCipherProvider.UltimoCheckpoint ?? "?") + "; wal-apos-rekey=" + TamanhoWal(path)
                    + "; pagina1-mudou=" + (HashPagina1(path) == hashAntes ? "NAO" : "sim");
                UltimaSonda = sonda;
                faultAfterRekey?.Invoke(); // no-op em produção
                fase = "verificacao-da-nova";
                _provider.Close(_provider.Open(path, newPassword)); // confirma com a senha nova
            }
            catch (Exception ex)
            {
                sonda += "; wal-na-falha=" + TamanhoWal(path);
                UltimaSonda = sonda;
                // If restore fails, the .rekey-bak stays on disk and the exception carries
                // restaurou=false.
                var restaurou = TryRestore(bak, path);
                BRABELIX.Data.Infra.SanitizedLog.Falha("Rekey",
                    (restaurou ? "restaurado-pela-copia" : "restauracao-falhou") + " passo=" + fase);
                throw new RekeyFailedException(restaurou, ex, fase, sonda);
            }
            // The backup is deleted only after the base has opened with the new password.
            SafeDelete(bak);
            BRABELIX.Data.Infra.SanitizedLog.Evento("rekey-concluido", "senha-trocada");
        });

    /// <summary>Devolve a cópia ao lugar do original, removendo antes os <c>-wal</c>/<c>-shm</c>.</summary>
    private static bool TryRestore(string backup, string path)
    {
        try
        {
            if (!File.Exists(backup)) return false;
            SqliteConnection.ClearAllPools();
            // Side files written under the new key must not be replayed onto the restored file,
            // which uses the old key.
            SafeDelete(path + "-wal");
            SafeDelete(path + "-shm");
            File.Copy(backup, path, overwrite: true);
            SafeDelete(backup);
            return true;
        }
        catch { return false; }
    }

    private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

    /// <summary>Tamanho do arquivo WAL, "ausente" se não existe, "?" se não deu para ler.</summary>
    private static string TamanhoWal(string path)
    {
        try
        {
            var w = path + "-wal";
            return File.Exists(w) ? new FileInfo(w).Length.ToString() : "ausente";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Sonda de diagnóstico da última execução de <see cref="Rekey(string, string, string)"/>:
    /// checkpoints, tamanho do WAL e se a página 1 mudou.
    /// </summary>
    public static string? UltimaSonda { get; private set; }

    /// <summary>SHA-256, primeiros 16 hex, da página 1 (sem os 16 primeiros bytes).</summary>
    private static string HashPagina1(string path)
    {
        try
        {
            using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads up to 4080 bytes starting at offset 16. A shorter file hashes only the n bytes
            // read. The result keeps 16 hex chars, which is the first 8 bytes of the digest.
            var buf = new byte[4096 - 16];
            fs.Seek(16, SeekOrigin.Begin);
            var n = fs.Read(buf, 0, buf.Length);
            return Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, Math.Max(0, n)))).Substring(0, 16);
        }
        catch { return "?"; }
    }

    /// <summary>Escapa a senha dentro do literal SQL do PRAGMA (aspas duplicadas).</summary>
    private static string QuoteLiteral(string s) => s.Replace("'", "''");
}
