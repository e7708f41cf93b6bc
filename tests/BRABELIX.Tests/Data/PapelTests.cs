/*
 * Builds a one-section report and writes it both as a PDF and as a spreadsheet into the temp
 * folder. It checks each output by its leading bytes, and also checks the embedded bold font and
 * the Brazilian money format.
 */
using BRABELIX.Data.Services;
using Xunit;

namespace BRABELIX.Tests.Data;

public class PapelTests
{
    [Fact]
    public void O_relatorio_sai_em_pdf_com_as_fontes_embutidas_e_em_planilha()
    {
        var doc = new DocumentoDePapel("BRABELIX · Teste", "Ano de 2025",
        [
            new SecaoDoPapel("Resumo", [LinhaDoPapel.Titulo("", "valor"), LinhaDoPapel.ComNumeros(["Receita", PapelService.Dinheiro(1234.5m)], null, 1234.5m)], "Uma nota."),
        ]);
        // Both outputs share one random name and differ only in extension, so runs don't clash and
        // the finally block knows both paths.
        var pdf = Path.Combine(Path.GetTempPath(), "papel-" + Guid.NewGuid().ToString("N") + ".pdf");
        var xlsx = Path.ChangeExtension(pdf, ".xlsx");
        try
        {
            PapelService.EscreverPdf(doc, pdf);
            PapelService.EscreverXlsx(doc, xlsx);
            // A PDF starts with %PDF, and an .xlsx is a zip package whose bytes start with PK.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
            Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(xlsx), 0, 2));
            Assert.NotNull(FontesDoPapel.Embutida("Arial#b"));
            Assert.Contains("1.234,50", PapelService.Dinheiro(1234.5m));
        }
        finally
        {
            File.Delete(pdf);
            File.Delete(xlsx);
        }
    }
}
