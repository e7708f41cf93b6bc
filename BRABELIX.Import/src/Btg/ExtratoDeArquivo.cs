using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Btg;

/// <summary>
/// Porta única de entrada da importação de extratos e faturas em arquivo: recebe o arquivo como veio da instituição e devolve o <see cref="OfxDocument"/> —
/// o mesmo formato normalizado de tudo que o BRABELIX importa. A partir daqui a revisão e a gravação são genéricas.
/// <para>Formatos que hoje se leem: os PDFs de fatura e de extrato reconhecidos (BTG Pactual, Itaú, Nubank e Avenue), o XLS do extrato de conta corrente
/// do BTG Pactual, o XLSX do extrato da conta investimento do BTG Pactual e o CSV genérico; se chegar um desses que ainda não se lê, a mensagem avisa e o
/// usuário tem a alternativa certa na mão.</para>
/// </summary>
public static class ExtratoDeArquivo
{
    /// <summary>Mensagem quando o PDF veio sem texto: imagem escaneada (ou impressão em imagem) — o BRABELIX não lê imagem.</summary>
    public const string PdfSemTexto = "o PDF não tem texto: é uma imagem (uma digitalização ou uma impressão em imagem), e o BRABELIX não lê imagem; baixe o documento em PDF de novo, direto da instituição, e importe esse arquivo. Se for o extrato de uma previdência, digite o saldo em Investimentos › Previdência (PGBL/VGBL), em «Registrar o plano»";

    /// <summary>
    /// Both checks demand more than four bytes, so a file of four bytes or fewer is never taken for
    /// PDF or ZIP; the ZIP test reads the local-file-header signature that every .xlsx opens with.
    /// </summary>
    public static bool EhPdf(byte[] b) => b.Length > 4 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F';
    public static bool EhZip(byte[] b) => b.Length > 4 && b[0] == 'P' && b[1] == 'K' && b[2] == 3 && b[3] == 4;

    /// <summary>
    /// Reconhece e lê um arquivo; <c>null</c> quando não for de nenhum destes leitores (aí vale o caminho antigo de OFX/CSV/B3).
    /// <para><paramref name="leitorDePdf"/> substitui a extração das linhas do PDF (por padrão <see cref="PdfTextoExtractor.Linhas"/>): é a costura
    /// que deixa o reconhecimento do PDF coberto pelos testes automatizados.</para>
    /// </summary>
    public static OfxDocument? Reconhecer(byte[] bytes, string nomeArquivo, Func<byte[], IReadOnlyList<LinhaDeTexto>>? leitorDePdf = null)
    {
        // The order of the tests matters: the magic numbers are checked before the text sniff, so
        // a binary file never reaches the CSV decoder.
        if (EhPdf(bytes))
        {
            // The optional reader lets tests feed lines without a real PDF; without it the default
            // extractor is used.
            var linhas = (leitorDePdf ?? PdfTextoExtractor.Linhas)(bytes);
            // No lines at all means the PDF carries no text layer, so the message points to a
            // scanned image rather than to an unknown layout.
            if (linhas.Count == 0) return Vazio(PdfSemTexto);
            // Recognisers run in a fixed order and the first match wins; a more generic test
            // placed earlier would capture a layout meant for a later reader.
            if (FaturaBtgPdf.EhFatura(linhas)) return FaturaBtgPdf.Ler(linhas, nomeArquivo);
            if (Avenue.AvenueBankingPdf.EhExtrato(linhas)) return Avenue.AvenueBankingPdf.Ler(linhas, nomeArquivo);
            if (Itau.ItauExtratoPdf.EhExtrato(linhas)) return Itau.ItauExtratoPdf.Ler(linhas, nomeArquivo);
            if (Itau.ItauFaturaPdf.EhFatura(linhas)) return Itau.ItauFaturaPdf.Ler(linhas, nomeArquivo);
            if (Nubank.NubankExtratoPdf.EhExtrato(linhas)) return Nubank.NubankExtratoPdf.Ler(linhas, nomeArquivo);
            if (Nubank.NubankFaturaPdf.EhFatura(linhas)) return Nubank.NubankFaturaPdf.Ler(linhas, nomeArquivo);
            if (BtgExtratoPdf.EhExtrato(linhas)) return BtgExtratoPdf.Ler(linhas, nomeArquivo);
            return Vazio("o PDF não é uma fatura nem um extrato que o BRABELIX reconhece (hoje: a fatura do cartão do BTG Pactual, do Itaú e do Nubank, o extrato mensal do Itaú, o extrato da conta do Nubank, o extrato da conta investimento do BTG Pactual e o extrato da conta em dólar da Avenue); a nota de corretagem entra em Importar nota de corretagem");
        }
        // OLE2 is checked before ZIP because the legacy .xls is a compound file, not a ZIP
        // container.
        if (Planilha.XlsBiffMinimo.EhOle2(bytes))
        {
            // Um .xls que esta leitura não sabe tratar — danificado de verdade ou de um formato raro do BIFF — não pode vazar uma exceção crua
            // ao usuário: diz de novo como se salva, como o XLSX abaixo
            IReadOnlyList<string[]> linhasXls;
            try { linhasXls = Planilha.XlsBiffMinimo.LerPrimeiraAba(bytes); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return Vazio(PlanilhaDanificada(".xls")); }
            if (ExtratoBtgXls.EhExtrato(linhasXls)) return ExtratoBtgXls.Ler(linhasXls, nomeArquivo);
            return Vazio("a planilha .xls não é o extrato de conta corrente do BTG Pactual, a única planilha .xls que o BRABELIX lê hoje (o cabeçalho «Data e hora · Categoria · Transação · Descrição · Valor»); de outra instituição, importe o OFX ou o CSV do mesmo período");
        }
        if (EhZip(bytes))
        {
            // Mesma regra do .xls: um .xlsx que não abre (truncado, danificado ou outro formato que só imita a assinatura do contêiner) sai com
            // a mensagem de planilha danificada, não com a exceção
            IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas;
            try { abas = B3.XlsxMinimo.LerAbas(bytes); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return Vazio(PlanilhaDanificada(".xlsx")); }
            if (ExtratoBtgXlsx.EhExtratoDaContaInvestimento(abas)) return ExtratoBtgXlsx.Ler(abas, nomeArquivo);
            return Vazio("a planilha .xlsx não é o «Extrato da Conta Investimento» do BTG Pactual (a planilha da B3 entra em Importar planilha da B3)");
        }
        // Text that is OFX is excluded here and falls through to null, so the older OFX path still
        // handles it.
        if (Csv.ExtratoCsvGenerico.EhTexto(bytes))
        {
            var texto = Ofx.EncodingDetector.DecodificarReal(bytes);
            if (!Csv.ExtratoCsvGenerico.EhOfx(texto) && Csv.ExtratoCsvGenerico.EhCsv(texto)) return Csv.ExtratoCsvGenerico.Ler(texto, nomeArquivo);
        }
        // Null means "not ours", unlike the documents with an error, which mean "recognised but
        // unreadable".
        return null;
    }

