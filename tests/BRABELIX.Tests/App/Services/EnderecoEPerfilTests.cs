using BRABELIX.App.Services;
using Xunit;

namespace BRABELIX.Tests.App.Services;

/// <summary>O estado do perfil é do processo: os testes que o mudam não rodam ao lado de outros.</summary>
[CollectionDefinition(Nome, DisableParallelization = true)]
public sealed class PerfilDoProcessoColecao { public const string Nome = "PerfilDoProcesso"; }

/// <summary>De onde vem o endereço da nuvem e o que as opções de linha de comando do perfil aceitam.</summary>
[Collection(PerfilDoProcessoColecao.Nome)]
public class EnderecoEPerfilTests
{
    [Fact]
    public void Variavel_segura_vence_o_embutido_e_avisa()
    {
        var o = EnderecoDaNuvem.Resolver("http://127.0.0.1:5087", CanalDeAtualizacao.Estavel);
        Assert.Equal("http://127.0.0.1:5087", o.Url);
        Assert.NotNull(o.Aviso);
    }

    [Theory]
    [InlineData("http://nuvem.exemplo.com")]   // sem cifra fora da máquina
    [InlineData("isto não é um endereço")]
    public void Variavel_insegura_e_ignorada_com_aviso(string variavel)
    {
        var o = EnderecoDaNuvem.Resolver(variavel, CanalDeAtualizacao.Estavel);
        Assert.Equal(EnderecoDaNuvem.Embutido, o.Url);
        Assert.NotNull(o.Aviso);
    }

    [Fact]
    public void Sem_variavel_vale_o_embutido_do_canal_sem_aviso()
    {
        Assert.Equal(new OrigemDoEndereco(EnderecoDaNuvem.DoTeste, "servidor de teste, embutido no BRABELIX de teste", null),
            EnderecoDaNuvem.Resolver(" ", CanalDeAtualizacao.Teste));
        Assert.Null(EnderecoDaNuvem.Resolver(" ", CanalDeAtualizacao.Estavel).Aviso);
    }

    [Fact]
    public void Perfil_exige_caminho_absoluto_e_o_relogio_so_vale_com_ele()
    {
        PerfilDoProcesso.Esquecer();
        try
        {
            Assert.Contains("ABSOLUTO", PerfilDoProcesso.Resolver(["--perfil=relativo"]));
            Assert.False(PerfilDoProcesso.EhAlternativo);
            Assert.NotNull(PerfilDoProcesso.ResolverRelogio(["--agora=2026-01-01"]));
            Assert.Null(PerfilDoProcesso.RelogioForcado);

            var pasta = Path.Combine(Path.GetTempPath(), "brabelix-perfil-" + Guid.NewGuid().ToString("N"));
            Assert.Null(PerfilDoProcesso.Resolver(["--perfil=" + pasta]));
            Assert.True(Directory.Exists(pasta));
            Assert.Equal(Path.GetFullPath(pasta), PerfilDoProcesso.Pasta());
            Assert.Null(PerfilDoProcesso.ResolverRelogio(["--agora=2026-01-01T12:00-03:00"]));
            Assert.Equal(new DateTimeOffset(2026, 1, 1, 15, 0, 0, TimeSpan.Zero), PerfilDoProcesso.Relogio().Agora);
            Directory.Delete(pasta, true);
        }
        finally
        {
            // Back to the test assembly's own profile, so no later test writes into ApplicationData.
            PerfilDoProcesso.Esquecer();
            PerfilDoProcesso.Resolver(["--perfil=" + BRABELIX.Tests.App.Views.AplicacaoDeTeste.Perfil]);
        }
    }
}
