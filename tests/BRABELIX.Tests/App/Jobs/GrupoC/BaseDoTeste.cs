using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Migration;
using BRABELIX.Tests.App.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>
/// A new migrated base of its own in the program's session (the test assembly's container), and
/// the route opened through the Navegador as the menu opens it — with the cloud address, when
/// given, pointing at the stand-in.
/// </summary>
internal sealed class BaseDoTeste
{
    public SqliteConnection Conn { get; }
    public Navegador Nav { get; }

    public BaseDoTeste()
    {
        var sp = BRABELIX.App.App.Services;
        var sessao = sp.GetRequiredService<SessaoBanco>();
        var pasta = Path.Combine(AplicacaoDeTeste.Perfil, "grupo-c-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        sessao.Criar(Path.Combine(pasta, "base.db3"));
        new MigrationRunner().Migrate(sessao.Conexao!, sp.GetRequiredService<IReadOnlyList<IMigration>>());
        Conn = sessao.Conexao!;
        Nav = sp.GetRequiredService<Navegador>();
    }

    public long Conta(string nome, string tipo = "corretora")
        => new BRABELIX.Data.Repositories.ContaRepository(Conn).Inserir(BRABELIX.Data.Domain.Conta.Nova(nome, tipo)).Id;

    /// <summary>Opens the route (about the item given) and returns its screen.</summary>
    public T Abrir<T>(string rota, ItemSelecionado? sobre = null, string? nuvem = null) where T : ViewModelBase
    {
        var antes = Environment.GetEnvironmentVariable("BRABELIX_NUVEM_URL");
        if (nuvem is not null) Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", nuvem);
        try
        {
            var aberta = sobre is null ? Nav.Abrir(rota) : Nav.Abrir(rota, sobre);
            var avisos = BRABELIX.App.App.Services.GetRequiredService<CanalAvisos>();
            if (!aberta) throw new InvalidOperationException($"{rota} não abriu: {avisos.Ultimo?.Texto}");
            return Assert.IsType<T>(Nav.TelaAtiva);
        }
        finally
        {
            if (nuvem is not null) Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", antes);
        }
    }
}
