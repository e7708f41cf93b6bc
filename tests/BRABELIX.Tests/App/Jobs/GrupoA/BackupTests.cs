/*
 * Backup and restore are run through the Navegador's routes. Each test uses a fresh migrated base
 * filled by raw SQL with one account and two entries. The backup's path is read back from the last
 * notice on CanalAvisos. Restore must refuse a file that is not a base without asking for
 * confirmation. It must then ask before putting a good copy back in place of the open base.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Migration;
using BRABELIX.Tests.App.Views;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>banco.backup and banco.restaurar through the menu's routes, on a base of their own.</summary>
public class BackupTests
{
    private static readonly IServiceProvider Sp = BRABELIX.App.App.Services;
    private static SessaoBanco Sessao => Sp.GetRequiredService<SessaoBanco>();
    private static Navegador Nav => Sp.GetRequiredService<Navegador>();

    /// <summary>A new migrated base with one account and two entries.</summary>
    private static string BaseComDoisLancamentos()
    {
        // A new folder per call under the test profile keeps bases from different tests apart.
        var pasta = Directory.CreateDirectory(Path.Combine(AplicacaoDeTeste.Perfil, "grupo-a-" + Guid.NewGuid().ToString("N")));
        var caminho = Path.Combine(pasta.FullName, "casa.db3");
        Sessao.Criar(caminho);
        new MigrationRunner().Migrate(Sessao.Conexao!, Sp.GetRequiredService<IReadOnlyList<IMigration>>());
        var c = Sessao.Conexao!;
        c.Execute("INSERT INTO pessoa(nome, criado_em) VALUES('Ana', '2026-12-01T10:00:00')");
        // The literal ids 1 rely on these being the first rows of a new base.
        c.Execute("INSERT INTO conta(nome, tipo, criado_em, pessoa_id) VALUES('Corrente', 'corrente', '2026-12-01T10:00:00', 1)");
        c.Execute("INSERT INTO lancamento(conta_id, data, valor, descricao, criado_em) VALUES "
                  + "(1, '2026-12-01', '5000.00', 'Salário', '2026-12-01T10:00:00'), "
                  + "(1, '2026-12-02', '-320.50', 'Mercado', '2026-12-01T10:00:00')");
        return caminho;
    }

    private static string[] Descricoes() =>
        Sessao.Conexao!.Query<string>("SELECT descricao FROM lancamento ORDER BY id").ToArray();

    /// <summary>Runs banco.backup and returns the path the status strip names.</summary>
    private static string FazerBackup()
    {
        Assert.True(Nav.Abrir("banco.backup"));
        var texto = Sp.GetRequiredService<CanalAvisos>().Ultimo!.Texto;
        Assert.StartsWith("Backup gravado em «", texto);
        // The path is the text between the opening « and the last »; e.g. the text Backup gravado
        // em «/p/x.db3» yields /p/x.db3.
        return texto["Backup gravado em «".Length..texto.LastIndexOf('»')];
    }

    [AvaloniaFact]
    public void Backup_agora_grava_uma_copia_que_abre_com_os_mesmos_lancamentos()
    {
        var casa = BaseComDoisLancamentos();
        var copia = FazerBackup();
        Assert.True(File.Exists(copia));
        Assert.NotEqual(casa, copia);

        Sessao.Abrir(copia, null);
        Assert.Equal(new[] { "Salário", "Mercado" }, Descricoes());
    }

    [AvaloniaFact]
    public void Restaurar_traz_de_volta_o_lancamento_apagado_depois_do_backup_e_recusa_o_que_nao_e_base()
    {
        var casa = BaseComDoisLancamentos();
        var copia = FazerBackup();
        // The entry is deleted after the backup, so only a real restore can bring it back.
        Sessao.Conexao!.Execute("DELETE FROM lancamento WHERE descricao = 'Mercado'");

        Assert.True(Nav.Abrir("banco.restaurar"));
        var vm = Assert.IsType<RestauracaoViewModel>(Nav.TelaAtiva);
        var lixo = Path.Combine(Path.GetDirectoryName(casa)!, "lixo.db3");
        File.WriteAllBytes(lixo, Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
        vm.CaminhoDoBackup = lixo;
        vm.RestaurarCommand.Execute(null);
        Assert.StartsWith("O backup NÃO foi restaurado: Este arquivo não é uma base", vm.ResultadoDaRestauracao);
        // The bad file is refused outright: no confirmation step is opened.
        Assert.False(vm.Confirmando);

        vm.CaminhoDoBackup = copia;
        vm.RestaurarCommand.Execute(null);
        Assert.True(vm.Confirmando);
        // Only this confirmation replaces the base; afterwards the original path is open again and
        // both entries are back.
        vm.ConfirmarRestauracaoCommand.Execute(null);
        Assert.StartsWith("Backup restaurado", vm.ResultadoDaRestauracao);
        Assert.Equal(casa, Sessao.CaminhoAtual);
        Assert.Equal(new[] { "Salário", "Mercado" }, Descricoes());
    }
}
