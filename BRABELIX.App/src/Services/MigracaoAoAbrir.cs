using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O que a abertura com migração deixou: a conexão (de quem abriu fechar), as versões do esquema
/// antes e depois e, quando migrou, a cópia feita antes de mexer.
/// </summary>
public sealed record ResultadoDaAbertura(
    SqliteConnection Conexao, int VersaoAntes, int VersaoDepois, string? BackupPreMigracao)
{
    public bool Migrou => VersaoDepois != VersaoAntes;
}

/// <summary>O arquivo escolhido tem zero bytes: não há base nele.</summary>
public sealed class ArquivoVazioException : Exception
{
    public ArquivoVazioException(string caminho)
        : base("O arquivo está vazio: " + caminho) { }
}

/// <summary>A migração parou no meio; a causa está em <see cref="Exception.InnerException"/>.</summary>
public sealed class MigracaoInterrompidaException : Exception
{
    public MigracaoInterrompidaException(string caminho, Exception causa)
        : base("A atualização da base parou no meio: " + caminho, causa) { }
}

/// <summary>
/// Abre uma base e a leva à última migração. Antes de migrar, copia o arquivo para a pasta
/// pedida, para que uma migração que dê errado não custe os dados.
/// </summary>
public sealed class MigracaoAoAbrir
{
    private readonly SqlCipherProvider _provider;

    public MigracaoAoAbrir(SqlCipherProvider provider) => _provider = provider;

    /// <summary>Confere a senha sem escrever nada: a senha errada levanta <see cref="InvalidPasswordException"/>.</summary>
    public void ProvarSenha(string caminho, string? senha)
        => SqlCipherProvider.CloseUntimed(_provider.AbrirSomenteLeitura(caminho, senha));

    /// <summary>
    /// Abre e migra. Um arquivo vazio levanta <see cref="ArquivoVazioException"/>; uma falha no
    /// meio da migração, <see cref="MigracaoInterrompidaException"/> (a cópia de antes fica).
    /// </summary>
    public ResultadoDaAbertura Abrir(string caminho, string? senha, IReadOnlyList<IMigration> migracoes,
        string? pastaDoBackup, DateTimeOffset agora)
    {
        if (File.Exists(caminho) && new FileInfo(caminho).Length == 0)
            throw new ArquivoVazioException(caminho);
        var conexao = _provider.Open(caminho, senha);
        try
        {
            var runner = new MigrationRunner();
            var antes = runner.CurrentVersion(conexao);
            var ultima = migracoes.Count == 0 ? 0 : migracoes.Max(m => m.Version);
            string? copia = null;
            // A base already at the last version (or newer, which Migrate refuses) is not copied.
            if (antes > 0 && antes < ultima)
                copia = CopiarAntes(conexao, caminho, pastaDoBackup, antes, agora);
            try
            {
                runner.Migrate(conexao, migracoes);
            }
            catch (Exception ex) when (ex is not DataException)
            {
                throw new MigracaoInterrompidaException(caminho, ex);
            }
            return new ResultadoDaAbertura(conexao, antes, runner.CurrentVersion(conexao), copia);
        }
        catch
        {
            SqlCipherProvider.CloseUntimed(conexao);
            throw;
        }
    }

    private static string CopiarAntes(SqliteConnection conexao, string caminho, string? pasta,
        int versao, DateTimeOffset agora)
    {
        // The WAL is folded into the main file first, so the copy holds every committed write.
        using (var cmd = conexao.CreateCommand())
        {
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            cmd.ExecuteNonQuery();
        }
        var destino = Path.Combine(
            string.IsNullOrEmpty(pasta) ? Path.GetDirectoryName(caminho)! : pasta,
            $"{Path.GetFileNameWithoutExtension(caminho)}.antes-da-v{versao}.{agora:yyyyMMdd-HHmmss}.db3");
        File.Copy(caminho, destino, overwrite: true);
        return destino;
    }
}
