using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.daa: the annual adjustment from the year's data (a recorded carnê-leão month) and the owner's corrections.</summary>
public class DaaTests
{
    [AvaloniaFact]
    public void Carne_gravado_entra_nos_tributaveis_e_o_ajuste_da_o_saldo_a_restituir()
    {
        var b = new BaseDoTeste();
        var ana = new PessoaRepository(b.Conn).Inserir(Pessoa.Nova("Ana Souza", "52998224725")).Id;
        var conta = b.Conta("Corrente Ana");
        b.Conn.Execute("UPDATE conta SET pessoa_id=@ana WHERE id=@conta", new { ana, conta });
        var categoria = b.Conn.ExecuteScalar<long>(
            "SELECT id FROM categoria WHERE tratamento='carne_leao' AND nome LIKE 'serviços prestados%'");
        new LancamentoRepository(b.Conn).Inserir(Lancamento.Novo(conta, "2026-11-10", 8000m, categoria, "Consultas"));
        var carne = b.Abrir<CarneViewModel>("tela.carne");
        carne.IrParaMes(2026, 11);
        carne.PessoaEscolhida = 1;
        carne.GravarCommand.Execute(null);
        Assert.Contains("gravada", carne.Resultado);

        var vm = b.Abrir<DaaViewModel>("tela.daa");
        vm.AnoTxt = "2026";
        vm.Carregar();
        Assert.Equal("Ana Souza", vm.DeQuemEscolhido?.Nome);
        Assert.Equal(8000m, vm.Itens.Single(i => i.Campo == AjusteAnualService.RendTrib).Item.Lido);
        Assert.Equal("0,00", vm.DevidoFmt);                // within the annual exemption

        vm.Itens.Single(i => i.Campo == AjusteAnualService.RendTrib).AjusteTxt = "120.000,00";
        vm.Itens.Single(i => i.Campo == AjusteAnualService.Irrf).AjusteTxt = "20.000,00";
        vm.AjustarEApurarCommand.Execute(null);
        Assert.Equal("", vm.Motivo);
        Assert.Equal("17.244,24", vm.DevidoFmt);           // simplified: (120.000 − 17.640) × 27,5% − 10.904,76
        Assert.Equal("2.755,76 a restituir", vm.SaldoDaaFmt);
    }
}
