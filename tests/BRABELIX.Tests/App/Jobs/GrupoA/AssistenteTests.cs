/*
 * One headless test walks the setup assistant on a fresh base. Step 1 is answered by an option,
 * and steps 2 and 3 by filling in the screen each step embeds. The remaining steps are skipped and
 * the summary is read at step 9. Each check of PodeContinuar shows that a step stays closed until
 * its screen has saved something.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>tela.assistente: the nine steps walked on a new base, as a new user answers them.</summary>
public class AssistenteTests
{
    /// <summary>
    /// Single throws when the label is missing or repeated, so a renamed option fails the test
    /// here.
    /// </summary>
    private static void Escolher(AssistenteViewModel vm, string rotulo)
        => vm.Opcoes.Single(o => o.Rotulo == rotulo).Comando.Execute(null);

    [AvaloniaFact]
    public void Assistente_anda_os_passos_e_so_segue_quando_o_passo_cumpriu()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<AssistenteViewModel>("tela.assistente");

        Assert.Equal(1, vm.Passo);
        Assert.False(vm.PodeContinuar);
        Escolher(vm, "Não tenho a declaração");

        Assert.Equal(2, vm.Passo);
        Assert.Equal("Cadastre pelo menos você, o titular, para continuar.", vm.MotivoParaContinuar);
        var pessoas = Assert.IsType<PessoasViewModel>(vm.TelaDoPasso);
        pessoas.Nome = "Carla Dias";
        pessoas.CriarCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();      // o assistente relê a base depois da gravação
        Assert.True(vm.PodeContinuar);
        vm.ContinuarCommand.Execute(null);

        Assert.Equal(3, vm.Passo);
        Assert.False(vm.PodeContinuar);
        Escolher(vm, "Criar uma conta à mão");
        var contas = Assert.IsType<ContasViewModel>(vm.TelaDoPasso);
        var carla = pessoas.Pessoas.Single().P.Pessoa.Id;
        // The person created in step 2 is put in the shared SelecaoDePessoa before the account is
        // made from the form.
        BRABELIX.App.App.Services.GetRequiredService<SelecaoDePessoa>().Definir(carla, "Carla Dias");
        contas.NovoNome = "Conta Nubank";
        contas.CriarDoFormulario();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(vm.PodeContinuar);
        vm.ContinuarCommand.Execute(null);

        // Extratos, Categorias, Recorrentes, Investimentos e Open Finance: seguir sem nada.
        for (var i = 0; i < 6 && !vm.EhPronto; i++) vm.ContinuarCommand.Execute(null);
        // The loop above presses Continue at most six times and stops at EhPronto, so reaching 9
        // means every skipped step let Continue through with nothing filled in.
        Assert.Equal(9, vm.Passo);
        Assert.Contains("1 pessoa, 1 conta, 0 lançamentos", vm.Resumo);
    }
}
