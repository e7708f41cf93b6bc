using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.Data.Migration;
using BRABELIX.Tests.App.Views;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>app.sair: the automatic backup's closing step runs, then the base is closed.</summary>
public class SairTests
{
    [AvaloniaFact]
    public void Sair_no_fechamento_da_vez_grava_a_copia_e_fecha_a_base()
    {
        var sp = BRABELIX.App.App.Services;
        var sessao = sp.GetRequiredService<SessaoBanco>();
        var pasta = Directory.CreateDirectory(Path.Combine(AplicacaoDeTeste.Perfil, "grupo-a-" + Guid.NewGuid().ToString("N"))).FullName;
        var casa = Path.Combine(pasta, "casa.db3");
        sessao.Criar(casa);
        new MigrationRunner().Migrate(sessao.Conexao!, sp.GetRequiredService<IReadOnlyList<IMigration>>());
        // The closings before this one were counted: this closing is the one that makes the copy.
        sessao.Conexao!.Execute("UPDATE contador_backup SET fechamentos_desde_ultimo = 4 WHERE id = 1");
        var backups = sp.GetRequiredService<BackupAutomaticoService>().PastaDe(casa);

        Assert.True(sp.GetRequiredService<Navegador>().Abrir("app.sair"));

        Assert.False(sessao.Aberto);
        Assert.Single(Directory.GetFiles(backups, "casa*.db3"));
        sessao.Abrir(casa, null);
        Assert.Equal(0, sessao.Conexao!.ExecuteScalar<int>("SELECT fechamentos_desde_ultimo FROM contador_backup WHERE id = 1"));
    }
}
