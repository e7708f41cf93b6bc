/*
 * Two headless UI tests drive the annual-adjustment screen over a fresh test base. The first seeds
 * a recorded November carnê-leão with the GrupoB helpers, loads 2026, then overrides two items and
 * recomputes. The second inserts three salary entries that cancel out and checks that loading
 * neither fails nor reads a nonzero total. Each test opens the screen by its route, sets AnoTxt
 * before calling Carregar, and reads items by their field constant.
 */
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
        CarneTests.AnaComServicoEmNovembro(b);
        CarneTests.GravarNovembro(b);

        var vm = b.Abrir<DaaViewModel>("tela.daa");
        vm.AnoTxt = "2026";
        // Carregar reads the year in AnoTxt, fills Itens and picks the declarant shown in
        // DeQuemEscolhido.
        vm.Carregar();
        Assert.Equal("Ana Souza", vm.DeQuemEscolhido?.Nome);
        Assert.Equal(8000m, vm.Itens.Single(i => i.Campo == AjusteAnualService.RendTrib).Item.Lido);
        Assert.Equal("0,00", vm.DevidoFmt);                // within the annual exemption

        vm.Itens.Single(i => i.Campo == AjusteAnualService.RendTrib).AjusteTxt = "120.000,00";
        vm.Itens.Single(i => i.Campo == AjusteAnualService.Irrf).AjusteTxt = "20.000,00";
        // The typed adjustments only count once the command runs; an empty Motivo afterwards means
        // they were accepted.
        vm.AjustarEApurarCommand.Execute(null);
        Assert.Equal("", vm.Motivo);
        Assert.Equal("17.244,24", vm.DevidoFmt);           // simplified: (120.000 − 17.640) × 27,5% − 10.904,76
        // The balance is the adjusted IRRF of 20.000,00 less the 17.244,24 due, so it is a refund.
        Assert.Equal("2.755,76 a restituir", vm.SaldoDaaFmt);
    }

    [AvaloniaFact]
    public void Recebimentos_que_se_anulam_no_ano_leem_zero_em_vez_de_falhar()
    {
        var b = new BaseDoTeste();
        var ana = new PessoaRepository(b.Conn).Inserir(Pessoa.Nova("Ana Souza", "52998224725")).Id;
        var conta = b.Conta("Corrente Ana");
        // Links the account to Ana so that its entries count in her year.
        b.Conn.Execute("UPDATE conta SET pessoa_id=@ana WHERE id=@conta", new { ana, conta });
        // Takes the first category whose tratamento is tributavel_tabela, so the entries fall
        // under taxable income.
        var salario = b.Conn.ExecuteScalar<long>("SELECT id FROM categoria WHERE tratamento='tributavel_tabela' ORDER BY id LIMIT 1");
        var lanc = new LancamentoRepository(b.Conn);
        // 0,10 + 0,20 − 0,30 summed as REAL leaves a residue that SQLite writes in exponent notation.
        foreach (var (dia, valor) in new[] { ("2026-03-05", 0.10m), ("2026-03-06", 0.20m), ("2026-03-07", -0.30m) })
            lanc.Inserir(Lancamento.Novo(conta, dia, valor, salario, "Salário"));

        var vm = b.Abrir<DaaViewModel>("tela.daa");
        vm.AnoTxt = "2026";
        vm.Carregar();
        Assert.Equal("", vm.Motivo);
        // The three amounts net to zero, so the taxable item must read exactly 0 and not fail on
        // the residue.
        Assert.Equal(0m, vm.Itens.Single(i => i.Campo == AjusteAnualService.RendTrib).Item.Lido);
    }
}
