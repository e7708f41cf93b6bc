/*
 * The first test works on a new base, switching the guide between its short and full category
 * lists and then opening a step. The second uses the view model and preferences from the container
 * without a new base, so its finally block restores the reminder days and Aberto.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>tela.primeiros-passos: the guide opens each step's screen and counts it as opened.</summary>
public class PrimeirosPassosTests
{
    [AvaloniaFact]
    public void Primeiros_passos_abrem_o_passo_e_a_lista_curta_esconde_sem_apagar()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<PrimeirosPassosViewModel>("tela.primeiros-passos");

        // Switching to the short list reports "Pronto:" and sets EmListaCurta. Switching back sets
        // EmListaCompleta.
        vm.ListaCurtaCommand.Execute(null);
        Assert.StartsWith("Pronto:", vm.ResultadoCategorias);
        Assert.True(vm.EmListaCurta);
        vm.ListaCompletaCommand.Execute(null);
        Assert.True(vm.EmListaCompleta);

        var pessoas = vm.Passos.Single(p => p.Rota == "tela.pessoas");
        // Opening a step moves the shared Navegador to that step's route and marks the step
        // Visitado.
        vm.AbrirPassoCommand.Execute(pessoas);
        Assert.IsType<PessoasViewModel>(b.Nav.TelaAtiva);
        Assert.True(pessoas.Visitado);
    }

    [AvaloniaFact]
    public void Agora_nao_vale_para_a_sessao_mesmo_com_outra_preferencia_gravada()
    {
        var vm = BRABELIX.App.App.Services.GetRequiredService<PrimeirosPassosViewModel>();
        var prefs = BRABELIX.App.App.Services.GetRequiredService<PreferenciasService>();
        try
        {
            vm.Aberto = true;
            vm.DispensarCommand.Execute(null);
            // Saving an unrelated preference after dismissing must not reopen the guide: the
            // dismissal holds for the rest of the session.
            prefs.Mutar(p => p.BackupLembreteDias += 1);
            Assert.False(vm.Aberto);
        }
        finally { prefs.Mutar(p => p.BackupLembreteDias -= 1); vm.Aberto = true; }
    }
}
