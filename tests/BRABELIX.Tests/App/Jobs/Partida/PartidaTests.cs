using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.App.Views;
using BRABELIX.Data.Migration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.Partida;

/// <summary>A partida do programa: perfil novo, base nova migrada, a janela principal no Início.</summary>
public class PartidaTests
{
    /// <summary>
    /// Um perfil novo, com o contêiner montado como o App o monta: a partida vai à tela da base; «Criar a
    /// base» cria e migra até a última versão; a janela principal mostra uma tela de cada vez — o Início,
    /// depois a rota escolhida no menu.
    /// </summary>
    [AvaloniaFact]
    public void Perfil_novo_cria_a_base_migrada_e_a_janela_abre_o_Inicio_e_a_rota_do_menu()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "brabelix-partida-" + Guid.NewGuid().ToString("N"));
        var sp = ComposicaoDeServicos.Registrar(new ServiceCollection(),
            new OpcoesDeComposicao(pasta, null, null, null, null, null, true)).BuildServiceProvider();
        var vm = sp.GetRequiredService<MainWindowViewModel>();
        var janela = new MainWindow { DataContext = vm };

        var veredito = PartidaDoApp.Executar(sp);
        janela.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(BRABELIX.App.Services.Partida.PrimeiraVez, veredito.Que);
        var telaDaBase = Assert.IsType<BaseDeDadosViewModel>(vm.TelaAtiva);
        Assert.Contains(janela.GetVisualDescendants(), v => v is BaseDeDadosView);
        var boasVindas = janela.FindControl<CentroDeAtendimento>("Centro")!;
        Assert.True(boasVindas.IsVisible);

        telaDaBase.Pasta = pasta;
        telaDaBase.Nome = "casa";
        telaDaBase.CriarCommand.Execute(null);
        var sessao = sp.GetRequiredService<SessaoBanco>();
        Assert.Equal(Path.Combine(pasta, "casa.db3"), sessao.CaminhoAtual);
        Assert.Equal(sp.GetRequiredService<IReadOnlyList<IMigration>>().Max(m => m.Version),
            new MigrationRunner().CurrentVersion(sessao.Conexao!));
        // Uma base sem pessoa nem conta começa pelo assistente; «Sair e continuar depois» leva ao Início.
        var assistente = Assert.IsType<AssistenteViewModel>(vm.TelaAtiva);
        assistente.SairCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<CockpitViewModel>(vm.TelaAtiva);
        Assert.Contains(janela.GetVisualDescendants(), v => v is CockpitView);
        Assert.False(boasVindas.IsVisible);

        var contas = vm.Menu.SelectMany(g => g.Itens).Single(i => i.Chave == "tela.contas");
        contas.Comando!.Execute(contas.Chave);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<ContasViewModel>(vm.TelaAtiva);
        Assert.Contains(janela.GetVisualDescendants(), v => v is ContasView);
        janela.Close();
        sessao.Fechar();
    }

    /// <summary>Com outra cópia segurando a trava do mesmo perfil, esta não a toma e recebe o aviso.</summary>
    [Fact]
    public void A_trava_de_instancia_recusa_um_segundo_dono_do_mesmo_perfil()
    {
        var perfil = Path.Combine(Path.GetTempPath(), "brabelix-trava-" + Guid.NewGuid().ToString("N"));
        using var outraCopia = new Mutex(true, TravaDeInstancia.NomeDe(perfil), out var criou);
        Assert.True(criou);

        var (tomou, detalhe) = TravaDeInstancia.Adquirir(perfil);

        Assert.False(tomou);
        Assert.Equal(TravaDeInstancia.Voz, detalhe);
        Assert.True(TravaDeInstancia.EstaTomada(perfil));
    }

    /// <summary>Uma falha vai ao falhas.log da pasta do registro, com a origem, o tipo e a mensagem.</summary>
    [Fact]
    public void O_registro_de_falhas_grava_a_falha_no_falhas_log()
    {
        var antes = RegistroDeFalhas.Pasta;
        var pasta = Path.Combine(Path.GetTempPath(), "brabelix-falhas-" + Guid.NewGuid().ToString("N"));
        try
        {
            RegistroDeFalhas.Pasta = pasta;
            Exception falha;
            try { throw new InvalidOperationException("a tela não montou"); }
            catch (Exception e) { falha = e; }

            var caminho = RegistroDeFalhas.Gravar(falha, "interface");

            Assert.Equal(Path.Combine(pasta, "falhas.log"), caminho);
            var texto = File.ReadAllText(caminho!);
            Assert.Contains("[interface] System.InvalidOperationException: a tela não montou", texto);
            Assert.Contains(nameof(O_registro_de_falhas_grava_a_falha_no_falhas_log), texto);
        }
        finally { RegistroDeFalhas.Pasta = antes; }
    }
}
