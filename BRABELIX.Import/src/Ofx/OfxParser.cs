/*
 * Parses a bank's OFX export into an OfxDocument. The bytes are decoded to text, and header fields
 * are read from the first occurrence of each tag. Each transaction block is then cut out and
 * parsed separately. A file naming more than one distinct account ID returns no transactions and a
 * single error. A failed transaction becomes a numbered error message instead of aborting the
 * parse, and a transaction list that opens but never closes adds a truncation warning.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Data.Infra;

namespace BRABELIX.Import.Ofx;

/// <summary>
/// Lê o OFX que o banco exporta. Um extrato que traz mais de uma conta não
/// é importado: o banco deve exportar um arquivo por conta.
/// </summary>
public sealed class OfxParser
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes; the error message divides back down to report 64 MB.
    /// </summary>
    public const long CapBytes = 64L * 1024 * 1024;

    public const string ArquivoCortado = "O arquivo parece cortado: a lista de movimentações não termina. Podem faltar linhas; baixe o extrato de novo na instituição antes de importar.";

    private readonly TimedExecutor _timing;
    public OfxParser(TimedExecutor? timing = null) { _timing = timing ?? new(null); }

    public OfxDocument Parse(byte[] bytes) => _timing.Run("Ofx.Parse", () =>
    {
        if (bytes.Length > CapBytes)
            throw new InvalidOperationException($"Arquivo OFX excede o limite de {CapBytes / 1024 / 1024} MB.");

        var texto = EncodingDetector.DecodificarReal(bytes);
        var erros = new List<string>();

        // The first BANKID in the file wins; when it is missing or blank but a credit-card account
        // block exists, the bank is recorded as CARTAO.
        var banco   = Campo(texto, "BANKID");
        if (string.IsNullOrWhiteSpace(banco) && texto.IndexOf("<CCACCTFROM>", StringComparison.OrdinalIgnoreCase) >= 0)
            banco = "CARTAO";
        var conta   = Campo(texto, "ACCTID");

        // The lazy scan stops at the block's closing tag, so it never takes an ACCTID from a later
        // block; IDs are trimmed, blanks dropped and duplicates merged, so one account repeated
        // counts once.
        var contas = Regex.Matches(texto,
                "<(?:BANK|CC)ACCTFROM>(?:(?!</(?:BANK|CC)ACCTFROM>).)*?<ACCTID>\\s*([^<\\r\\n]+)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(m => m.Groups[1].Value.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (contas.Count > 1)
            return new OfxDocument(banco, conta, Campo(texto, "CURDEF"), null, null, null, Array.Empty<OfxTransacao>(),
                new[] { $"o arquivo traz {contas.Count} contas ({string.Join(", ", contas)}): exporte do banco uma conta por vez e importe cada arquivo na conta dele" });

        var moeda   = Campo(texto, "CURDEF");
        var de      = DataIso(Campo(texto, "DTSTART"));
        var ate     = DataIso(Campo(texto, "DTEND"));
        var saldo   = LedgerBal(texto);

        var lista = new List<OfxTransacao>();
        var i = 0; var n = 0;
        // Both caches start at -2, meaning not yet searched, because -1 is IndexOf's not-found
        // answer and Cached keeps it for good.
        var idxFim = -2; var idxFimLista = -2;
        while (true)
        {
            var ini = texto.IndexOf("<STMTTRN>", i, StringComparison.OrdinalIgnoreCase);
            if (ini < 0) break;
            var apos   = ini + "<STMTTRN>".Length;
            var fimTrn = Cached("</STMTTRN>", ref idxFim, apos);
            var fimLst = Cached("</BANKTRANLIST>", ref idxFimLista, apos);
            var prox   = texto.IndexOf("<STMTTRN>", apos, StringComparison.OrdinalIgnoreCase);
            // The earliest of the closing tag, the list's closing tag or the next opening tag ends
            // the block, so a transaction without a closing tag still stops at the next one; if
            // none is found, the block runs to the end of the text.
            var fim    = new[] { fimTrn, fimLst, prox }.Where(p => p >= 0).DefaultIfEmpty(-1).Min();

            var bloco = fim < 0 ? texto[ini..] : texto[ini..fim];
            // After a </STMTTRN> the search resumes one past its '<'; after any other boundary it
            // resumes on the boundary itself, so a following <STMTTRN> is found at once.
            i = fim < 0 ? texto.Length : (fim == fimTrn ? fim + 1 : fim);
            n++;
            // Every block increments n, even one that fails, so the numbers in messages match the
            // order of blocks in the file.
            try { lista.Add(ParseTrn(bloco)); }
            catch (FormatException ex) { erros.Add($"Linha {n} do arquivo: {ex.Message}"); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { erros.Add($"Linha {n} do arquivo: não foi lida"); }
        }
        if (texto.IndexOf("<BANKTRANLIST>", StringComparison.OrdinalIgnoreCase) >= 0
            && texto.IndexOf("</BANKTRANLIST>", StringComparison.OrdinalIgnoreCase) < 0)
            erros.Add(ArquivoCortado);

        return new OfxDocument(banco, conta, moeda, saldo, de, ate, lista, erros);

        // IndexOf do corpo é a passagem mais cara e a mais repetida: com o
        // corpo abaixo de onde já foi buscado, a resposta não muda.
        int Cached(string tag, ref int cache, int de) =>
            cache == -1 || cache >= de ? cache : (cache = texto.IndexOf(tag, de, StringComparison.OrdinalIgnoreCase));
    });

    private static OfxTransacao ParseTrn(string bloco)
    {
        var tipo = Campo(bloco, "TRNTYPE") ?? "OTHER";
        var raw  = Campo(bloco, "TRNAMT") ?? throw new FormatException("falta o valor");
        if (!ValorOfx(raw, out var valor))
            throw new FormatException("o valor não é um número («" + (raw.Length <= 40 ? raw : raw[..40] + "…") + "»)");
        var data = DataIso(Campo(bloco, "DTPOSTED")) ??
                   throw new FormatException("a data falta ou não existe no calendário");
        var fit  = Campo(bloco, "FITID") ?? "";

        var memo   = Campo(bloco, "MEMO");
        var doc    = Campo(bloco, "CHECKNUM");

        return new OfxTransacao(tipo, data, valor, fit, memo, doc, null, null, null, null, null);
    }

    /// <summary>
    /// The value runs from the opening tag to the next '&lt;' or the end of the text, so it reads
    /// both closed and unclosed tags; "&lt;TRNAMT&gt; -12.50\n&lt;/TRNAMT&gt;" gives "-12.50", and
    /// an empty value gives null.
    /// </summary>
    private static string? Campo(string s, string tag)
    {
        var abre = "<" + tag + ">";
        var p = s.IndexOf(abre, StringComparison.OrdinalIgnoreCase);
        if (p < 0) return null;
        var ini = p + abre.Length;
        var fim = s.IndexOf('<', ini);
        if (fim < 0) fim = s.Length;
        var v = s[ini..fim].Trim();
        return v.Length == 0 ? null : v;
    }

    private static decimal? LedgerBal(string s)
    {
        var led = s.IndexOf("<LEDGERBAL>", StringComparison.OrdinalIgnoreCase);
        // Without LEDGERBAL, the first BALAMT anywhere in the file is used.
        var p = Campo(led < 0 ? s : s[led..], "BALAMT");
        return p != null && ValorOfx(p, out var d) ? d : null;
    }

    /// <summary>
    /// Commas become points, so "-12,50" reads as -12.50, but "1.234,56" becomes "1.234.56" and
    /// fails, because thousands separators are not allowed.
    /// </summary>
    internal static bool ValorOfx(string raw, out decimal valor) =>
        decimal.TryParse(raw.Trim().Replace(',', '.'),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out valor);

    private static string? DataIso(string? raw)
    {
        // O OFX manda YYYYMMDD[HHMMSS[.XXXTZ]]; basta o prefixo de oito.
        if (raw is null || raw.Length < 8) return null;
        // Only the first eight characters count, so time and zone suffixes are ignored; an
        // impossible day such as the thirtieth of February, or a year outside 1900–2100, gives
        // null.
        var corpo = raw.AsSpan(0, 8);
        return DateTime.TryParseExact(corpo, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
               && d.Year is >= 1900 and <= 2100
               ? $"{corpo[..4]}-{corpo[4..6]}-{corpo[6..]}" : null;
    }
}
