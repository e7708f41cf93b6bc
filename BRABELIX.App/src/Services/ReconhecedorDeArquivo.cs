using BRABELIX.Import.Avenue;
using BRABELIX.Import.B3;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Csv;
using BRABELIX.Import.Itau;
using BRABELIX.Import.Nubank;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;
using BRABELIX.Import.Planilha;

namespace BRABELIX.App.Services;

/// <summary>Reconhece, pelo conteúdo, que tipo de arquivo foi dado ao app.</summary>
public static class ReconhecedorDeArquivo
{
    /// <summary>A declaração do imposto.</summary>
    public const string Dec = "tela.import-dec";

    /// <summary>O extrato: OFX e CSV qualquer, a planilha do BTG e a fatura do cartão do BTG.</summary>
    public const string Extrato = "tela.import-ofx";

    /// <summary>O que a B3 mostra na área do investidor: a movimentação, os proventos e a posição.</summary>
    public const string B3 = "tela.import-b3";

    /// <summary>O que a Avenue mostra da corretora nos Estados Unidos: extrato e câmbio em CSV, extrato mensal, relatório anual e nota de corretagem em PDF.</summary>
    public const string Exterior = "tela.import-avenue";

    /// <summary>O que a corretora manda como nota de corretagem, no papel ou no PDF que o substitui.</summary>
    public const string Nota = "tela.import-nota";

    /// <summary>A planilha do orçamento (as categorias por mês), para escolher onde cada coluna entra.</summary>
    public const string Planilha = "tela.import-planilha";

    /// <summary>O nome dado à nota que o reconhecedor mandar caber por sobra de PDF.</summary>
    public const string NomeDaNotaPorSobra = "nota de corretagem (PDF)";

    /// <summary>
    /// Diz por que uma planilha (um pacote ZIP por dentro) não é uma de que o app lê um orçamento.
    /// Devolve <see langword="null"/> se o arquivo não é uma planilha lida por dentro, ou se não
    /// há por que avisar; se houver, devolve o motivo.
    /// </summary>
    public static string? PorQueNaoLe(byte[] bytes)
    {
        // Only a ZIP package is opened as a workbook; any other content yields null at once, so a
        // PDF or text file never produces a warning here.
        if (!ExtratoDeArquivo.EhZip(bytes))
        {
            return null;
        }

        try
        {
            // The reason comes from the sheets read in full; a null from the check means the
            // workbook holds enough months or there is nothing to warn about.
            return GradeDaPlanilha.PoucosMeses(XlsxMinimo.LerAbas(bytes));
        }
        catch (Exception)
        {
            // Uma planilha que não abre não é motivo para derrubar o app.
            return null;
        }
    }

