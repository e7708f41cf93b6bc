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
