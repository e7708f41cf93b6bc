/*
 * Checks the PDF readers for broker documents from end to end: each test builds a small PDF from
 * positioned text pieces (X, Y, text), runs it through the same extractor and parser the importer
 * uses, and compares the fields read. Brokerage notes go through the text extractor and note
 * parser, bank statements through statement recognition, and crypto notes, pension statements and
 * lending notes through the import service or the lending-note reader. Tests that need the import
 * service open a new migrated temporary base and dispose it once analysis returns.
 */
using BRABELIX.Import.B3;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Nota;
using BRABELIX.Import.Pdf;
using Xunit;

namespace BRABELIX.Tests.Import;

public class NotaEExtratoPdfTests
{
    /// <summary>
    /// Each call builds a new extractor and parser, so no parsing state carries over between tests.
    /// </summary>
    private static NotaCorretagem LerNota(byte[] pdf) => new SinacorNotaParser().Parse(new PdfSharpNotaExtractor().Extrair(pdf));

    [Fact]
    public void Nota_de_corretagem_em_pdf_da_o_negocio_o_liquido_e_fecha()
    {
        // Pieces sharing one Y form a printed line; Y falls as the page goes down, so the header
        // comes first and the net-value line last.
        var pdf = Arquivos.Pdf([
            (40, 800, "NOTA DE NEGOCIAÇÃO"), (300, 800, "BTG PACTUAL CTVM S.A."),
            (40, 770, "12345678"), (120, 770, "1"), (160, 770, "15/01/2025"),
            (40, 700, "1-BOVESPA"), (100, 700, "C"), (120, 700, "VISTA"), (170, 700, "PETR4"), (220, 700, "ON"),
            (300, 700, "100"), (360, 700, "30,00"), (430, 700, "3.000,00"), (500, 700, "D"),
            (40, 500, "Líquido para"), (120, 500, "17/01/2025"), (430, 500, "3.001,05"), (500, 500, "D"),
        ]);

        var nota = LerNota(pdf);

        // The settlement date comes from the line after the net-value label, not from the trading
        // date in the header.
        Assert.Equal(("BTG", "12345678", "2025-01-15", "2025-01-17", 3001.05m, "D"),
            (nota.Corretora, nota.NrNota, nota.DataPregaoIso, nota.LiquidacaoIso, nota.Liquido, nota.LiquidoDc));
        var negocio = Assert.Single(nota.Negocios);
        Assert.Equal(("C", "PETR4", 100m, 30m, 3000m), (negocio.Cv, negocio.Ticker, negocio.Quantidade, negocio.Preco, negocio.Valor));
        // Costs are derived, not printed: net 3,001.05 minus the trade value 3,000.00 gives 1.05.
        Assert.Equal(1.05m, nota.Custos);
        // The note closes because the single purchase plus the derived costs matches the debit net
        // value.
        Assert.True(nota.Fecha);
        Assert.Empty(nota.Erros);
    }

    [Fact]
    public void Pdf_que_nao_e_nota_nao_tem_numero_liquido_nem_negocio()
    {
        // A PDF with one unrelated line gives no exception; missing parts come back as error
        // messages in the result.
        var nota = LerNota(Arquivos.Pdf([(40, 800, "Relatório anual do condomínio")]));

        Assert.False(nota.Fecha);
        Assert.Empty(nota.Negocios);
        Assert.Contains("Nr. nota não encontrado no cabeçalho.", nota.Erros);
        Assert.Contains("Nenhuma operação à vista ou de opções reconhecida.", nota.Erros);
    }

