using System.Text.Json;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Migration;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>O resultado de recolocar a base numa cópia de backup.</summary>
public sealed record ResultadoRestauracao(
    bool Restaurado,
    string Motivo,
    int VersaoDoBackup,
    int VersaoDoApp,
    string? CopiaDoAnterior);

/// <summary>Recoloca a base numa cópia de backup.</summary>
public sealed class RestauracaoService
{
    private readonly SqlCipherProvider _provider;
    private readonly MigrationRunner _runner;

    public RestauracaoService(SqlCipherProvider provider, MigrationRunner? runner = null)
    {
        _provider = provider;
        // With no runner supplied, the service builds and owns its own MigrationRunner.
        _runner = runner ?? new MigrationRunner();
    }

    /// <summary>
    /// Recoloca <paramref name="destino"/> na cópia <paramref name="caminhoDoBackup"/>: abre o backup com a
    /// senha só para ler a versão do esquema (senha errada: <see cref="InvalidPasswordException"/>), recusa o
    /// backup de uma versão mais nova que a do programa, guarda a base de antes ao lado dela, copia o backup
    /// sobre o destino e o migra até a última migração do esquema.
    /// </summary>
    public ResultadoRestauracao Restaurar(string caminhoDoBackup, string? senha, string destino, IReadOnlyList<IMigration> esquema)
    {
        var versaoDoApp = esquema.Count == 0 ? 0 : esquema.Max(m => m.Version);
        if (!File.Exists(caminhoDoBackup))
            return new ResultadoRestauracao(false, $"o arquivo «{caminhoDoBackup}» não existe.", 0, versaoDoApp, null);
        if (string.Equals(Path.GetFullPath(caminhoDoBackup), Path.GetFullPath(destino), StringComparison.Ordinal))
            return new ResultadoRestauracao(false, "o backup escolhido é a própria base em uso.", 0, versaoDoApp, null);

        int versaoDoBackup;
        var walAntes = File.Exists(caminhoDoBackup + "-wal");
        var shmAntes = File.Exists(caminhoDoBackup + "-shm");
        try
        {
            using var espiada = _provider.AbrirSomenteLeitura(caminhoDoBackup, senha);
            versaoDoBackup = _runner.CurrentVersion(espiada);
        }
        finally { LimparRastrosDaEspiada(caminhoDoBackup, walAntes, shmAntes); }
        if (versaoDoBackup > versaoDoApp)
            return new ResultadoRestauracao(false,
                $"o backup é de uma versão mais nova do BRABELIX (esquema {versaoDoBackup}; este programa vai até o {versaoDoApp}). Atualize o programa e restaure de novo.",
                versaoDoBackup, versaoDoApp, null);

        SqliteConnection.ClearAllPools();
        string? copiaDoAnterior = null;
        if (File.Exists(destino))
        {
            var pasta = Path.GetDirectoryName(Path.GetFullPath(destino)) ?? ".";
            copiaDoAnterior = Path.Combine(pasta, Path.GetFileNameWithoutExtension(destino)
                + $".antes-da-restauracao-{DateTime.Now:yyyyMMdd-HHmmss}" + Path.GetExtension(destino));
            File.Copy(destino, copiaDoAnterior, overwrite: false);
        }
        foreach (var rastro in new[] { destino + "-wal", destino + "-shm" })
            if (File.Exists(rastro)) File.Delete(rastro);
        File.Copy(caminhoDoBackup, destino, overwrite: true);
        using (var conn = _provider.Open(destino, senha))
            if (versaoDoBackup < versaoDoApp) _runner.Migrate(conn, esquema);
        SqliteConnection.ClearAllPools();
        return new ResultadoRestauracao(true, "", versaoDoBackup, versaoDoApp, copiaDoAnterior);
    }

    /// <summary>Solta as conexões em pool e remove os arquivos <c>-wal</c> e <c>-shm</c> que a
    /// espiada deixou, quando não existiam antes dela.</summary>
    private static void LimparRastrosDaEspiada(string caminho, bool walAntes, bool shmAntes)
    {
        // Catch everything so cleanup never fails the caller, but an exception on the first delete
        // (a handle still open) skips the second one.
        try
        {
            // Soltar o que segura o arquivo (arquivo.db-wal/-shm).
            SqliteConnection.ClearAllPools();

            // O WAL só é removido quando está vazio; o SHM, sempre que não existia antes.
            if (!walAntes && File.Exists(caminho + "-wal") && new FileInfo(caminho + "-wal").Length == 0)
                File.Delete(caminho + "-wal");
            // The SHM file is removed even when it is not empty, because it only holds the
            // shared-memory index.
            if (!shmAntes && File.Exists(caminho + "-shm"))
                File.Delete(caminho + "-shm");
        }
        catch (Exception) { /* melhor esforço */ }
    }
}
