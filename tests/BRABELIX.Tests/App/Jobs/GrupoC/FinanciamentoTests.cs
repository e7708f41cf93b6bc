/*
 * Exercises the loan screen. It generates SAC and PRICE schedules for one loan of 12.000,00 at 1%
 * a month over 12 months, then contracts it against a paying account. In a rendered window, the
 * contract row's form then pays an instalment, amortises an extra amount and settles the loan.
 * After each step the test checks the outstanding balance, the open instalments and the account
 * balance. A second test shows that deleting a contract with a paid instalment is refused on every
 * attempt.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BRABELIX.App;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Views;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.financiamento: the SAC and PRICE schedules of one loan, the loan contracted with
/// its instalments, and a payment and an extra amortisation through the contract row's form.</summary>
public class FinanciamentoTests
{
    [AvaloniaFact]
    public void Sac_amortiza_igual_e_price_paga_prestacao_igual_e_o_contrato_gera_as_parcelas()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Corrente", "corrente");
        var vm = b.Abrir<FinanciamentoViewModel>("tela.financiamento");
        vm.PrincipalTxt = "12.000,00"; vm.TaxaMensalTxt = "1,00"; vm.PrazoTxt = "12";

        vm.SistemaEscolhido = "SAC";
        vm.GerarCommand.Execute(null);
        Assert.Equal(12, vm.Parcelas.Count);
        // SAC amortises 12.000 / 12 = 1.000 each month. The first interest is 1% of 12.000 = 120,
        // giving 1.120,00. The last instalment adds 1% of the remaining 1.000 = 10, giving
        // 1.010,00 and a zero balance.
        Assert.Equal(("1.120,00", "120,00", "1.000,00"), (vm.Parcelas[0].ValorFmt, vm.Parcelas[0].JurosFmt, vm.Parcelas[0].AmortizacaoFmt));
        Assert.Equal(("1.010,00", "0,00"), (vm.Parcelas[^1].ValorFmt, vm.Parcelas[^1].SaldoDevedorFmt));

        vm.SistemaEscolhido = "PRICE";
        vm.GerarCommand.Execute(null);
        // The last instalment takes the cents the rounding left.
        Assert.All(vm.Parcelas.SkipLast(1), p => Assert.Equal("1.066,19", p.ValorFmt));
        // The first PRICE interest is still 120,00, so 1.066,19 − 120,00 = 946,19 of the constant
        // payment goes to principal.
        Assert.Equal(("120,00", "946,19"), (vm.Parcelas[0].JurosFmt, vm.Parcelas[0].AmortizacaoFmt));
        Assert.Equal("0,00", vm.Parcelas[^1].SaldoDevedorFmt);

        vm.EmpDescricao = "Empréstimo pessoal"; vm.EmpDataInicio = "10/01/2027";
        vm.ContratarCommand.Execute(null);
        Assert.Equal("Escolha a CONTA PAGADORA — é dela que as parcelas vão sair.", vm.Resultado);
        // The first attempt is refused for lack of a paying account. Setting the choice to 0 lets
        // the same command go through.
        vm.ContaPagadoraEscolhida = 0;
        vm.ContratarCommand.Execute(null);
        Assert.StartsWith("Empréstimo «Empréstimo pessoal» contratado: 12 parcelas", vm.Resultado);
        var contrato = Assert.Single(vm.Emprestimos);
        Assert.Equal(("12.000,00", 12), (contrato.SaldoFmt, contrato.ParcelasAbertas));

        // The row's form, as the screen builds and binds it: the gesture, the fields, the confirmation.
        var janela = new Window { Width = 1400, Height = 900, Content = new ViewLocator().Build(vm), DataContext = vm };
        janela.Show();
        T Na<T>(string id) where T : Control => janela.Controle<T>(id);
        // Passes the button's own CommandParameter, as a click would, so whatever the button binds
        // reaches its command.
        void Clicar(string id) { var botao = Na<Button>(id); botao.Command!.Execute(botao.CommandParameter); }

        Clicar("emp-registrar");
        Assert.Equal(["Corrente"], Na<ComboBox>("emp-pag-conta").Items.Cast<string>());
        Assert.Equal(0, Na<ComboBox>("emp-pag-conta").SelectedIndex);
        Assert.DoesNotContain("não tem parcelas nem taxa", Na<TextBlock>("emp-pergunta").Text);
        // Confirming without an amount is refused with a message, and nothing is written.
        Clicar("emp-confirmar");
        Assert.Equal("Informe o valor — ex.: 6.000,50. Nada foi gravado.", vm.Resultado);
        Na<TextBox>("emp-pag-data").Text = "10/02/2027";
        Na<TextBox>("emp-pag-valor").Text = "1.066,19";
        Clicar("emp-confirmar");
        contrato = Assert.Single(vm.Emprestimos);
        // Paying 1.066,19 removes the first instalment's 946,19 of principal: 12.000,00 − 946,19 =
        // 11.053,81. That leaves 11 instalments open and the first marked paid, and the payment
        // leaves the paying account.
        Assert.Equal(("11.053,81", 11, true), (contrato.SaldoFmt, contrato.ParcelasAbertas, contrato.Parcelas[0].Paga));
        Assert.Equal(-1066.19m, b.Saldo(conta));

        // The extra amortisation with the effect «reduce the term» rewrites the schedule.
        Clicar("emp-amortizar");
        Na<TextBox>("emp-pag-data").Text = "10/02/2027";
        Na<TextBox>("emp-pag-valor").Text = "3.000,00";
        // Index 1 picks the reduce-the-term effect. Taking 3.000,00 off brings the balance to
        // 8.053,81 and the open instalments to 8. The account has then paid 1.066,19 + 3.000,00 =
        // 4.066,19.
        Na<ComboBox>("emp-amort-efeito").SelectedIndex = 1;
        Clicar("emp-confirmar");
        contrato = Assert.Single(vm.Emprestimos);
        Assert.Equal(("8.053,81", 8), (contrato.SaldoFmt, contrato.ParcelasAbertas));
        Assert.Equal(-4066.19m, b.Saldo(conta));

        // «Quitar / encerrar» pays the balance due and closes the contract.
        Clicar("emp-quitar");
        Na<TextBox>("emp-pag-data").Text = "10/02/2027";
        Clicar("emp-confirmar");
        Assert.Empty(vm.Emprestimos);
        // Settling pays the remaining 8.053,81, so 4.066,19 + 8.053,81 = 12.120,00 has left the
        // account, and the closed contract drops off the list.
        Assert.Equal(-12120m, b.Saldo(conta));
        janela.Close();
    }

    [AvaloniaFact]
    public void Excluir_de_novo_um_contrato_com_parcela_paga_recusa_de_novo_e_nao_exclui()
    {
        var b = new BaseDoTeste();
        b.Conta("Corrente", "corrente");
        var vm = b.Abrir<FinanciamentoViewModel>("tela.financiamento");
        vm.PrincipalTxt = "12.000,00"; vm.TaxaMensalTxt = "1,00"; vm.PrazoTxt = "12";
        vm.SistemaEscolhido = "SAC";
        vm.GerarCommand.Execute(null);
        vm.EmpDescricao = "Empréstimo pessoal"; vm.EmpDataInicio = "10/01/2027";
        vm.ContaPagadoraEscolhida = 0;
        vm.ContratarCommand.Execute(null);
        var id = Assert.Single(vm.Emprestimos).Id;
        // The first instalment marked as paid without a statement entry.
        Dapper.SqlMapper.Execute(b.Conn,
            "UPDATE parcela SET pago=1, data_pagamento='2027-02-10' WHERE contrato_id=@id AND numero=1", new { id });

        vm.ExcluirEmprestimoCommand.Execute(id);
        Assert.Contains("não pode ser excluído assim", vm.Resultado);
        // The second attempt must be refused the same way, and the count query shows that the
        // contract row is still there.
        vm.ExcluirEmprestimoCommand.Execute(id);
        Assert.Contains("não pode ser excluído assim", vm.Resultado);
        Assert.Equal(1L, Dapper.SqlMapper.ExecuteScalar<long>(b.Conn,
            "SELECT count(*) FROM contrato_financiamento WHERE id=@id", new { id }));
    }
}
