/*
 * Writes a dollar account's statement CSV with three lines, where values use a decimal point and
 * one description is quoted because it contains a comma. The test adds the path, analyses it,
 * chooses the account and awaits the confirmation. All three lines are saved, and afterwards the
 * same analysis counts them as already stored.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.import-avenue: the Avenue statement CSV lands in the dollar account, once.</summary>
public class ImportAvenueTests
{
    [AvaloniaFact]
    public async Task Extrato_csv_entra_na_conta_em_dolar_e_a_segunda_leitura_nao_duplica()
    {
        var b = new BaseDoTeste();
        var conta = new ContaRepository(b.Conn).Inserir(
            BRABELIX.Data.Domain.Conta.Nova("Avenue", "exterior", "USD", "Avenue Securities")).Id;
        // The last column is a running balance: 1000 - 200 + 5 = 805, which the stored entries
        // must also sum to.
        var csv = b.Arquivo("avenue.csv",
            "Data transação,Data liquidação,Descrição,Valor (U$),Saldo da conta (U$)\n" +
            "02/12/2025,02/12/2025,Câmbio de real para dólar,1000.00,1000.00\n" +
            "03/12/2025,05/12/2025,\"Compra de 10 AAPL a $ 20,00 cada\",-200.00,800.00\n" +
            "15/12/2025,15/12/2025,Dividendos de AAPL,5.00,805.00\n");
        var vm = b.Abrir<ImportAvenueViewModel>("tela.import-avenue");

        vm.CaminhoDigitado = csv;
        vm.AdicionarCaminhoCommand.Execute(null);
        vm.AnalisarCommand.Execute(null);
        Assert.Contains("3 entram", vm.LinhasFmt);
        vm.ContaEscolhida = vm.Contas.Single(c => c.Id == conta);
        // ConfirmarCommand is asynchronous and is awaited before the results are read.
        await vm.ConfirmarCommand.ExecuteAsync(null);

        Assert.Contains("Gravado: 3 lançamentos", vm.Resultado);
        Assert.Equal(805m, b.Saldo(conta));
        // After saving, the line count is refreshed: all three lines now count as already stored
        // and none would enter again.
        Assert.Contains("0 entram · 3 já no arquivo", vm.LinhasFmt);
    }
}
