using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Tests.Data;

/// <summary>Uma base nova num arquivo temporário, aberta pelo provedor do programa e migrada até a última versão.</summary>
public sealed class BaseTemporaria : IDisposable
{
    public static readonly SqlCipherProvider Provedor = new();
    public string Caminho { get; } = Path.Combine(Path.GetTempPath(), "brabelix-teste-" + Guid.NewGuid().ToString("N") + ".db");
    public SqliteConnection Conn { get; }

    public BaseTemporaria(string? senha = null)
    {
        Conn = Provedor.Open(Caminho, senha);
        new MigrationRunner().Migrate(Conn, EsquemaBrabelix.Aplicaveis);
    }

    public void Dispose()
    {
        SqlCipherProvider.CloseUntimed(Conn);
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(Caminho) + "*"))
            File.Delete(f);
    }
}
