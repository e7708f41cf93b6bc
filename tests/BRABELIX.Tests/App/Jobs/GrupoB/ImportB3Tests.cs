/*
 * Builds a B3 movement spreadsheet in memory, feeds it to the B3 import screen, and checks both
 * the preview and what gets stored. The rows go through MiniExcel as an xlsx and the test base
 * writes the file. The screen's path is then set, and analysis and confirmation run in that order.
 * The summary read after confirming shows that the rows are not taken again.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Dapper;
using MiniExcelLibs;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.import-b3: the B3 «Movimentação» xlsx becomes operations and payouts, once.</summary>
public class ImportB3Tests
{
    [AvaloniaFact]
    public void Movimentacao_xlsx_grava_operacoes_e_provento_e_a_segunda_leitura_nao_duplica()
    {
        var b = new BaseDoTeste();
        // Keys each value by a column letter taken from its position, so the first value goes to
        // A, the second to B and so on. The eight values of each row here fill A to H.
        static Dictionary<string, object> L(params object[] c)
            => c.Select((v, i) => (v, i)).ToDictionary(x => ((char)('A' + x.i)).ToString(), x => x.v);
        var linhas = new[]
        {
            L("Entrada/Saída", "Data", "Movimentação", "Produto", "Instituição", "Quantidade", "Preço unitário", "Valor da Operação"),
            L("Credito", "03/12/2025", "Transferência - Liquidação", "PETR4 - PETROBRAS", "XP INVESTIMENTOS", 100m, 30.5m, 3050m),
            L("Credito", "05/12/2025", "Transferência - Liquidação", "ITSA4 - ITAUSA S.A.", "XP INVESTIMENTOS", 200m, 10m, 2000m),
            L("Credito", "15/12/2025", "Dividendo", "PETR4 - PETROBRAS", "XP INVESTIMENTOS", 100m, 0.5m, 50m),
        };
        var ms = new MemoryStream();
        // With printHeader off, the dictionary keys are not written as a row. The first
        // dictionary, which holds the sheet's own column titles, therefore becomes the header the
        // importer reads.
        ms.SaveAs(linhas, printHeader: false);
        var xlsx = b.Arquivo("movimentacao.xlsx", ms.ToArray());
        var vm = b.Abrir<ImportB3ViewModel>("tela.import-b3");

        vm.CaminhoArquivo = xlsx;
        vm.AnalisarCommand.Execute(null);
        Assert.Contains("2 operações e 1 provento entram", vm.ResumoFmt);
        vm.ConfirmarCommand.Execute(null);

        Assert.Contains("Gravado: 2 operações e 1 provento", vm.Resultado);
        Assert.Equal(2, b.Conn.ExecuteScalar<int>("SELECT count(*) FROM operacao"));
        Assert.Contains("3 já no arquivo", vm.ResumoFmt);
    }
}