    [Fact]
    public void Extrato_da_conta_investimento_do_btg_em_pdf_vira_as_transacoes()
    {
        // Movement amounts sit at X 330 under the movement header at 300, and balances at X 470
        // under the balance header at 420.
        var pdf = Arquivos.Pdf([
            (40, 800, "Extrato da Conta Investimento"),
            (40, 785, "Conta investimento 001234567"),
            (40, 770, "Período de 01/01/2025 a 31/01/2025"),
            (40, 740, "Conta corrente - Movimentação"),
            (40, 725, "Data"), (110, 725, "Histórico"), (300, 725, "Movimentação R$"), (420, 725, "Saldo R$"),
            (40, 710, "01/01/2025"), (110, 710, "Saldo Anterior"), (470, 710, "1.000,00"),
            (40, 695, "05/01/2025"), (110, 695, "PIX RECEBIDO FULANO"), (330, 695, "500,00"), (470, 695, "1.500,00"),
            (40, 680, "10/01/2025"), (110, 680, "COMPRA CARTAO"), (330, 680, "-200,00"), (470, 680, "1.300,00"),
            (40, 665, "31/01/2025"), (110, 665, "Saldo Final"), (470, 665, "1.300,00"),
        ]);

        // Recognition works from the bytes and the file name together; the result is expected to
        // be non-null for this layout.
        var doc = ExtratoDeArquivo.Reconhecer(pdf, "extrato.pdf")!;

        // The ledger balance is the 1,300.00 on the final balance line, and the period start and
        // end come from the period line, not from the first and last rows.
        Assert.Equal(("208", "001234567", 1300m, "2025-01-01", "2025-01-31"), (doc.BankId, doc.AcctId, doc.LedgerBal, doc.DtStartIso, doc.DtEndIso));
        // The opening and final balance rows do not become transactions; only the two dated
        // movements do, with the minus sign kept on the card purchase.
        Assert.Equal([("2025-01-05", 500m, "PIX RECEBIDO FULANO"), ("2025-01-10", -200m, "COMPRA CARTAO")],
            doc.Transacoes.Select(t => (t.DataIso, t.Valor, t.Memo)));
        Assert.Empty(doc.Erros);
    }

    [Fact]
    public void Nota_de_criptoativos_do_btg_vira_compra_e_venda_com_a_taxa_rateada()
    {
        // Total value is 36,000.00 (6,000 bought plus 30,000 sold); the net 23,964.00 is 30,000
        // minus 6,000 minus the 36.00 brokerage.
        var pdf = Arquivos.Pdf([
            (40, 800, "NOTA DE NEGOCIAÇÃO DE CRIPTOATIVOS"), (300, 800, "BTG Pactual"),
            (40, 780, "Nº da nota"), (120, 780, "98765"), (200, 780, "Data da operação"), (300, 780, "03/02/2025"),
            (40, 750, "Operação"), (120, 750, "Ativo"), (300, 750, "Quantidade"), (380, 750, "Preço R$"), (460, 750, "Valor R$"),
            (40, 735, "Compra"), (120, 735, "MERCADO BITCOIN S.A. (XBT)"), (300, 735, "0,01000000"), (380, 735, "600.000,00"), (460, 735, "6.000,00"),
            (40, 720, "Venda"), (120, 720, "ETHEREUM (ETH)"), (300, 720, "1,5"), (380, 720, "20.000,00"), (460, 720, "30.000,00"),
            (40, 690, "Corretagem"), (460, 690, "36,00"),
            (40, 675, "Valor líquido"), (460, 675, "23.964,00"),
        ]);
        using var b = new BaseTemporaria();
        var svc = new B3ImportService(b.Conn);

        // This entry point takes already extracted text lines rather than the PDF bytes.
        var previa = svc.AnalisarNotaCripto("nota.pdf", PdfTextoExtractor.Linhas(pdf), "h1");

        // Brokerage is split by value: 36 × 6,000 / 36,000 gives 6 and 36 × 30,000 / 36,000 gives
        // 30; the buy row's ticker in parentheses is expected under a different symbol, so it is
        // mapped rather than copied.
        Assert.Equal([("2025-02-03", DestinoB3.CriptoCompra, "BTC", 0.01m, 600000m, 6000m, 6m), ("2025-02-03", DestinoB3.CriptoVenda, "ETH", 1.5m, 20000m, 30000m, 30m)],
            previa.Itens.Select(i => i.Linha).Select(l => (l.DataIso, l.Destino, l.Ticker, l.Quantidade!.Value, l.PrecoUnitario!.Value, l.Valor!.Value, l.Custos!.Value)));
        Assert.Equal((2, 0), (previa.Importaveis, previa.Erros.Count));
        // A regular stock-note header fed to the crypto reader yields no items and a single error,
        // so the two note kinds are not confused.
        var outro = svc.AnalisarNotaCripto("nota.pdf", PdfTextoExtractor.Linhas(Arquivos.Pdf([(40, 800, "NOTA DE NEGOCIAÇÃO"), (300, 800, "BTG PACTUAL CTVM S.A.")])), "h2");
        Assert.Empty(outro.Itens);
        Assert.StartsWith("este PDF não é uma nota de negociação de criptoativos do BTG", Assert.Single(outro.Erros));
    }

