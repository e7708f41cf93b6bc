/*
 * Opens the statement screen about a new account and drives entries through the screen's own
 * fields. After each change the balance is checked in the base through BaseDoTeste.Saldo and,
 * where shown, in SaldoFinalFmt. The expected balances are traced from the values typed. Editing,
 * categorising, splitting and deleting work on entry ids taken from the Tronco's lines.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.extrato: the entries of an account, added, edited, categorised, split and deleted.</summary>
public class ExtratoTests
{
    /// <summary>
    /// Dates are typed as dd/MM/yyyy and values in Brazilian format with a thousands dot and a
    /// decimal comma. The sign is typed, negative for an expense.
    /// </summary>
    private static void Lancar(ExtratoViewModel vm, string data, string descricao, string valor)
    {
        vm.NovaData = data; vm.NovaDescricao = descricao; vm.NovoValor = valor;
        vm.LancarCommand.Execute(null);
    }

    [AvaloniaFact]
    public void Lancar_editar_categorizar_dividir_e_excluir_com_o_saldo_acompanhando()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Corrente");
        var vm = b.Abrir<ExtratoViewModel>("tela.extrato", new ItemSelecionado("conta", conta, "Corrente"));

        // An empty value is refused and nothing is written, so the balance stays 0.
        Lancar(vm, "01/12/2026", "Salário", "");
        Assert.Contains("Informe o valor", vm.ResultadoLancamento);
        Assert.Equal(0m, b.Saldo(conta));

        Lancar(vm, "01/12/2026", "Salário", "5.000,00");
        Assert.Contains("registrado", vm.ResultadoLancamento);
        Lancar(vm, "02/12/2026", "Mercado", "-300,00");
        Lancar(vm, "03/12/2026", "Farmácia", "-80,00");
        // 5.000 - 300 - 80 = 4.620.
        Assert.Equal(4620m, b.Saldo(conta));
        Assert.Contains("4.620,00", vm.SaldoFinalFmt);

        var mercado = vm.Tronco.Linhas.Single(l => l.Descricao == "Mercado").Id;
        vm.EditarLancamentoPelaTela(mercado);
        // The new value is typed without a sign, yet the balance goes from 4.620 to 4.570: 4.620 +
        // 300 - 350. The edit keeps the entry an expense.
        vm.NovoValor = "350,00";
        vm.LancarCommand.Execute(null);
        Assert.Contains("editado", vm.ResultadoLancamento);
        Assert.Equal(4570m, b.Saldo(conta));

        var categorias = vm.CategoriasDoLancamento.Where(c => c.Id is not null && !c.EhClasse).ToList();
        // Only choices with an Id that are not classes are used. The cell's category is set first
        // and then saved for the entry's id.
        vm.CategoriaDaCelula = categorias[0];
        vm.GravarCategoriaNaCelula(mercado);
        Assert.Contains("agora está em", vm.ResultadoLancamento);

        vm.EditarLancamentoPelaTela(mercado);
        vm.MostrarDivisao = true;
        // The first part gets 200,00 of the 350,00. The balance stays 4.570 because splitting only
        // spreads the entry over categories.
        vm.PartesDaDivisao[0].Valor = "200,00";
        vm.PartesDaDivisao[0].Categoria = categorias[0];
        vm.AdicionarParteCommand.Execute(null);
        vm.PartesDaDivisao[1].Categoria = categorias[1];
        vm.GravarDivisaoCommand.Execute(null);
        Assert.Contains("dividido em 2 partes", vm.ResultadoLancamento);
        Assert.Equal(4570m, b.Saldo(conta));

        var farmacia = vm.Tronco.Linhas.Single(l => l.Descricao == "Farmácia").Id;
        // Deleting the -80 entry gives 4.570 + 80 = 4.650.
        vm.ExcluirPelaTela(farmacia);
        Assert.Equal(4650m, b.Saldo(conta));
        Assert.DoesNotContain(vm.Tronco.Linhas, l => l.Descricao == "Farmácia");
        Assert.Contains("4.650,00", vm.SaldoFinalFmt);

        // «Novo lançamento» of the list opens the line whose fields the view takes from EditorDaLinha.
        vm.Tronco.NovoNaLinhaCommand.Execute(null);
        // The line editor is itself an ExtratoViewModel. The unsigned 20,00 typed there is stored
        // as an expense: 4.650 - 20 = 4.630.
        var linha = Assert.IsType<ExtratoViewModel>(vm.Tronco.EditorDaLinha);
        linha.NovaDescricao = "Padaria"; linha.NovoValor = "20,00";
        linha.LancarCommand.Execute(null);
        Assert.Equal(4630m, b.Saldo(conta));
    }
}
