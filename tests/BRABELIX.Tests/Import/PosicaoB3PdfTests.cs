/*
 * Builds a PDF from positioned text items with Arquivos.Pdf, extracts its lines with
 * PdfTextoExtractor.Linhas, and checks that B3PosicaoPdf recognises and reads a position
 * statement. The reader returns the date, the CPF as digits and one item per asset row under its
 * section heading, skipping the column headers and the Total row. LinhasB3 then turns each item
 * into a CustodiaB3 row. The second test checks that non-PDF bytes are not a statement and that a
 * truncated PDF makes Linhas throw.
 */
using BRABELIX.Import.B3;
using BRABELIX.Import.Pdf;
using Xunit;

namespace BRABELIX.Tests.Import;

public class PosicaoB3PdfTests
{
    [Fact]
    public void Extrato_de_posicao_em_pdf_le_data_cpf_e_os_ativos()
    {
        // Each item is (x, y, text). Items sharing a y value are meant to form one table row, with
        // larger y earlier on the page.
        var pdf = Arquivos.Pdf([
            (40, 800, "Extrato de Posição"),
            (40, 780, "Filtros aplicados"),
            (40, 765, "Data: 30/12/2024"),
            (300, 765, "CPF/CNPJ: 123.456.789-09"),
            (40, 720, "Ações"),
            (40, 700, "Produto"), (250, 700, "Instituição"), (380, 700, "Quantidade"), (460, 700, "Preço"), (520, 700, "Valor"),
            (40, 680, "ITSA4 - ITAUSA S.A."), (250, 680, "XP INVESTIMENTOS"), (380, 680, "100"), (460, 680, "10,50"), (520, 680, "1.050,00"),
            (40, 660, "Total"), (520, 660, "1.050,00"),
        ]);

        var linhas = PdfTextoExtractor.Linhas(pdf);
        Assert.True(B3PosicaoPdf.EhPosicao(linhas));
        var erros = new List<string>();
        var posicao = B3PosicaoPdf.Ler(linhas, erros);

        Assert.Empty(erros);
        // The CPF printed with dots and a dash comes back as its 11 digits only.
        Assert.Equal(("2024-12-30", "12345678909"), (posicao.DataIso, posicao.Cpf));
        var item = Assert.Single(posicao.Itens);
        Assert.Equal(("Ações", "ITSA4", "XP INVESTIMENTOS", 100m, 10.50m, 1050m),
            (item.Secao, item.Ticker, item.Instituicao, item.Quantidade, item.Preco, item.Valor));
        Assert.Equal(DestinoB3.CustodiaB3, Assert.Single(B3PosicaoPdf.LinhasB3(posicao)).Destino);
    }

    [Fact]
    public void Arquivo_que_nao_e_pdf_nao_e_posicao_e_nao_abre_como_pdf()
    {
        Assert.False(B3PosicaoPdf.EhPosicao("não sou um PDF"u8.ToArray()));
        // A file that starts like a PDF but is cut off throws with the same PdfProtegido message
        // as a protected file.
        var ex = Assert.Throws<InvalidOperationException>(() => PdfTextoExtractor.Linhas("%PDF-1.4 cortado"u8.ToArray()));
        Assert.Equal(LeituraDoPdf.PdfProtegido, ex.Message);
    }
}
