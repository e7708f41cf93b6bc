/*
 * Gives each import test its own database in a fresh temp folder, opened without a password,
 * migrated to the latest schema and holding one checking account whose id is exposed as Conta.
 * Disposing closes the connection and then deletes the folder with its file.
 */
using BRABELIX.Data.Domain;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Tests.Import;

/// <summary>Uma base nova numa pasta temporária, migrada pelo MigrationRunner até a última
/// migração, com uma conta corrente.</summary>
internal sealed class BaseTemporaria : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("brabelix-import-").FullName;
    public SqliteConnection Conn { get; }
    public long Conta { get; }

    public BaseTemporaria()
    {
        Conn = new SqlCipherProvider().Open(Path.Combine(_pasta, "base.brabelix"));
        new MigrationRunner().Migrate(Conn, EsquemaBrabelix.Aplicaveis);
        // The type is fully qualified because the Conta property hides it inside this class.
        Conta = new ContaRepository(Conn).Inserir(BRABELIX.Data.Domain.Conta.Nova("Conta corrente", "corrente")).Id;
    }

    public void Dispose()
    {
        SqlCipherProvider.CloseUntimed(Conn);
        Conn.Dispose();
        Directory.Delete(_pasta, true);
    }
}
