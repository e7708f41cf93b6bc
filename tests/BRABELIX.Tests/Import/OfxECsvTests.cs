/*
 * Tests two statement readers that return the same document shape: OfxParser for SGML OFX built by
 * Ofx, and ExtratoDeArquivo.Reconhecer for semicolon-separated CSV. The OFX cases cover a good
 * file, an unparseable amount, a file cut before its transaction list closes and a file that names
 * a second account. The CSV cases check that balance rows are dropped, that the period comes from
 * the kept rows, and that a file without date and value columns is not taken as a statement.
 */
using System.Text;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using Xunit;

namespace BRABELIX.Tests.Import;

public class OfxECsvTests
{
    /// <summary>Um OFX no SGML dos bancos (sem as tags de fechamento dos campos).</summary>
    internal static byte[] Ofx(params (string Data, string Valor, string FitId, string Memo)[] transacoes)
    {
        // The header declares CHARSET 1252, but the bytes are encoded as Latin-1, and field tags
        // are left unclosed as banks send them. TRNTYPE follows the sign of the amount, and
        // DTPOSTED carries a time and zone suffix after the date. The method is internal so other
        // tests can reuse it.
        var s = new StringBuilder("OFXHEADER:100\r\nDATA:OFXSGML\r\nCHARSET:1252\r\n\r\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS>")
            .Append("<CURDEF>BRL<BANKACCTFROM><BANKID>0341<ACCTID>12345-6</BANKACCTFROM>")
            .Append("<BANKTRANLIST><DTSTART>20250101<DTEND>20250131");
        foreach (var (data, valor, fit, memo) in transacoes)
            s.Append($"<STMTTRN><TRNTYPE>{(valor.StartsWith('-') ? "DEBIT" : "CREDIT")}<DTPOSTED>{data}120000[-3:BRT]<TRNAMT>{valor}<FITID>{fit}<MEMO>{memo}</STMTTRN>");
        s.Append("</BANKTRANLIST><LEDGERBAL><BALAMT>1329.60<DTASOF>20250131</LEDGERBAL></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>");
        return Encoding.Latin1.GetBytes(s.ToString());
    }

    [Fact]
    public void Ofx_le_a_conta_o_periodo_o_saldo_e_as_transacoes()
    {
        // The second amount uses a decimal comma, "1500,00", and is expected to read as 1500
        // beside the dot-decimal "-50.00".
        var doc = new OfxParser().Parse(Ofx(("20250105", "-50.00", "A1", "PADARIA SÃO JOÃO"), ("20250110", "1500,00", "A2", "SALARIO")));

        Assert.Equal(("0341", "12345-6", "BRL", 1329.60m, "2025-01-01", "2025-01-31"),
            (doc.BankId, doc.AcctId, doc.Moeda, doc.LedgerBal, doc.DtStartIso, doc.DtEndIso));
        Assert.Equal([("2025-01-05", -50m, "A1", "PADARIA SÃO JOÃO"), ("2025-01-10", 1500m, "A2", "SALARIO")],
            doc.Transacoes.Select(t => (t.DataIso, t.Valor, t.FitId, t.Memo)));
        Assert.Empty(doc.Erros);
    }

    [Fact]
    public void Ofx_com_valor_ilegivel_cortado_ou_de_duas_contas_avisa()
    {
        // "1.234,56" mixes both separators and is rejected with an error. The valid first
        // transaction is still kept.
        var ruim = new OfxParser().Parse(Ofx(("20250105", "-50.00", "A1", "PADARIA"), ("20250106", "1.234,56", "A2", "TED")));
        Assert.Single(ruim.Transacoes);
        Assert.Contains(ruim.Erros, e => e.StartsWith("Linha 2 do arquivo: o valor não é um número"));

        var texto = Encoding.Latin1.GetString(Ofx(("20250105", "-50.00", "A1", "PADARIA")));
        // Cutting the text just before </BANKTRANLIST> removes every closing tag after it, which
        // must yield the ArquivoCortado message.
        var cortado = new OfxParser().Parse(Encoding.Latin1.GetBytes(texto[..texto.IndexOf("</BANKTRANLIST>")]));
        Assert.Contains(OfxParser.ArquivoCortado, cortado.Erros);

        // A second BANKACCTFROM after the closing tag makes the parser discard all transactions
        // and report exactly one error mentioning 2 accounts.
        var duas = new OfxParser().Parse(Encoding.Latin1.GetBytes(texto + "<BANKACCTFROM><ACCTID>99999-9</BANKACCTFROM>"));
        Assert.Empty(duas.Transacoes);
        Assert.Contains("2 contas", Assert.Single(duas.Erros));
    }

    [Fact]
    public void Csv_do_banco_vira_as_transacoes_sem_a_linha_de_saldo()
    {
        // The "SALDO DO DIA" row is a balance and must not become a transaction. "1.500,00", with
        // a thousands dot, reads as 1500.
        var csv = "Data;Descrição;Valor\n05/01/2025;PADARIA;-50,00\n06/01/2025;SALDO DO DIA;950,00\n10/01/2025;SALARIO;1.500,00\n";

        // For CSV input BankId is the literal "CSV". DtStartIso and DtEndIso are the first and
        // last kept dates.
        var doc = ExtratoDeArquivo.Reconhecer(Encoding.UTF8.GetBytes(csv), "extrato.csv")!;

        Assert.Equal("CSV", doc.BankId);
        Assert.Equal([("2025-01-05", -50m, "PADARIA"), ("2025-01-10", 1500m, "SALARIO")],
            doc.Transacoes.Select(t => (t.DataIso, t.Valor, t.Memo)));
        Assert.Equal(("2025-01-05", "2025-01-10"), (doc.DtStartIso, doc.DtEndIso));
        Assert.Empty(doc.Erros);
    }

    [Fact]
    public void Csv_sem_as_colunas_de_data_e_valor_nao_e_extrato()
    {
        Assert.Null(ExtratoDeArquivo.Reconhecer(Encoding.UTF8.GetBytes("Nome;Cidade\nMaria;Recife\n"), "pessoas.csv"));
    }

    [Fact]
    public void Csv_com_o_saldo_do_dia_em_codigo_com_sublinhado_nao_o_importa()
    {
        // A balance row written as an underscore code is dropped too, leaving only the -50
        // purchase.
        var csv = "Data;Descrição;Valor\n05/01/2025;PADARIA;-50,00\n05/01/2025;SDO_E_CTA_APLIC;950,00\n";

        var doc = ExtratoDeArquivo.Reconhecer(Encoding.UTF8.GetBytes(csv), "extrato.csv")!;

        Assert.Equal(-50m, Assert.Single(doc.Transacoes).Valor);
    }
}
