/*
 * Sets up a person with 8.000,00 of service income in one month and checks the carnê-leão figures,
 * input handling and DARF preparation on the screen. AnaComServicoEmNovembro inserts the person,
 * ties a new account to her and posts the income under a carnê-leão category found by name.
 * GravarNovembro records that month from the screen. Both are internal static and take the test
 * base, so other tests in the assembly can call them.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.carne: a month's income from people gives the carnê-leão tax by the monthly table.</summary>
public class CarneTests
{
    /// <summary>Ana, her account, and 8.000,00 of services to people received on 10/11/2026.</summary>
    internal static long AnaComServicoEmNovembro(BaseDoTeste b)
    {
        var ana = new PessoaRepository(b.Conn).Inserir(Pessoa.Nova("Ana Souza", "52998224725")).Id;
        var conta = b.Conta("Corrente Ana");
        // Links the new account to the person through conta.pessoa_id before any income is posted
        // on it.
        b.Conn.Execute("UPDATE conta SET pessoa_id=@ana WHERE id=@conta", new { ana, conta });
        var categoria = b.Conn.ExecuteScalar<long>(
            "SELECT id FROM categoria WHERE tratamento='carne_leao' AND nome LIKE 'serviços prestados%'");
        new LancamentoRepository(b.Conn).Inserir(Lancamento.Novo(conta, "2026-11-10", 8000m, categoria, "Consultas"));
        return ana;
    }

    /// <summary>The month's apuração recorded from the screen, as the user does.</summary>
    internal static void GravarNovembro(BaseDoTeste b)
    {
        var carne = b.Abrir<CarneViewModel>("tela.carne");
        carne.IrParaMes(2026, 11);
        // Assumes that the person inserted by the setup has id 1.
        carne.PessoaEscolhida = 1;
        carne.GravarCommand.Execute(null);
        Assert.Contains("gravada", carne.Resultado);
    }

    [AvaloniaFact]
    public void Servico_a_pessoa_fisica_de_8_mil_da_o_imposto_do_mes_e_o_darf_0190()
    {
        var b = new BaseDoTeste();
        AnaComServicoEmNovembro(b);

        var vm = b.Abrir<CarneViewModel>("tela.carne");
        vm.IrParaMes(2026, 11);
        vm.PessoaEscolhida = 1;
        Assert.Equal("8.000,00", vm.RendaBrutaFmt);
        Assert.Equal("7.392,80", vm.BaseFmt);          // 8.000,00 − 607,20 of simplified discount
        // 7.392,80 × 27,5% = 2.033,02, less 908,73, gives 1.124,29.
        Assert.Equal("1.124,29", vm.ImpostoFmt);       // 27,5% − 908,73
        Assert.Equal("DARF a recolher, vence em 31/12/2026.", vm.SituacaoTxt);

        vm.InssTxt = "abc";
        vm.ApurarCommand.Execute(null);
        // An unparseable INSS value is refused with a message that names that field.
        Assert.StartsWith("INSS:", vm.Motivo);

        vm.InssTxt = "";
        // An empty INSS is accepted, and the DARF keeps the tax computed above.
        vm.PrepararDarfCommand.Execute(null);
        Assert.StartsWith("DARF 0190 de novembro de 2026 preparado: 1.124,29", vm.Resultado);
    }
}
