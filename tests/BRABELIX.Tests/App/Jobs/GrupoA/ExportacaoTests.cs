/*
 * Builds its own migrated base in the session rather than using BaseDoTeste, inserting one account
 * and one entry by SQL. It then opens the export route through the Navegador and exports twice.
 * With an empty folder a message asks for one. With a folder that does not exist yet, the files
 * are written into it, so the export creates the folder. Only the entries CSV is read back, and
 * its line is compared as text.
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

/// <summary>dados.exportar: the CSV files (and an OFX per account) written where asked.</summary>
public class ExportacaoTests
{
    [AvaloniaFact]
    public void Exportar_grava_os_lancamentos_em_csv_e_sem_pasta_pede_a_pasta()
    {
        var sp = BRABELIX.App.App.Services;
        var sessao = sp.GetRequiredService<SessaoBanco>();
        var pasta = Directory.CreateDirectory(Path.Combine(AplicacaoDeTeste.Perfil, "grupo-a-" + Guid.NewGuid().ToString("N"))).FullName;
        sessao.Criar(Path.Combine(pasta, "casa.db3"));
        new MigrationRunner().Migrate(sessao.Conexao!, sp.GetRequiredService<IReadOnlyList<IMigration>>());
        // The value is stored as text with an invariant point, '-320.50'. The CSV line must show
        // it as -320,50, fields split by semicolons and an empty field between account and
        // description.
        sessao.Conexao!.Execute("INSERT INTO conta(nome, tipo, criado_em) VALUES('Corrente', 'corrente', '2026-12-01T10:00:00')");
        sessao.Conexao!.Execute("INSERT INTO lancamento(conta_id, data, valor, descricao, criado_em) "
                                + "VALUES (1, '2026-12-02', '-320.50', 'Mercado', '2026-12-01T10:00:00')");

        var nav = sp.GetRequiredService<Navegador>();
        Assert.True(nav.Abrir("dados.exportar"));
        var vm = Assert.IsType<ExportacaoViewModel>(nav.TelaAtiva);
        // Pasta is set empty explicitly to reach the refusal case, whatever folder the screen
        // opened with.
        vm.Pasta = "";
        vm.ExportarCommand.Execute(null);
        Assert.Equal("Escolha a pasta onde os arquivos vão ficar.", vm.Resultado);

        vm.Pasta = Path.Combine(pasta, "saida");
        vm.ExportarCommand.Execute(null);
        // With one account the export reports three files. The CSV search below finds exactly one
        // entries file, and Single fails if there are more.
        Assert.StartsWith("3 arquivos gravados", vm.Resultado);
        var csv = Directory.GetFiles(vm.Pasta, "brabelix-lancamentos-*.csv").Single();
        Assert.Contains("2026-12-02;Corrente;;Mercado;-320,50", File.ReadAllText(csv));
    }
}
