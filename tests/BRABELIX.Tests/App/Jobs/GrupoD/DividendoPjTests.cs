/*
 * A headless test registers a company on the dividend screen and records two monthly
 * distributions. It checks that the 80.000,00 November distribution retains, with 8.000,00 of
 * IRRF, and that the 30.000,00 October one does not.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.dividendo-pj: a company's monthly distribution above the Lei 15.270 threshold retains 10%; below it, not.</summary>
public class DividendoPjTests
{
    [AvaloniaFact]
    public void Distribuicao_de_80_mil_no_mes_retem_10pct_e_a_de_30_mil_nao()
    {
        var b = new BaseDoTeste();
        b.Conn.Execute("INSERT INTO pessoa(nome,cpf,criado_em) VALUES('Ana','52998224725','2025-01-01T00:00:00')");
        var vm = b.Abrir<DividendoPjViewModel>("tela.dividendo-pj");
        vm.NovaEmpresa = "Clinica Souza Ltda";
        vm.CadastrarPjCommand.Execute(null);
        Assert.NotNull(vm.PjEscolhida);

        // Running the command before any month or year is filled in is refused as an invalid
        // competência.
        vm.RegistrarDistribuicaoCommand.Execute(null);
        Assert.StartsWith("Competência inválida", vm.ResultadoRegistro);

        // Sets month, year, value and IRRF together, then records them; October shows that an
        // empty IRRF string is accepted.
        void Distribuir(string mes, string valor, string irrf)
        {
            vm.DistMes = mes; vm.DistAno = "2026"; vm.DistValor = valor; vm.DistIrrf = irrf;
            vm.RegistrarDistribuicaoCommand.Execute(null);
        }
        Distribuir("11", "80.000,00", "8.000,00");
        Distribuir("10", "30.000,00", "");
        Assert.Equal(2, vm.Distribuicoes.Count);

        // ApurarMes computes one month from the recorded distributions, and RetemNoMes and
        // IrrfTotalFmt reflect the last month computed.
        vm.ApurarMes(2026, 11);
        Assert.True(vm.RetemNoMes);
        Assert.Equal("8.000,00", vm.IrrfTotalFmt);
        vm.ApurarMes(2026, 10);
        Assert.False(vm.RetemNoMes);
    }
}
