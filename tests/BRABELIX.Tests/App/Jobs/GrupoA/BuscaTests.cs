/*
 * One test adds two entries to a test account and drives the search screen. An empty search only
 * prompts, and a lower-case word finds the upper-case description. Opening the hit shows its
 * account's statement, and text that matches nothing leaves the list empty.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>tela.busca: an entry found by a piece of its text, and opened in its account's statement.</summary>
public class BuscaTests
{
    [AvaloniaFact]
    public void Busca_acha_o_lancamento_pelo_texto_e_abre_a_conta_dele()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Conta Nubank");
        var repo = new LancamentoRepository(b.Conn);
        repo.Inserir(Lancamento.Novo(conta, "2026-12-08", -88.50m, descricao: "FLORICULTURA JARDIM AZUL"));
        repo.Inserir(Lancamento.Novo(conta, "2026-12-09", 150m, descricao: "PIX RECEBIDO MARIA"));
        var vm = b.Abrir<BuscaViewModel>("tela.busca");

        // Texto has not been set yet, so Buscar answers with a prompt instead of a list.
        vm.Buscar();
        Assert.Equal("Digite o que procurar antes de buscar.", vm.Resumo);

        vm.Texto = "floricultura";
        vm.Buscar();
        var achado = Assert.Single(vm.Lancamentos);
        Assert.Equal("FLORICULTURA JARDIM AZUL", achado.A.Descricao);
        Assert.Contains("1 lançamento", vm.Resumo);

        // The command takes the found row as its parameter.
        vm.AbrirLancamentoCommand.Execute(achado);
        var extrato = Assert.IsType<ExtratoViewModel>(b.Nav.TelaAtiva);
        Assert.Equal(conta, extrato.ContaId);

        vm.Texto = "nada-disso";
        vm.Buscar();
        Assert.True(vm.Vazio);
    }
}