    /// <summary>O arquivo com a extensão certa mas que esta leitura não consegue tratar: em vez de «esse formato não serve», sai o conselho que conserta o caso comum.</summary>
    public static string PlanilhaDanificada(string extensao) => $"o arquivo não é uma planilha {extensao} legível (está incompleto, danificado ou é outro tipo de arquivo com a extensão trocada): abra-o no Excel, salve de novo e importe esse arquivo";

    /// <summary>
    /// An error document has no account, currency or dates, an empty transaction list and the
    /// single message as its only warning.
    /// </summary>
    private static OfxDocument Vazio(string erro) => new(null, null, null, null, null, null, [], [erro]);

    // ---- primitivas partilhadas pelos leitores de PDF ----
    internal static string Hash(string prefixo, params string?[] partes) =>
        prefixo + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", partes.Select(p => (p ?? "").Trim())))), 0, 8).ToLowerInvariant();

    /// <summary>
    /// Invariant culture keeps ISO dates and dot-decimal amounts stable whatever the machine
    /// culture, because both feed the ids.
    /// </summary>
    internal static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    internal static string Dinheiro(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Ids estáveis em ordem de documento: as repetições da mesma chave entram no hash com o número da ocorrência.</summary>
    internal sealed class Contador(string prefixo)
    {
        /// <summary>
        /// Ordinal comparison: keys differing only in case or culture rules count as different
        /// occurrences.
        /// </summary>
        private readonly Dictionary<string, int> _n = new(StringComparer.Ordinal);
        public string Id(params string[] partes)
        {
            // Example: two identical purchases on the same day yield occurrence numbers 0 and 1,
            // so they get distinct but repeatable ids when the same file is read again.
            var chave = string.Join("|", partes);
            var n = _n.TryGetValue(chave, out var v) ? v : 0;
            _n[chave] = n + 1;
            // Only the first 8 bytes of the SHA-256 are kept, giving 16 hex characters after the
            // prefix.
            return Hash(prefixo, chave, n.ToString(CultureInfo.InvariantCulture));
        }
    }
}