    /// <param name="bytes">O conteúdo do arquivo.</param>
    /// <param name="nomeArquivo">O nome dele.</param>
    /// <returns>A rota da Tela que o reconhece, ou <see langword="null"/> se não é um arquivo do BRABELIX.</returns>
    public static TipoDeArquivo? Reconhecer(byte[] bytes, string nomeArquivo)
    {
        // An empty file matches no format, and the IRPF test below reads four bytes, so it must be
        // ruled out first.
        if (bytes.Length == 0)
        {
            return null; // nada a ler
        }

        // 1. A declaração do imposto, que começa pelas letras IRPF.
        if (bytes.Length > 4 && System.Text.Encoding.Latin1.GetString(bytes, 0, 4) == "IRPF")
        {
            // Latin1 maps each byte to one character, so the four leading bytes compare directly
            // with the letters, whatever the file's real encoding.
            return new TipoDeArquivo(Dec, "declaração do IRPF (.DEC)");
        }

        // 2. O PDF. Cada leitor diz se o texto é dele; o que nenhum reconhece fica com o leitor da nota.
        if (ExtratoDeArquivo.EhPdf(bytes))
        {
            IReadOnlyList<LinhaDeTexto> nota;
            // A PDF whose text cannot be extracted is still routed to a screen rather than
            // rejected, so the user sees why it failed there.
            try
            {
                nota = PdfTextoExtractor.Linhas(bytes);
            }
            catch (InvalidOperationException exn) when (exn.Message == "o PDF está protegido por senha ou danificado: abra-o, salve (ou imprima em PDF) sem a senha e importe esse arquivo")
            {
                // This match depends on the exact message text thrown by the extractor; if that
                // wording changes, a locked PDF falls through to the catch below and opens as a
                // brokerage note.
                return new TipoDeArquivo(Extrato, "PDF protegido por senha ou danificado");
            }
            catch
            {
                return new TipoDeArquivo(Nota, "PDF (lido como nota de corretagem)");
            }

            // A posição da B3 não traz texto que se leia em linhas.
            if (nota.Count == 0 && B3PosicaoPdf.EhPosicao(bytes))
            {
                return new TipoDeArquivo(B3, "extrato de posição da B3 (PDF)");
            }
            if (nota.Count == 0)
            {
                return new TipoDeArquivo(Extrato, "PDF sem texto (imagem)");
            }
            // Order matters from here on: each check returns on the first match, so a narrower
            // recognizer placed after a broader one that also accepts its text would never be
            // reached.
            if (FaturaBtgPdf.EhFatura(nota))
            {
                return new TipoDeArquivo(Extrato, "fatura do cartão (PDF)");
            }
            if (BtgNotaCripto.EhNotaDeCripto(nota))
            {
                return new TipoDeArquivo(B3, "nota de negociação de criptoativos (BTG Pactual, PDF)");
            }
            if (BtgEuaPdf.EhExtrato(nota))
            {
                return new TipoDeArquivo(Exterior, "extrato de corretora no exterior (BTG EUA, PDF)");
            }
            if (BtgEuaPdf.EhNota(nota))
            {
                return new TipoDeArquivo(Exterior, "nota de corretagem do BTG EUA (PDF)");
            }
            if (AvenuePdf.EhExtratoMensal(nota) || AvenuePdf.EhRelatorioAnual(nota))
            {
                return new TipoDeArquivo(Exterior, "extrato de corretora no exterior (Avenue, PDF)");
            }
            if (AvenueNotaPdf.EhNota(nota))
            {
                return new TipoDeArquivo(Exterior, "nota de corretagem da Avenue (PDF)");
            }
            if (AvenueCambioPdf.EhRecibo(nota))
            {
                return new TipoDeArquivo(Exterior, "recibo de câmbio da Avenue (PDF)");
            }
            if (AvenueBankingPdf.EhExtrato(nota))
            {
                return new TipoDeArquivo(Extrato, "extrato da conta em dólar da Avenue (PDF)");
            }
            if (ItauExtratoPdf.EhExtrato(nota))
            {
                return new TipoDeArquivo(Extrato, "extrato mensal do Itaú (PDF)");
            }
            if (ItauFaturaPdf.EhFatura(nota))
            {
                return new TipoDeArquivo(Extrato, "fatura do cartão do Itaú (PDF)");
            }
            if (NubankExtratoPdf.EhExtrato(nota))
            {
                return new TipoDeArquivo(Extrato, "extrato da conta do Nubank (PDF)");
            }
            if (NubankFaturaPdf.EhFatura(nota))
            {
                return new TipoDeArquivo(Extrato, "fatura do cartão do Nubank (PDF)");
            }
            if (BtgExtratoPdf.EhExtrato(nota))
            {
                return new TipoDeArquivo(Extrato, "extrato da conta investimento do BTG Pactual (PDF)");
            }
            if (NubankCaixinhasPdf.EhExtrato(nota))
            {
                return new TipoDeArquivo(B3, "extrato das caixinhas do Nubank (PDF)");
            }
            if (BtgPrevidenciaPdf.EhExtrato(nota))
            {
                return new TipoDeArquivo(B3, "extrato de previdência do BTG Pactual (PDF)");
            }
            if (ItauPosicaoPdf.EhPosicao(nota))
            {
                return new TipoDeArquivo(B3, "posição dos fundos do Itaú (PDF)");
            }
            if (BtgNotaAluguelPdf.EhNota(nota))
            {
                return new TipoDeArquivo(B3, "nota de empréstimo de ações do BTG Pactual (PDF)");
            }
            // Any PDF with text that no recognizer claims goes to the note reader, so Reconhecer
            // never returns null for a readable PDF.
            return new TipoDeArquivo(Nota, NomeDaNotaPorSobra);
        }

        // 3. A planilha do Excel antigo (.xls).
        if (XlsBiffMinimo.EhOle2(bytes))
        {
                // Every OLE2 file is taken as a statement spreadsheet without looking inside, so
                // any legacy Office document arriving here opens the statement screen.
                return new TipoDeArquivo(Extrato, "extrato de conta (planilha .xls)");
        }

        // 4. Um arquivo ZIP por dentro: as planilhas .xlsx.
        if (ExtratoDeArquivo.EhZip(bytes))
        {
            // The workbook is opened up to twice, once for all sheets and once for the first; a
            // read failure in either ends in the catch below.
            try
            {
                IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas = XlsxMinimo.LerAbas(bytes);

                if (ExtratoBtgXlsx.EhExtratoDaContaInvestimento(abas))
                {
                    return new TipoDeArquivo(Extrato, "extrato da conta investimento (planilha .xlsx)");
                }

                // As planilhas da B3 se reconhecem pelo cabeçalho da primeira aba.
                IReadOnlyList<string[]> primeira = XlsxMinimo.LerPrimeiraAba(bytes);
                // A workbook with an empty first sheet skips the B3 header tests rather than
                // indexing row zero.
                if (primeira.Count > 0)
                {
                    if (B3Movimentacao.EhMovimentacao(primeira[0]) || B3Movimentacao.EhProventos(primeira[0]) || B3PosicaoPdf.EhPlanilhaDePosicao(primeira[0]))
                    {
                        return new TipoDeArquivo(B3, "planilha da B3 (.xlsx)");
                    }
                }

                // The budget grid is tested last so that a BTG or B3 workbook that also has a
                // month grid still opens its own screen.
                if (GradeDaPlanilha.TemGrade(abas))
                {
                    return new TipoDeArquivo(Planilha, "a sua planilha de orçamento (as categorias por mês, .xlsx)");
                }
            }
            catch
            {
            }

            // A ZIP that matches none of the workbooks, or that fails to open, is reported as not
            // a BRABELIX file instead of falling to the text checks.
            return null;
        }

        // 5. Um arquivo de texto: OFX, CSV de qualquer banco, e o extrato e o câmbio da Avenue em CSV.
        if (ExtratoCsvGenerico.EhTexto(bytes))
        {
            string texto = EncodingDetector.DecodificarReal(bytes);
            // OFX is tested on the whole text before the header-based checks, since its first line
            // is not a CSV header.
            if (ExtratoCsvGenerico.EhOfx(texto))
            {
                return new TipoDeArquivo(Extrato, "extrato OFX");
            }

            // The first line is split only on the newline, so with CRLF endings it keeps a
            // trailing carriage return, which the Avenue header checks receive as-is.
            string cabecalho = texto.Split('\n').FirstOrDefault() ?? "";
            if (AvenueCsv.EhExtrato(cabecalho) || AvenueCsv.EhCambio(cabecalho))
            {
                return new TipoDeArquivo(Exterior, "extrato de corretora no exterior (Avenue, CSV)");
            }

            // The generic CSV check comes after Avenue so that an Avenue export, which is also
            // CSV, opens the foreign broker screen.
            if (ExtratoCsvGenerico.EhCsv(texto))
            {
                return new TipoDeArquivo(Extrato, "extrato de conta (CSV)");
            }
        }
        // Text that is neither OFX nor CSV, and binary formats not recognized above, all end here
        // as null.
        return null;
    }