    [Fact]
    public void Extrato_do_btg_com_o_saldo_da_linha_sob_o_cabecalho_do_saldo_nao_o_toma_por_movimento()
    {
        // Here balances share X 420 with the balance header, which places them under that column;
        // only the 500.00 at X 330 counts as a movement.
        var pdf = Arquivos.Pdf([
            (40, 800, "Extrato da Conta Investimento"),
            (40, 740, "Conta corrente - Movimentação"),
            (40, 725, "Data"), (110, 725, "Histórico"), (300, 725, "Movimentação R$"), (420, 725, "Saldo R$"),
            (40, 710, "01/01/2025"), (110, 710, "Saldo Anterior"), (420, 710, "1.000,00"),
            (40, 695, "05/01/2025"), (110, 695, "PIX RECEBIDO FULANO"), (330, 695, "500,00"), (420, 695, "1.500,00"),
            (40, 665, "31/01/2025"), (110, 665, "Saldo Final"), (420, 665, "1.500,00"),
        ]);

        var doc = ExtratoDeArquivo.Reconhecer(pdf, "extrato.pdf")!;

        Assert.Equal(500m, Assert.Single(doc.Transacoes).Valor);
        Assert.Equal(1500m, doc.LedgerBal);
        Assert.Empty(doc.Erros);
    }

    // Extrato de previdência do BTG: o cabeçalho que o reconhece, a tabela do certificado (se
    // houver) e as movimentações de cada fundo, lido pelo mesmo caminho do arquivo importado.
    private static B3Previa LerPrevidencia((double X, double Y, string Texto)[] certificado, params (double X, double Y, string Texto)[] movimentos)
    {
        // The base lives only while the analysis runs; the returned preview holds the results
        // after the connection is closed.
        using var b = new BaseTemporaria();
        // Certificate rows are spliced in between the title at Y 800 and the movements header at Y
        // 600, so an empty certificate array gives a statement with only fund movements.
        return new B3ImportService(b.Conn).Analisar("previdencia.pdf", Arquivos.Pdf([
            (40, 800, "Extrato de Previdência"), (300, 800, "BTG Pactual Vida"),
            .. certificado,
            (40, 600, "MOVIMENTAÇÕES NO PERÍODO"),
            .. movimentos,
        ]));
    }

    [Fact]
    public void Extrato_de_previdencia_do_btg_com_dois_fundos_soma_os_saldos_e_fecha()
    {
        // Each fund block runs from its fund line to its final gross balance: 1,000 + 100 + 10 =
        // 1,110 and 2,000 + 200 + 20 = 2,220.
        var previa = LerPrevidencia([],
            (40, 580, "Fundo de Investimento"), (200, 580, "FUNDO A"),
            (40, 565, "01/01/2025"), (110, 565, "Saldo Bruto Inicial"), (470, 565, "1.000,00"),
            (40, 550, "10/01/2025"), (110, 550, "Contribuição"), (470, 550, "100,00"),
            (40, 535, "Rendimento"), (470, 535, "10,00"),
            (40, 520, "31/01/2025"), (110, 520, "Saldo Bruto Final"), (470, 520, "1.110,00"),
            (40, 490, "Fundo de Investimento"), (200, 490, "FUNDO B"),
            (40, 475, "01/01/2025"), (110, 475, "Saldo Bruto Inicial"), (470, 475, "2.000,00"),
            (40, 460, "10/01/2025"), (110, 460, "Contribuição"), (470, 460, "200,00"),
            (40, 445, "Rendimento"), (470, 445, "20,00"),
            (40, 430, "31/01/2025"), (110, 430, "Saldo Bruto Final"), (470, 430, "2.220,00"));

        Assert.Empty(previa.Erros);
        // The two position values are sorted before comparing, so the test does not depend on the
        // order the funds are emitted in.
        Assert.Equal([1110m, 2220m], previa.Itens.Where(i => i.Linha.Destino == DestinoB3.PosicaoAplicacao).Select(i => i.Linha.Valor!.Value).Order());
    }

    [Fact]
    public void Extrato_de_previdencia_do_btg_com_um_fundo_da_a_posicao_pelo_saldo_liquido_do_certificado()
    {
        // The certificate row shows gross 1,110.00, income-tax rate 15% on a base of 110.00, tax
        // 16.50 and net 1,093.50.
        var previa = LerPrevidencia([
                (40, 700, "Certificado"), (110, 700, "Saldo Bruto"), (180, 700, "Base IR"), (250, 700, "Saldo com IR"),
                (320, 700, "Alíquota"), (390, 700, "Valor Líquido"), (470, 700, "Valor IR"),
                (40, 685, "123456"), (110, 685, "1.110,00"), (180, 685, "110,00"), (250, 685, "1.110,00"),
                (320, 685, "15,00"), (390, 685, "1.093,50"), (470, 685, "16,50"),
            ],
            (40, 580, "Fundo de Investimento"), (200, 580, "FUNDO A"),
            (40, 565, "01/01/2025"), (110, 565, "Saldo Bruto Inicial"), (470, 565, "1.000,00"),
            (40, 550, "10/01/2025"), (110, 550, "Contribuição"), (470, 550, "100,00"),
            (40, 535, "Rendimento"), (470, 535, "10,00"),
            (40, 520, "31/01/2025"), (110, 520, "Saldo Bruto Final"), (470, 520, "1.110,00"));

        var posicao = Assert.Single(previa.Itens, i => i.Linha.Destino == DestinoB3.PosicaoAplicacao).Linha;
        // With one fund the position takes the certificate's net value 1,093.50, while the gross
        // 1,110.00 from the movements is kept alongside it.
        Assert.Equal((1093.50m, 1110m), (posicao.Valor, posicao.ValorBruto));
    }

