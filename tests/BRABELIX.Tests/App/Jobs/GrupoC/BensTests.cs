/*
 * Posts two payments to a checking account, registers two properties and ties the payments to them
 * on the asset screen. A property registered with a cost of zero takes tied payments into its
 * cost. A property whose cost was typed keeps that cost and leaves tied payments out. CriarBem
 * fills the new-asset form and returns the list row, whose id opens the detail screen.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.bens-lista and tela.bens: a property registered, the payments of the statement tied
/// to it, and its cost following the asset's rule.</summary>
public class BensTests
{
    /// <summary>
    /// Group 0 comes out as Imóvel in the message checked here. The description must be unique in
    /// the list, since Single picks the row by it.
    /// </summary>
    private static BemLinhaVM CriarBem(BensListaViewModel vm, string descricao, string custo)
    {
        vm.NovaDescricao = descricao; vm.NovaData = "01/12/2026"; vm.NovoCusto = custo; vm.NovoGrupo = 0;
        vm.CriarBemCommand.Execute(null);
        Assert.StartsWith($"Bem «{descricao}» cadastrado (Imóvel)", vm.ResultadoBem);
        return vm.Linhas.Single(l => l.Descricao == descricao);
    }

    [AvaloniaFact]
    public void Pagamentos_ligados_ao_bem_entram_no_custo_so_quando_o_custo_nao_foi_digitado()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Corrente", "corrente");
        var extrato = b.Abrir<ExtratoViewModel>("tela.extrato", new ItemSelecionado("conta", conta, "Corrente"));
        foreach (var (data, n) in new[] { ("02/12/2026", 1), ("09/12/2026", 2) })
        {
            extrato.NovaData = data; extrato.NovaDescricao = $"CONSORCIO IMOVEL PARCELA {n}"; extrato.NovoValor = "-5.000,00";
            extrato.LancarCommand.Execute(null);
        }

        var lista = b.Abrir<BensListaViewModel>("tela.bens-lista");
        lista.NovaDescricao = ""; lista.CriarBemCommand.Execute(null);
        Assert.StartsWith("Informe a descrição do bem", lista.ResultadoBem);
        var casa = CriarBem(lista, "Casa na Praia", "0,00");
        var apto = CriarBem(lista, "Apartamento", "400.000,00");

        var vm = b.Abrir<BensViewModel>("tela.bens", new ItemSelecionado("bem", casa.Id, casa.Descricao));
        Assert.Equal(2, vm.PagamentosDoBem.Count);
        // Loops over a copy, so confirming a link cannot disturb the enumeration whether or not it
        // changes the list.
        foreach (var p in vm.PagamentosDoBem.ToList()) vm.ConfirmarVinculoBemCommand.Execute(p);
        Assert.Equal("Pagamento ligado ao bem: o valor entra no custo.", vm.Status);
        // The cost is the two payments of 5.000,00 each.
        Assert.Equal("10.000,00", vm.CustoFmt);

        vm.DesligarVinculoBemCommand.Execute(vm.PagamentosDoBem[0]);
        Assert.Equal("5.000,00", vm.CustoFmt);

        // The apartment's cost was typed: a payment tied to it stays out of it (no double count).
        vm = b.Abrir<BensViewModel>("tela.bens", new ItemSelecionado("bem", apto.Id, apto.Descricao));
        // Single requires exactly one payment to be offered for the apartment at this point.
        vm.ConfirmarVinculoBemCommand.Execute(vm.PagamentosDoBem.Single());
        Assert.Equal("Pagamento ligado ao bem, fora do custo.", vm.Status);
        Assert.Equal("400.000,00", vm.CustoFmt);
    }
}
