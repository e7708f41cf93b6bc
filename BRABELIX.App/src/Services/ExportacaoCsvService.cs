/*
 * Writes the ledger entries and the current portfolio as two semicolon-separated CSV files, and
 * writes one OFX bank statement for each account that has entries. Both exporters take their file
 * names from NomeDoArquivo, so every file in one run carries the same timestamp taken from
 * momento. In the CSV path, Tudo runs the queries and Gravar writes the header and the rows and
 * counts the rows. Values are stored as invariant text and are parsed back before they are
 * formatted.
 */
using System.Globalization;
using System.Text;
using Dapper;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A exportação em CSV (padrão aberto, para o Excel, o Google Planilhas e o LibreOffice): os
/// lançamentos e a posição da carteira, separados por ponto e vírgula, com vírgula decimal e em UTF-8.
/// </summary>
public sealed class ExportacaoCsvService
{
    /// <summary>
    /// Br gives the comma decimal that pt-BR spreadsheets read as a number. Inv is used for file
    /// names, OFX amounts and parsing the stored text.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly SqliteConnection _conn;

    public ExportacaoCsvService(SqliteConnection conn) => _conn = conn;

    /// <summary>Um campo do CSV: entre aspas quando leva separador, aspas ou quebra de linha.</summary>
    internal static string Campo(string? texto)
    {
        var t = texto ?? "";
        // Fields get RFC 4180-style quoting, with inner quotes doubled: a;b becomes "a;b", and Ana
        // "Bia" becomes "Ana ""Bia""".
        return t.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t;
    }

    /// <summary>
    /// The name has the form brabelix-&lt;que&gt;-yyyyMMdd-HHmmss.&lt;extensao&gt;, to the second.
    /// </summary>
    internal static string NomeDoArquivo(string pasta, string que, DateTimeOffset momento, string extensao) =>
        Path.Combine(pasta, $"brabelix-{que}-{momento.ToString("yyyyMMdd-HHmmss", Inv)}.{extensao}");

    private static int Gravar(string caminho, string cabecalho, IEnumerable<string> linhas)
    {
        var n = 0;
        // UTF8Encoding(true) writes a byte-order mark so Excel detects UTF-8. With false as the
        // second argument, an existing file of the same name is overwritten.
        using var w = new StreamWriter(caminho, false, new UTF8Encoding(true));
        w.WriteLine(cabecalho);
        // Only data lines are counted, so a file with just the header reports 0.
        foreach (var l in linhas) { w.WriteLine(l); n++; }
        return n;
    }

    /// <summary>Grava os dois arquivos na pasta e devolve o que gerou (um arquivo pode sair vazio, só com o cabeçalho).</summary>
    public IReadOnlyList<ArquivoExportado> Tudo(string pasta, DateTimeOffset momento)
    {
        Directory.CreateDirectory(pasta);
        var lancamentos = NomeDoArquivo(pasta, "lancamentos", momento, "csv");
        // The query is enumerated lazily inside Gravar. A valor that fails to parse throws there,
        // after the header and the earlier lines are already written. For example, stored -1234.5
        // becomes -1234,50.
        var nLanc = Gravar(lancamentos, "data;conta;categoria;descricao;valor",
            _conn.Query<(string Data, string Conta, string? Categoria, string? Descricao, string Valor)>(
                    "SELECT l.data, c.nome, cat.nome, l.descricao, l.valor FROM lancamento l JOIN conta c ON c.id = l.conta_id "
                    + "LEFT JOIN categoria cat ON cat.id = l.categoria_id ORDER BY l.data, l.id")
                .Select(x => string.Join(";", x.Data, Campo(x.Conta), Campo(x.Categoria), Campo(x.Descricao),
                    decimal.Parse(x.Valor, NumberStyles.Number, Inv).ToString("0.00", Br))));

        var carteira = NomeDoArquivo(pasta, "carteira", momento, "csv");
        var posicoes = new PosicaoService(_conn);
        var hoje = momento.ToString("yyyy-MM-dd", Inv);
        var linhas = new List<string>();
        foreach (var a in new AtivoRepository(_conn).Listar().OrderBy(a => a.Ticker, StringComparer.Ordinal))
        {
            BRABELIX.Data.Domain.Posicao p;
            // The position is taken at the date of momento. An asset whose position cannot be
            // computed is left out instead of failing the export.
            try { p = posicoes.PosicaoDeTodos(a.Id, hoje); }
            catch (BRABELIX.Data.Domain.PosicaoInsuficienteException) { continue; }
            if (p.Quantidade == 0m) continue;
            // Quantity keeps up to 8 decimals without trailing zeros. The average price shows at
            // least 2 and up to 8 decimals.
            linhas.Add(string.Join(";", Campo(a.Ticker), Campo(a.Classe), p.Quantidade.ToString("0.########", Br),
                p.PrecoMedio.ToString("0.00######", Br), p.CustoTotal.ToString("0.00", Br)));
        }
        var nCart = Gravar(carteira, "ticker;classe;quantidade;preco_medio;custo", linhas);

        // The singular label is used only for exactly one line, so 0 and 2 both take the plural.
        return
        [
            new ArquivoExportado(lancamentos, nLanc, nLanc == 1 ? "lançamento" : "lançamentos"),
            new ArquivoExportado(carteira, nCart, nCart == 1 ? "posição da carteira" : "posições da carteira"),
        ];
    }
}

