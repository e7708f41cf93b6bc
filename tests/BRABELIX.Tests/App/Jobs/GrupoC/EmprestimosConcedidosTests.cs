/*
 * Posts an incoming transfer to a checking account, registers a loan given and ties the transfer
 * to it as a repayment. Registering without a debtor's name is refused first. Once the debtor is
 * named, the loan is chosen, the transfer is picked among the candidates and linked. The received
 * amount and the balance then come from the 3.000,00 lent less the 1.000,00 returned.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.emprestimos-concedidos: a loan given, and a repayment from the statement tied to it.</summary>
public class EmprestimosConcedidosTests
{
    [AvaloniaFact]
    public void Emprestimo_concedido_e_a_devolucao_ligada_baixam_o_saldo_a_receber()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Corrente", "corrente");
        var extrato = b.Abrir<ExtratoViewModel>("tela.extrato", new ItemSelecionado("conta", conta, "Corrente"));
        extrato.NovaData = "01/12/2026"; extrato.NovaDescricao = "PIX RECEBIDO JOAO SILVA"; extrato.NovoValor = "1.000,00";
        extrato.LancarCommand.Execute(null);

        var vm = b.Abrir<EmprestimosConcedidosViewModel>("tela.emprestimos-concedidos");
        vm.FormularioNovo!.Valor = "3.000,00"; vm.FormularioNovo.Data = "01/11/2026";
        vm.RegistrarNovoCommand.Execute(null);
        Assert.StartsWith("Diga a quem você emprestou", vm.Resultado);
        vm.FormularioNovo.NomeDoDevedor = "João Silva";
        vm.RegistrarNovoCommand.Execute(null);
        Assert.StartsWith("Empréstimo concedido registrado: R$ 3.000,00 a João Silva", vm.Resultado);

        vm.Escolhido = Assert.Single(vm.Emprestimos);
        // Turns the category-only filter off before the candidate is looked up by its description.
        vm.SoDaCategoria = false;
        vm.CandidatoEscolhido = vm.Candidatos.Single(c => c.C.Descricao == "PIX RECEBIDO JOAO SILVA");
        vm.LigarCommand.Execute(null);
        Assert.Contains("Falta receber R$ 2.000,00", vm.Resultado);
        var emprestimo = Assert.Single(vm.Emprestimos);
        Assert.Equal(("R$ 1.000,00", "R$ 2.000,00"), (emprestimo.RecebidoFmt, emprestimo.SaldoFmt));
    }
}
