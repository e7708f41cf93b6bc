using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Views;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>
/// A new migrated base of its own in the program's session (the test assembly's container), an
/// account with entries in the seeded categories, and the route opened through the Navegador as
/// the menu opens it.
/// </summary>
internal sealed class BaseDoTeste
{
    public SqliteConnection Conn { get; }
    public Navegador Nav { get; }
    public long Conta { get; }

    public BaseDoTeste()
    {
        var sp = BRABELIX.App.App.Services;
        var sessao = sp.GetRequiredService<SessaoBanco>();
        var pasta = Path.Combine(AplicacaoDeTeste.Perfil, "grupo-e-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        sessao.Criar(Path.Combine(pasta, "base.db3"));
        new MigrationRunner().Migrate(sessao.Conexao!, sp.GetRequiredService<IReadOnlyList<IMigration>>());
        Conn = sessao.Conexao!;
        Nav = sp.GetRequiredService<Navegador>();
        Conta = new ContaRepository(Conn).Inserir(BRABELIX.Data.Domain.Conta.Nova("Corrente", "corrente")).Id;
    }

    /// <summary>The id of a seeded category, by its name.</summary>
    public long Categoria(string nome)
        => Conn.ExecuteScalar<long>("SELECT id FROM categoria WHERE nome=@nome", new { nome });

    /// <summary>An entry on the account, <paramref name="meses"/> months before this one.</summary>
    public void Lancar(int dia, decimal valor, string categoria, int meses = 0)
    {
        var data = new DateTime(DateTime.Today.Year, DateTime.Today.Month, dia).AddMonths(-meses);
        new LancamentoRepository(Conn).Inserir(Lancamento.Novo(Conta, data.ToString("yyyy-MM-dd"), valor,
            Categoria(categoria), categoria));
    }

    /// <summary>Opens the route and returns its screen.</summary>
    public T Abrir<T>(string rota) where T : ViewModelBase
    {
        var avisos = BRABELIX.App.App.Services.GetRequiredService<CanalAvisos>();
        if (!Nav.Abrir(rota)) throw new InvalidOperationException($"{rota} não abriu: {avisos.Ultimo?.Texto}");
        return Assert.IsType<T>(Nav.TelaAtiva);
    }
}
