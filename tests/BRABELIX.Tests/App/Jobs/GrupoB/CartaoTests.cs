/*
 * Creates a card account, opens its screen about that card, and drives entries through the line
 * editor that the screen exposes as Lancamentos. The card's balance is checked in the base through
 * BaseDoTeste.Saldo. The open invoice is checked in the screen's formatted text. Each step's
 * expected value is traced from the entries typed so far.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.cartao: the card's entries through its line editor, and the open invoice following them.</summary>
public class CartaoTests
{
    [AvaloniaFact]
    public void Lancar_editar_dividir_e_excluir_no_cartao_com_a_fatura_acompanhando()
    {
        var b = new BaseDoTeste();
        var cartao = new ContaRepository(b.Conn).Inserir(Conta.NovoCartao("Cartão", 3, 10, 5000m)).Id;
        var vm = b.Abrir<CartaoViewModel>("tela.cartao", new ItemSelecionado("conta", cartao, "Cartão"));
        var hoje = DateTime.Today.ToString("dd/MM/yyyy");
        var l = vm.Lancamentos;

        // Each entry first opens a new line in the Tronco, then fills the editor's fields. Values
        // are typed without a sign. They are stored as expenses unless receita marks the entry as
        // income.
        void Lancar(string descricao, string valor, bool receita = false)
        {
            vm.Tronco.NovoNaLinhaCommand.Execute(null);
            if (receita) l.NovoEhReceita = true;
            l.NovaData = hoje; l.NovaDescricao = descricao; l.NovoValor = valor;
            l.LancarCommand.Execute(null);
        }

        // An empty value is refused with a message.
        Lancar("Restaurante", "");
        Assert.Contains("Informe o valor", l.ResultadoLancamento);
        Lancar("Restaurante", "120,00");
        Lancar("Posto", "200,00");
        Lancar("Estorno", "50,00", receita: true);
        // Two expenses and one income: -120 - 200 + 50 = -270, which the open invoice shows as
        // 270,00.
        Assert.Equal(-270m, b.Saldo(cartao));
        Assert.Contains("270,00", vm.FaturaAbertaFmt);

        var posto = vm.Tronco.Linhas.Single(x => x.Descricao == "Posto").Id;
        vm.Tronco.EditarCommand.Execute(posto);
        // Editing Posto from 200,00 to 250,00 moves the invoice from 270,00 to 320,00.
        l.NovoValor = "250,00";
        l.LancarCommand.Execute(null);
        Assert.Contains("320,00", vm.FaturaAbertaFmt);

        var restaurante = vm.Tronco.Linhas.Single(x => x.Descricao == "Restaurante").Id;
        vm.Tronco.EditarCommand.Execute(restaurante);
        l.MostrarDivisao = true;
        // The first part gets 80,00 of the entry's 120,00 and a category. A second part is added
        // and given another category, and its value is not typed. Only choices with an Id that are
        // not classes are picked.
        l.PartesDaDivisao[0].Valor = "80,00";
        l.PartesDaDivisao[0].Categoria = l.CategoriasDoLancamento.First(c => c.Id is not null && !c.EhClasse);
        l.AdicionarParteCommand.Execute(null);
        l.PartesDaDivisao[1].Categoria = l.CategoriasDoLancamento.Last(c => c.Id is not null && !c.EhClasse);
        l.GravarDivisaoCommand.Execute(null);
        Assert.Contains("dividido em 2 partes", l.ResultadoLancamento);

        // Removing the 50,00 income moves the balance from -320 to -370.
        vm.Tronco.ExcluirCommand.Execute(vm.Tronco.Linhas.Single(x => x.Descricao == "Estorno").Id);
        Assert.Equal(-370m, b.Saldo(cartao));
        Assert.Contains("370,00", vm.FaturaAbertaFmt);
    }
}
