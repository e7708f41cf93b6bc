/*
 * A headless test registers a regressive PGBL plan on the pension screen and adds a 30.000,00
 * redemption in December 2026. It checks that the redemption is taxed at 10%, which gives
 * 3.000,00.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.previdencia: a PGBL redemption under the regressive table.</summary>
public class PrevidenciaTests
{
    [AvaloniaFact]
    public void Resgate_de_pgbl_regressivo_com_10_anos_paga_10pct()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<PrevidenciaViewModel>("tela.previdencia");
        vm.NovaInstituicao = "Brasilprev"; vm.NovoNome = "PGBL Ana"; vm.NovoRegime = "regressivo";
        vm.NovaData = "01/06/2016";
        vm.CadastrarPlanoCommand.Execute(null);
        // The first attempt has no balance and is refused with a prompt asking for it; the second,
        // with NovoSaldo set, registers the plan.
        Assert.StartsWith("Informe o saldo do plano", vm.Voz);

        vm.NovoSaldo = "100.000,00";
        vm.CadastrarPlanoCommand.Execute(null);
        Assert.Contains("cadastrado com 100.000,00", vm.Voz);
        var plano = b.Conn.ExecuteScalar<long>("SELECT id FROM aplicacao_financeira WHERE nome='PGBL Ana'");
        // The redemption is inserted as an event on the plan's aplicacao_financeira row, found by
        // name; from June 2016 to December 2026 the plan is over ten years old.
        new EventoAplicacaoRepository(b.Conn).Inserir(EventoAplicacao.Novo(plano, "resgate", "2026-12-01", 30000m));

        // Setting Ano fills Resgates with that year's redemptions.
        vm.Ano = 2026;
        var r = Assert.Single(vm.Resgates);
        Assert.Equal(("30.000,00", "10,00%", "3.000,00"), (r.BaseFmt, r.AliquotaFmt, r.ImpostoFmt));
    }
}
