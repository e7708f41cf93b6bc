/*
 * Builds in memory the input files the import tests feed in. One is a minimal .xlsx package whose
 * cells are all inline strings, and the other is a PDF whose pages hold positioned text runs in
 * one shared Helvetica font. Both helpers return the finished bytes, so the inputs never go
 * through the disk.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using PdfSharp.Pdf;

namespace BRABELIX.Tests.Import;

/// <summary>Os arquivos que os testes da importação montam: uma planilha .xlsx e um PDF de texto.</summary>
internal static class Arquivos
{
    /// <summary>Um .xlsx com uma aba por entrada, cada célula como texto em linha (inlineStr).</summary>
    public static byte[] Xlsx(params (string Nome, string[][] Linhas)[] abas)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so the stream survives the archive's disposal. The archive writes its
        // central directory on disposal, which has to happen before ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Entrada(string nome, string xml)
            {
                // Each entry is written as UTF-8 without a byte-order mark.
                using var w = new StreamWriter(zip.CreateEntry(nome).Open(), new UTF8Encoding(false));
                w.Write(xml);
            }
            var sheets = new StringBuilder();
            var rels = new StringBuilder();
            for (var i = 0; i < abas.Length; i++)
            {
                // Sheet i gets sheetId and relationship rId i+1, which ties workbook.xml to
                // worksheets/sheet{i+1}.xml through the rels file.
                sheets.Append($"<sheet name=\"{SecurityElement.Escape(abas[i].Nome)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
                rels.Append($"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>");
                var dados = new StringBuilder();
                for (var r = 0; r < abas[i].Linhas.Length; r++)
                {
                    dados.Append($"<row r=\"{r + 1}\">");
                    // Cell references are 'A' plus the column index and then the row + 1, so the
                    // third cell of the first row is C1. Letters past Z are not produced, so rows
                    // stay within 26 cells, and each value is XML-escaped.
                    for (var c = 0; c < abas[i].Linhas[r].Length; c++)
                        dados.Append($"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(abas[i].Linhas[r][c])}</t></is></c>");
                    dados.Append("</row>");
                }
                Entrada($"xl/worksheets/sheet{i + 1}.xml",
                    $"<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>{dados}</sheetData></worksheet>");
            }
            Entrada("xl/workbook.xml",
                $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>{sheets}</sheets></workbook>");
            Entrada("xl/_rels/workbook.xml.rels",
                $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{rels}</Relationships>");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Um PDF escrito com o PDFsharp: cada página é uma lista de trechos (x, y, texto) em Helvetica
    /// 9 pt, um operador Tj por trecho, como os geradores de relatório escrevem.
    /// </summary>
    public static byte[] Pdf(params (double X, double Y, string Texto)[][] paginas)
    {
        using var doc = new PdfDocument();
        var fonte = new PdfDictionary(doc);
        fonte.Elements["/Type"] = new PdfName("/Font");
        fonte.Elements["/Subtype"] = new PdfName("/Type1");
        fonte.Elements["/BaseFont"] = new PdfName("/Helvetica");
        fonte.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        // The font dictionary is added once, and each page points at it by reference under the
        // name /F1.
        doc.Internals.AddObject(fonte);
        foreach (var trechos in paginas)
        {
            var pagina = doc.AddPage();
            var fontes = new PdfDictionary(doc);
            fontes.Elements["/F1"] = fonte.Reference;
            var recursos = new PdfDictionary(doc);
            recursos.Elements["/Font"] = fontes;
            pagina.Elements["/Resources"] = recursos;
            var conteudo = new StringBuilder();
            // Each run sets the text matrix to a pure translation to (x, y). The invariant culture
            // keeps decimal points in the coordinates. Backslashes are escaped before parentheses,
            // so the backslashes added for the parentheses aren't doubled.
            foreach (var (x, y, texto) in trechos)
                conteudo.Append(CultureInfo.InvariantCulture, $"BT /F1 9 Tf 1 0 0 1 {x} {y} Tm (")
                    .Append(texto.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj ET\n");
            var fluxo = new PdfDictionary(doc);
            // Latin-1 bytes agree with WinAnsi for the accented letters the tests use, such as in
            // NEGOCIAÇÃO.
            fluxo.CreateStream(Encoding.Latin1.GetBytes(conteudo.ToString()));
            doc.Internals.AddObject(fluxo);
            pagina.Elements["/Contents"] = fluxo.Reference;
        }
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }
}