/// <summary>
/// A exportação em OFX: um extrato por conta com lançamentos, no formato que as instituições emitem
/// (OFX 1.02, SGML), para outro programa de finanças importar. As posições de investimento não vão.
/// </summary>
public sealed class ExportacaoOfxService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly SqliteConnection _conn;

    public ExportacaoOfxService(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// &amp; is replaced first so the entities produced by the later replaces are not escaped
    /// again. Line breaks become spaces so MEMO stays on one line.
    /// </summary>
    private static string Texto(string? t) => (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>Grava um .ofx por conta com lançamentos e devolve o que gerou.</summary>
    public IReadOnlyList<ArquivoExportado> Todas(string pasta, DateTimeOffset momento)
    {
        Directory.CreateDirectory(pasta);
        var saida = new List<ArquivoExportado>();
        var agora = momento.ToString("yyyyMMddHHmmss", Inv);
        foreach (var conta in new ContaRepository(_conn).Listar())
        {
            var lancamentos = _conn.Query<(long Id, string Data, string Valor, string? Descricao)>(
                "SELECT id, data, valor, descricao FROM lancamento WHERE conta_id=@id ORDER BY data, id", new { id = conta.Id }).ToList();
            // Accounts without entries produce no file and no result item.
            if (lancamentos.Count == 0) continue;
            // Every character that is not a letter or digit becomes a hyphen, and edge hyphens are
            // trimmed: "Conta Corrente!" becomes "Conta-Corrente".
            var nomeSeguro = new string(conta.Nome.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            var caminho = ExportacaoCsvService.NomeDoArquivo(pasta, $"conta-{conta.Id}-{nomeSeguro}", momento, "ofx");
            // The ledger balance is the sum of all the account's entries.
            var saldo = lancamentos.Sum(l => decimal.Parse(l.Valor, NumberStyles.Number, Inv));
            var sb = new StringBuilder();
            // The OFX 1.02 header is key:value lines followed by a blank line before the SGML
            // body. In the body, leaf elements have no closing tags.
            sb.Append("OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\nSECURITY:NONE\nENCODING:UTF-8\nCHARSET:NONE\nCOMPRESSION:NONE\nOLDFILEUID:NONE\nNEWFILEUID:NONE\n\n");
            sb.Append("<OFX>\n<SIGNONMSGSRSV1><SONRS><STATUS><CODE>0<SEVERITY>INFO</STATUS>")
              .Append($"<DTSERVER>{agora}<LANGUAGE>POR</SONRS></SIGNONMSGSRSV1>\n");
            sb.Append("<BANKMSGSRSV1><STMTTRNRS><TRNUID>1<STATUS><CODE>0<SEVERITY>INFO</STATUS><STMTRS>")
              .Append($"<CURDEF>{conta.Moeda}<BANKACCTFROM><BANKID>0000<ACCTID>{conta.Id}<ACCTTYPE>{(conta.Tipo == "poupanca" ? "SAVINGS" : "CHECKING")}</BANKACCTFROM>\n")
              .Append($"<BANKTRANLIST><DTSTART>{lancamentos[0].Data.Replace("-", "")}<DTEND>{lancamentos[^1].Data.Replace("-", "")}\n");
            foreach (var l in lancamentos)
            {
                var valor = decimal.Parse(l.Valor, NumberStyles.Number, Inv);
                // A zero amount is typed CREDIT. FITID is built from the row id, so repeated
                // exports of the same entry carry the same id.
                sb.Append($"<STMTTRN><TRNTYPE>{(valor < 0 ? "DEBIT" : "CREDIT")}<DTPOSTED>{l.Data.Replace("-", "")}")
                  .Append($"<TRNAMT>{valor.ToString("0.00", Inv)}<FITID>BRABELIX-{l.Id}<MEMO>{Texto(l.Descricao)}</STMTTRN>\n");
            }
            sb.Append($"</BANKTRANLIST><LEDGERBAL><BALAMT>{saldo.ToString("0.00", Inv)}<DTASOF>{agora}</LEDGERBAL>")
              .Append("</STMTRS></STMTTRNRS></BANKMSGSRSV1>\n</OFX>\n");
            // No byte-order mark here, so the file starts directly with OFXHEADER.
            File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
            saida.Add(new ArquivoExportado(caminho, lancamentos.Count, $"lançamentos de «{conta.Nome}» (OFX)"));
        }
        return saida;
    }
}
