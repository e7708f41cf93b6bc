/*
 * Imports a brokerage note PDF twice and checks that only the first pass records trades. Nota
 * builds the PDF from positioned text pieces, each tuple giving x, y and the text, so pieces at
 * one height form one trade line. The screen first rejects a CSV that is not a note. It then
 * analyses the PDF, takes a brokerage account and confirms; importing again afterwards leaves
 * nothing marked.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.Import;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.import-nota: a brokerage note PDF records its operations with the costs, once.</summary>
public class ImportNotaTests
{
    /// <summary>
    /// The two trades total 3.000,00 bought and 600,00 sold, so the net debit of 2.401,20 leaves
    /// 1,20 of costs.
    /// </summary>
    internal static byte[] Nota() => Arquivos.Pdf([
        (40, 800, "NOTA DE NEGOCIAÇÃO"), (300, 800, "BTG PACTUAL CTVM S.A."),
        (40, 770, "12345678"), (120, 770, "1"), (160, 770, "15/01/2025"),
        (40, 700, "1-BOVESPA"), (100, 700, "C"), (120, 700, "VISTA"), (170, 700, "PETR4"), (220, 700, "PN"),
        (300, 700, "100"), (360, 700, "30,00"), (430, 700, "3.000,00"), (500, 700, "D"),
        (40, 685, "1-BOVESPA"), (100, 685, "V"), (120, 685, "VISTA"), (170, 685, "VALE3"), (220, 685, "ON"),
        (300, 685, "10"), (360, 685, "60,00"), (430, 685, "600,00"), (500, 685, "C"),
        (40, 500, "Líquido para"), (120, 500, "17/01/2025"), (430, 500, "2.401,20"), (500, 500, "D"),
    ]);

    [AvaloniaFact]
    public void Nota_em_pdf_grava_as_operacoes_com_os_custos_e_a_segunda_vez_nada()
    {
        var b = new BaseDoTeste();
        var corretora = b.Conta("BTG", "corretora");
        var vm = b.Abrir<ImportNotaViewModel>("tela.import-nota");

        vm.CaminhoArquivo = b.Arquivo("pessoas.csv", "Nome;Cidade\nMaria;Recife\n");
        vm.ImportarCommand.Execute(null);   // the view's «Analisar a nota»
        Assert.Contains("Nenhuma nota de corretagem legível", vm.Resultado);

        vm.CaminhoArquivo = b.Arquivo("nota.pdf", Nota());
        vm.ImportarCommand.Execute(null);
        Assert.Equal(["PETR4", "VALE3"], vm.Itens.Select(i => i.Ticker));
        // These values match splitting the 1,20 by trade value: 1,20 × 3.000 / 3.600 = 1,00 and
        // 1,20 × 600 / 3.600 = 0,20.
        Assert.Equal(["1,00", "0,20"], vm.Itens.Select(i => i.CustoRateadoFmt));
        // Picks by id the brokerage account created at the start of the test.
        vm.CorretoraEscolhida = vm.Corretoras.Single(c => c.Id == corretora);
        vm.ConfirmarCommand.Execute(null);

        Assert.Contains("2 negócios gravados", vm.Resultado);
        Assert.Equal(2, b.Conn.ExecuteScalar<int>("SELECT count(*) FROM operacao"));
        vm.ImportarCommand.Execute(null);
        Assert.Equal("Nenhum negócio marcado para entrar.", vm.MotivoSemConfirmacao);
    }
}
