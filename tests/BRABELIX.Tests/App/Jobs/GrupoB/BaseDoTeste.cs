/*
 * Each instance creates a folder with a unique name under the test profile. It creates a base file
 * there through the container's SessaoBanco, runs all registered migrations on it, and keeps the
 * session's connection and the Navegador. Routes are opened through that Navegador as the menu
 * opens them, and the result is checked to be the expected view model. Small helpers insert
 * accounts, write input files into the folder, and sum an account's stored values.
 */
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>
/// A new migrated base of its own in the program's session (the test assembly's container), and
/// the route opened through the Navegador as the menu opens it.
/// </summary>
internal sealed class BaseDoTeste
{
    /// <summary>
    /// The session's connection as it was right after this base was created and migrated.
    /// </summary>
    public SqliteConnection Conn { get; }
    public Navegador Nav { get; }
    public string Pasta { get; }

    public BaseDoTeste()
    {
        var sp = BRABELIX.App.App.Services;
        var sessao = sp.GetRequiredService<SessaoBanco>();
        // A GUID in "N" format gives each instance its own folder, so files and bases from
        // different tests never collide.
        Pasta = Path.Combine(AplicacaoDeTeste.Perfil, "grupo-b-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Pasta);
        sessao.Criar(Path.Combine(Pasta, "base.db3"));
        // Migrations run before Conn is kept, so every test starts on the full schema.
        new MigrationRunner().Migrate(sessao.Conexao!, sp.GetRequiredService<IReadOnlyList<IMigration>>());
        Conn = sessao.Conexao!;
        Nav = sp.GetRequiredService<Navegador>();
    }

    public long Conta(string nome, string tipo = "corrente", string? numero = null)
        => new ContaRepository(Conn).Inserir(BRABELIX.Data.Domain.Conta.Nova(nome, tipo) with { Numero = numero }).Id;

    /// <summary>Opens the route (about the item given; with the cloud address, when given, pointing at
    /// the stand-in) and returns its screen.</summary>
    public T Abrir<T>(string rota, ItemSelecionado? sobre = null, string? nuvem = null) where T : ViewModelBase
    {
        // The previous value of BRABELIX_NUVEM_URL is set and restored only when a cloud address
        // is given. A null nuvem leaves the variable untouched.
        var antes = Environment.GetEnvironmentVariable("BRABELIX_NUVEM_URL");
        if (nuvem is not null) Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", nuvem);
        try
        {
            // Nav.Abrir reports false when the route does not open. The exception then carries the
            // last notice from CanalAvisos to explain why.
            var aberta = sobre is null ? Nav.Abrir(rota) : Nav.Abrir(rota, sobre);
            var avisos = BRABELIX.App.App.Services.GetRequiredService<CanalAvisos>();
            if (!aberta) throw new InvalidOperationException($"{rota} não abriu: {avisos.Ultimo?.Texto}");
            // IsType fails unless the active screen is exactly T.
            return Assert.IsType<T>(Nav.TelaAtiva);
        }
        finally
        {
            if (nuvem is not null) Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", antes);
        }
    }

    /// <summary>
    /// Writes into this test's folder and returns the full path. A file of the same name is
    /// overwritten.
    /// </summary>
    public string Arquivo(string nome, string texto)
    {
        var p = Path.Combine(Pasta, nome);
        File.WriteAllText(p, texto);
        return p;
    }

    public string Arquivo(string nome, byte[] bytes)
    {
        var p = Path.Combine(Pasta, nome);
        File.WriteAllBytes(p, bytes);
        return p;
    }

    /// <summary>
    /// Sums the account's stored values, which are read as strings and parsed with the invariant
    /// culture, so '-320.50' counts as -320.50. An account with no entries gives 0.
    /// </summary>
    public decimal Saldo(long conta)
        => Dapper.SqlMapper.Query<string>(Conn, "SELECT valor FROM lancamento WHERE conta_id=@conta", new { conta })
            .Sum(v => decimal.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
}
