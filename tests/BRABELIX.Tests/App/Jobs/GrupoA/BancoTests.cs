/*
 * Tests of the base screens open each route through the Navegador as the menu does, on bases made
 * in fresh folders of the test profile. Criar goes through banco.novo and, as the first test
 * checks, leaves the new base open. The password test therefore creates another base before each
 * reopen, so the session really switches files. It walks through setting the password, opening
 * with a wrong and a right one, changing it and removing it, checking both the screen messages and
 * whether the file is protected.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Tests.App.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>
/// banco.novo, banco.abrir, banco.recentes and the password routes, each opened through the
/// Navegador as the menu opens it, on bases of its own in the test profile.
/// </summary>
public class BancoTests
{
    private static readonly IServiceProvider Sp = BRABELIX.App.App.Services;
    private static SessaoBanco Sessao => Sp.GetRequiredService<SessaoBanco>();

    /// <summary>
    /// Fails with the route as message when the Navegador refuses it, and checks the active
    /// screen's type before returning it.
    /// </summary>
    private static T Abrir<T>(string rota)
    {
        Assert.True(Sp.GetRequiredService<Navegador>().Abrir(rota), rota);
        return Assert.IsType<T>(Sp.GetRequiredService<Navegador>().TelaAtiva);
    }

    /// <summary>Creates «nome».db3 in a new folder through banco.novo and returns its path.</summary>
    private static string Criar(string nome)
    {
        var pasta = Path.Combine(AplicacaoDeTeste.Perfil, "grupo-a-" + Guid.NewGuid().ToString("N"));
        var vm = Abrir<BaseDeDadosViewModel>("banco.novo");
        vm.Nome = nome;
        vm.Pasta = pasta;
        vm.CriarCommand.Execute(null);
        // The path is built from the inputs, not read back from the screen; callers check that the
        // file exists or is open.
        return Path.Combine(pasta, nome + ".db3");
    }

    private static string AbrirPeloMenu(string caminho, string senha = "")
    {
        var vm = Abrir<BaseDeDadosViewModel>("banco.abrir");
        vm.Caminho = caminho;
        vm.Senha = senha;
        vm.AbrirCommand.Execute(null);
        return vm.Resultado;
    }

    [AvaloniaFact]
    public void Nova_base_nasce_onde_pedida_aberta_e_migrada_ate_a_ultima()
    {
        var caminho = Criar("casa");
        Assert.True(File.Exists(caminho));
        Assert.Equal(caminho, Sessao.CaminhoAtual);
        var ultima = Sp.GetRequiredService<IReadOnlyList<IMigration>>().Max(m => m.Version);
        // The newest registered migration must be the version the new base reports.
        Assert.Equal(ultima, new MigrationRunner().CurrentVersion(Sessao.Conexao!));
    }

    [AvaloniaFact]
    public void Abrir_base_reabre_um_arquivo_e_recentes_lista_as_duas_e_reabre_a_marcada()
    {
        var a = Criar("casa-a");
        var b = Criar("casa-b");
        Assert.Contains("Base aberta", AbrirPeloMenu(a));
        Assert.Equal(a, Sessao.CaminhoAtual);

        var recentes = Abrir<BaseDeDadosViewModel>("banco.recentes");
        // The list comes up with the last opened base, a, already selected.
        Assert.Equal(a, recentes.RecenteSelecionado?.Caminho);
        Assert.Contains(recentes.Recentes, r => r.Caminho == b);
        recentes.RecenteSelecionado = recentes.Recentes.Single(r => r.Caminho == b);
        recentes.AbrirRecenteCommand.Execute(null);
        Assert.Equal(b, Sessao.CaminhoAtual);
    }

    [AvaloniaFact]
    public void Senha_definida_trocada_e_removida_e_a_errada_recusada_com_a_sua_mensagem()
    {
        var casa = Criar("cofre");
        var definir = Abrir<DefinirSenhaViewModel>("banco.senha.definir");
        // The chained assignment makes password and retype equal; the acknowledgement box must
        // also be ticked.
        definir.Senha = definir.Redigitacao = "Cofre-1";
        definir.CienciaMarcada = true;
        definir.DefinirCommand.Execute(null);
        Assert.StartsWith("Senha definida", definir.Resultado);
        Assert.True(SqlCipherProvider.EstaProtegido(casa));

        Criar("outra");
        Assert.Contains("A senha não confere", AbrirPeloMenu(casa, "errada"));
        // A wrong password leaves the other base open.
        Assert.NotEqual(casa, Sessao.CaminhoAtual);
        AbrirPeloMenu(casa, "Cofre-1");
        Assert.Equal(casa, Sessao.CaminhoAtual);

        var trocar = Abrir<TrocarSenhaViewModel>("banco.senha.trocar");
        trocar.SenhaAtual = "errada";
        trocar.NovaSenha = trocar.Redigitacao = "Cofre-2";
        trocar.CienciaMarcada = true;
        trocar.TrocarCommand.Execute(null);
        Assert.Equal("Senha atual incorreta.", trocar.Resultado);
        trocar.SenhaAtual = "Cofre-1";
        // Same fields, only the current password corrected.
        trocar.TrocarCommand.Execute(null);
        Assert.StartsWith("Senha trocada", trocar.Resultado);

        Criar("mais-outra");
        // After the change the old password is refused.
        Assert.Contains("A senha não confere", AbrirPeloMenu(casa, "Cofre-1"));
        AbrirPeloMenu(casa, "Cofre-2");
        Assert.Equal(casa, Sessao.CaminhoAtual);

        var remover = Abrir<RemoverSenhaViewModel>("banco.senha.remover");
        remover.SenhaAtual = "errada";
        remover.CienciaMarcada = true;
        remover.RemoverCommand.Execute(null);
        Assert.Equal("Senha atual incorreta.", remover.Resultado);
        remover.SenhaAtual = "Cofre-2";
        remover.RemoverCommand.Execute(null);
        Assert.StartsWith("Senha removida", remover.Resultado);
        // With the password removed, the file at that path is no longer reported as protected.
        Assert.False(SqlCipherProvider.EstaProtegido(casa));
    }
}