    // Nota de empréstimo do BTG: o cabeçalho dos contratos, um contrato doador com IRRF retido e o
    // resumo financeiro que o confere.
    private static byte[] NotaDeAluguel() => Arquivos.Pdf([
        (40, 800, "NOTA DE EMPRÉSTIMO"), (300, 800, "BTG Pactual"),
        (40, 770, "Lado"), (90, 770, "Papel"), (150, 770, "Contrato"), (250, 770, "Data de Liquidação"), (400, 770, "Número da Nota"),
        (250, 755, "20/01/2025"), (400, 755, "123456"),
        (40, 720, "Lado"), (90, 720, "Doador"), (200, 720, "Papel:"), (260, 720, "PETR4"), (350, 720, "Contrato:"), (420, 720, "C1"),
        (40, 705, "Abertura:"), (110, 705, "02/01/2025"), (200, 705, "Vencimento:"), (280, 705, "20/01/2025"), (380, 705, "Taxa:"), (430, 705, "1,50%"),
        (40, 690, "Qtd. Original:"), (120, 690, "100"), (200, 690, "Qtd. Atual:"), (280, 690, "0"), (350, 690, "Qtd. Liquidação"), (450, 690, "100"),
        (40, 675, "Remuneração:"), (120, 675, "100,00"), (200, 675, "Emolumentos:"), (290, 675, "0,00"), (350, 675, "I.R.R.F:"), (420, 675, "15,00"),
        (40, 660, "Corret. Execução:"), (140, 660, "5,00"), (200, 660, "Corret. Clearing:"), (300, 660, "1,00"), (350, 660, "Valor Líquido"), (440, 660, "79,00"),
        (40, 600, "Resumo financeiro"),
        (40, 585, "Valor Bruto"), (150, 585, "100,00"), (250, 585, "Emolumentos"), (350, 585, "0,00"),
        (40, 570, "I.R.R.F"), (150, 570, "15,00"), (250, 570, "Execução"), (350, 570, "5,00"),
        (40, 555, "Clearing"), (150, 555, "1,00"), (250, 555, "Valor líquido"), (350, 555, "79,00"),
    ]);

    [Fact]
    public void Nota_de_aluguel_do_btg_nao_toma_o_cabecalho_dos_contratos_por_contrato()
    {
        var erros = new List<string>();
        // The reader returns the contracts and the note summaries as a pair and appends problems
        // to the list passed in.
        var (contratos, _) = BtgNotaAluguelPdf.LerContratos(PdfTextoExtractor.Linhas(NotaDeAluguel()), erros);

        // The column header line at Y 770 also begins with the side label, yet it must not count
        // as a second contract.
        var c = Assert.Single(contratos);
        // The net 79.00 equals remuneration 100.00 minus withholding 15.00, execution 5.00,
        // clearing 1.00 and fees 0.00.
        Assert.Equal(("doador", "PETR4", 100m, 15m, 79m), (c.Lado, c.Ticker, c.Quantidade, c.Irrf, c.Liquido));
        // Only the unreadable-contract error is ruled out here; other messages are checked by the
        // next test.
        Assert.DoesNotContain(erros, e => e.Contains("ilegível"));
    }

    [Fact]
    public void Nota_de_aluguel_do_btg_le_o_irrf_do_resumo_financeiro_e_fecha()
    {
        var erros = new List<string>();
        var (_, notas) = BtgNotaAluguelPdf.LerContratos(PdfTextoExtractor.Linhas(NotaDeAluguel()), erros);

        var resumo = Assert.Single(notas);
        // The summary repeats gross 100, withheld tax 15 and net 79 from the contract, and an
        // empty error list shows that the two agree.
        Assert.Equal((100m, 15m, 79m), (resumo.Bruto, resumo.Irrf, resumo.Liquido));
        Assert.Empty(erros);
    }
}