    /// <summary>As rotas das Telas que recebem arquivos pela porta única.</summary>
	public static readonly IReadOnlySet<string> RotasDaPortaUnica = new HashSet<string>(StringComparer.Ordinal)
    {
        Dec,
        Extrato,
        B3,
        Exterior,
        Nota,
        Planilha,
    };

    /// <summary>O que o app sabe importar, para mostrar a quem o usa.</summary>
    public static readonly IReadOnlyList<string> OQueOGfp360Le = new[]
    {
        "A declaração do IRPF do ano passado (.DEC)",
        "Extrato de conta: OFX (qualquer instituição), CSV com data, descrição e valor, e o extrato da conta do BTG Pactual (.xls)",
        "Fatura do cartão em PDF: BTG Pactual, Itaú e Nubank",
        "Extrato de conta em PDF: o extrato mensal do Itaú, o extrato da conta do Nubank e o extrato da conta investimento do BTG Pactual",
        "Extrato da conta investimento do BTG Pactual (.xlsx)",
        "Planilha da área do investidor da B3 (.xlsx): movimentação e proventos",
        "Extrato de posição da área do investidor da B3 (PDF), como a custódia de um dia",
        "Extrato de corretora no exterior: Avenue (extrato e câmbio em CSV; extrato mensal, relatório anual, nota de corretagem e recibo de câmbio em PDF) e BTG EUA (extrato mensal em PDF)",
        "Extrato da conta em dólar da Avenue (PDF)",
        "Nota de corretagem em PDF (padrão Sinacor, o das corretoras brasileiras)",
        "Nota de negociação de criptoativos do BTG Pactual (PDF)",
        "Investimentos em PDF: o extrato das caixinhas do Nubank, o extrato de previdência do BTG Pactual, a posição dos fundos do Itaú e a nota de empréstimo de ações (aluguel) do BTG Pactual",
        "A sua planilha de orçamento (.xlsx): as categorias nas linhas e os meses nas colunas, como a planilha anual do Meu Bolso em Dia",
    };
}
